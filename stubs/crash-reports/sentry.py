#!/usr/bin/env python3
"""Stand-in for the Sentry project Lucent's crash reporter (002_Lucent/src/Diagnostics/CrashReporter.cs) sends to.

Serves, on 127.0.0.1 only, Sentry's envelope endpoint: POST /api/PROJECT/envelope/ with an
X-Sentry-Auth header naming a sentry_key. Each event received is printed to standard output as one
line of JSON; the envelope is answered 200 with its event id.

    python3 sentry.py [PORT]

Prints the DSN to point the app at first (LUCENT_CRASH_DSN=http://standin@127.0.0.1:PORT/1), then
serves until stopped.
"""
import http.server
import json
import re
import sys

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 0


class Handler(http.server.BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        if not re.fullmatch(r"/api/\d+/envelope/", self.path) or "sentry_key=" not in self.headers.get("X-Sentry-Auth", ""):
            self.send_response(403)
            self.end_headers()
            return
        # A header line, then each item as its own header line and payload line.
        lines = body.split("\n")
        header = json.loads(lines[0])
        for at in range(1, len(lines) - 1, 2):
            if json.loads(lines[at]).get("type") == "event":
                print(json.dumps(json.loads(lines[at + 1])), flush=True)
        answer = json.dumps({"id": header.get("event_id")}).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(answer)))
        self.end_headers()
        self.wfile.write(answer)

    def log_message(self, format, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
print(f"http://standin@127.0.0.1:{server.server_address[1]}/1", flush=True)
server.serve_forever()
