#!/usr/bin/env python3
"""Stand-in for Lucent's update feed, the release server that Velopack (the app's updater) reads.

Serves, on 127.0.0.1 only, the feed file Velopack asks for (releases.<channel>.json) listing the full
packages found in a folder (<PackageId>-<version>-full.nupkg, with release notes in a .md file of the
same name beside it, when there is one), and the packages themselves.

    python3 feed.py FOLDER [PORT]

Prints the address it listens on, then serves until stopped. Point the app at it with
LUCENT_UPDATE_FEED=http://127.0.0.1:PORT/.
"""
import hashlib
import http.server
import json
import os
import re
import sys
import urllib.parse

FOLDER = sys.argv[1]
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 0
PACKAGE = re.compile(r"(?P<id>.+?)-(?P<version>\d+\.\d+\.\d+(?:-[0-9A-Za-z.-]+)?)-full\.nupkg")


def assets():
    found = []
    for name in sorted(os.listdir(FOLDER)):
        match = PACKAGE.fullmatch(name)
        if not match:
            continue
        with open(os.path.join(FOLDER, name), "rb") as f:
            data = f.read()
        notes_path = os.path.join(FOLDER, name[: -len(".nupkg")] + ".md")
        notes = open(notes_path, encoding="utf-8").read() if os.path.exists(notes_path) else ""
        found.append({
            "PackageId": match["id"],
            "Version": match["version"],
            "Type": "Full",
            "FileName": name,
            "SHA1": hashlib.sha1(data).hexdigest().upper(),
            "SHA256": hashlib.sha256(data).hexdigest().upper(),
            "Size": len(data),
            "NotesMarkdown": notes,
        })
    return found


class Feed(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlparse(self.path).path).lstrip("/")
        if re.fullmatch(r"releases\.[\w.-]+\.json", path):
            self.answer(json.dumps({"Assets": assets()}).encode(), "application/json")
        elif path and "/" not in path and PACKAGE.fullmatch(path) and os.path.isfile(os.path.join(FOLDER, path)):
            with open(os.path.join(FOLDER, path), "rb") as f:
                self.answer(f.read(), "application/octet-stream")
        else:
            self.send_error(404)

    def answer(self, body, kind):
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Feed)
print(f"http://127.0.0.1:{server.server_address[1]}/", flush=True)
server.serve_forever()
