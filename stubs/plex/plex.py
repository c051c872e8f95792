#!/usr/bin/env python3
"""Stand-in for Plex: plex.tv's PIN sign-in and resource list, and a Plex Media Server's music library.

Serves, on 127.0.0.1 only, what Lucent's PlexClient (002_Lucent/src/Import/PlexClient.cs) asks for:
POST /api/v2/pins, GET /api/v2/pins/ID (linked at once, with a token), GET /auth (app.plex.tv's sign-in page), GET /api/v2/resources (one server,
at this same address, with its own token), and, for requests carrying that token, /identity,
/library/sections, /library/sections/1/all and /playlists with their items, paged by the
X-Plex-Container-Start and -Size headers.

    python3 plex.py LIBRARY.json [PORT]

LIBRARY.json holds {"tracks": [{"ratingKey", "title", "artist", "album", "file", "duration" (ms),
"viewCount", "userRating" (0-10)}], "playlists": [{"title", "items": [ratingKey, ...]}]}.
Prints the address it listens on, then serves until stopped. Requests the client makes to
https://plex.tv go to this address instead.
"""
import http.server
import json
import sys
import urllib.parse
from xml.sax.saxutils import quoteattr

LIBRARY = json.load(open(sys.argv[1], encoding="utf-8"))
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 0
ACCOUNT_TOKEN = "account-token"
SERVER_TOKEN = "server-token"


def track_xml(track):
    attributes = {"ratingKey": track["ratingKey"], "title": track.get("title", ""),
                  "originalTitle": track.get("artist", ""), "parentTitle": track.get("album", ""),
                  "duration": track.get("duration", 0), "viewCount": track.get("viewCount", 0),
                  "userRating": track.get("userRating", 0)}
    text = " ".join(f"{name}={quoteattr(str(value))}" for name, value in attributes.items())
    return f'<Track {text}><Media><Part file={quoteattr(track.get("file", ""))}/></Media></Track>'


class Handler(http.server.BaseHTTPRequestHandler):
    def send(self, status, body, kind):
        data = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if urllib.parse.urlsplit(self.path).path == "/api/v2/pins":
            self.send(201, json.dumps({"id": 1, "code": "STANDIN"}), "application/json")
        else:
            self.send(404, "", "text/plain")

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        if path == "/auth":
            self.send(200, "<p>Lucent is linked to your Plex account.</p>", "text/html")
            return
        if path == "/api/v2/pins/1":
            self.send(200, json.dumps({"id": 1, "code": "STANDIN", "authToken": ACCOUNT_TOKEN}), "application/json")
            return
        if path == "/api/v2/resources":
            if self.headers.get("X-Plex-Token") != ACCOUNT_TOKEN:
                self.send(401, "", "text/plain")
                return
            address = f"http://127.0.0.1:{self.server.server_address[1]}"
            server = {"name": "Stand-in", "provides": "server", "accessToken": SERVER_TOKEN,
                      "connections": [{"uri": address, "local": True, "relay": False}]}
            self.send(200, json.dumps([server]), "application/json")
            return
        if self.headers.get("X-Plex-Token") != SERVER_TOKEN:
            self.send(401, "", "text/plain")
            return
        if path == "/identity":
            body = '<MediaContainer machineIdentifier="stand-in"/>'
        elif path == "/library/sections":
            body = '<MediaContainer><Directory key="1" type="artist" title="Music"/></MediaContainer>'
        elif path == "/library/sections/1/all":
            body = self.paged(LIBRARY["tracks"])
        elif path == "/playlists":
            lists = "".join(f'<Playlist ratingKey="p{i}" title={quoteattr(p["title"])}/>'
                            for i, p in enumerate(LIBRARY["playlists"]))
            body = f"<MediaContainer>{lists}</MediaContainer>"
        elif path.startswith("/playlists/p") and path.endswith("/items"):
            playlist = LIBRARY["playlists"][int(path[len("/playlists/p"):-len("/items")])]
            by_key = {track["ratingKey"]: track for track in LIBRARY["tracks"]}
            body = self.paged([by_key[key] for key in playlist["items"]])
        else:
            self.send(404, "", "text/plain")
            return
        self.send(200, body, "application/xml")

    def paged(self, tracks):
        start = int(self.headers.get("X-Plex-Container-Start", 0))
        size = int(self.headers.get("X-Plex-Container-Size", len(tracks) or 1))
        page = tracks[start:start + size]
        items = "".join(track_xml(track) for track in page)
        return f'<MediaContainer size="{len(page)}" totalSize="{len(tracks)}">{items}</MediaContainer>'

    def log_message(self, format, *args):
        pass


server = http.server.ThreadingHTTPServer(("127.0.0.1", PORT), Handler)
print(f"http://127.0.0.1:{server.server_address[1]}", flush=True)
server.serve_forever()
