#!/usr/bin/env python3
"""Stand-in for the web services the installer talks to: the recovery manifest and its images, the
build list and system packages, the system-apps packages with their .md5 files, the update service
and the HTC unlock-token service. It answers by request path, whatever the host, from the files in
its data folder, so the installer reaches it through http_proxy with its own URLs unchanged.

Usage: server.py PORT [DATA_FOLDER]; port 0 takes a free one. Prints the port once listening."""
import base64
import hashlib
import json
import os
import re
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

sys.path.insert(0, os.path.join(os.path.dirname(os.path.abspath(__file__)), "tools"))
from phone import unlock_code  # noqa: E402

DATA = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "data")
DOCUMENTS = {"/ROMManagerManifest/devices.js": "devices.js", "/api/v1/installer/latest": "latest.json"}
unlock_requests = {}


def load(name):
    with open(os.path.join(DATA, name)) as f:
        return json.load(f)


def md5(text):
    return hashlib.md5(text.encode()).hexdigest()


class Handler(BaseHTTPRequestHandler):
    def answer(self, body, content_type="application/json", status=200, etag=None):
        body = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        if etag:
            self.send_header("ETag", '"%s"' % etag)
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(body)

    def do_GET(self):
        url = urlsplit(self.path)
        if url.path in DOCUMENTS:
            return self.answer(json.dumps(load(DOCUMENTS[url.path])))
        packages = load("packages.json")
        if url.path == "/api/v1/build/list":
            query = parse_qs(url.query)
            builds = [dict(build, md5sum=md5(packages[urlsplit(build["download_url"]).path]))
                      for build in load("builds.json")
                      if [build["model"]] == query.get("model") and [build["type"]] == query.get("type")]
            return self.answer(json.dumps(builds))
        if url.path in packages:
            content = packages[url.path]
            return self.answer(content, "application/octet-stream", etag=md5(content))
        if url.path.endswith(".md5") and url.path[:-4] in packages:
            package = url.path[:-4]
            return self.answer("%s  %s\n" % (md5(packages[package]), os.path.basename(package)), "text/plain")
        self.answer("not found", "text/plain", 404)

    do_HEAD = do_GET

    def do_POST(self):
        path = urlsplit(self.path).path
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        if path == "/api/v1/htc/unlock":
            request = uuid.uuid4().hex
            unlock_requests[request] = "".join(re.findall(r"[0-9A-F]{32,}", body["bootloader_text"]))
            return self.answer(json.dumps({"status": "ok", "request": request}))
        if path == "/api/v1/htc/status":
            token = unlock_requests.get(body["id"])
            if not token:
                return self.answer(json.dumps({"status": "failed"}))
            code = base64.b64encode(unlock_code(token)).decode()
            return self.answer(json.dumps({"status": "ready", "code": code}))
        self.answer("not found", "text/plain", 404)


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
