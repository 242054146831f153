# Stand-in for the launcher's update server: serves FOLDER and its manifest.json on 127.0.0.1:PORT.
"""Usage: python3 stubs/update_server.py FOLDER PORT

GET /manifest.json answers a JSON array of {"FilePath", "Hash", "Size"} (FileManifestEntry) built
from the files in FOLDER at the time of the request, with a Last-Modified header that changes only
when the listing changes; GET /<FilePath> answers that file's bytes."""
import email.utils
import functools
import hashlib
import http.server
import json
import os
import sys
import threading
import time

_lock = threading.Lock()
_last = {"listing": None, "time": 0}


def build_manifest(folder):
    entries = []
    for root, _, names in os.walk(folder):
        for name in names:
            path = os.path.join(root, name)
            relative = os.path.relpath(path, folder).replace(os.sep, "/")
            if relative == "manifest.json":
                continue
            with open(path, "rb") as f:
                digest = hashlib.md5(f.read()).hexdigest()
            entries.append({"FilePath": relative, "Hash": digest, "Size": os.path.getsize(path)})
    entries.sort(key=lambda e: e["FilePath"])
    return json.dumps(entries).encode("utf-8")


def last_modified(listing):
    """Seconds since the epoch at which this listing was first seen; each change is at least a second newer."""
    with _lock:
        if listing != _last["listing"]:
            _last["listing"] = listing
            _last["time"] = max(int(time.time()), _last["time"] + 1)
        return _last["time"]


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?", 1)[0] != "/manifest.json":
            return super().do_GET()
        body = build_manifest(self.directory)
        stamp = last_modified(body)
        since = self.headers.get("If-Modified-Since")
        if since:
            try:
                if email.utils.parsedate_to_datetime(since).timestamp() >= stamp:
                    self.send_response(304)
                    self.end_headers()
                    return
            except (TypeError, ValueError):
                pass
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Last-Modified", email.utils.formatdate(stamp, usegmt=True))
        self.end_headers()
        self.wfile.write(body)


def main():
    folder, port = os.path.abspath(sys.argv[1]), int(sys.argv[2])
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder))
    print(f"Serving {folder} on http://127.0.0.1:{port}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
