#!/usr/bin/env python3
# Stand-in for the account and update service that backend-url.txt names, over HTTPS on localhost.
# Usage: backend.py RELEASES CERT KEY; prints its URL. The account part is a licence server and
# refuses every call with 403. The update part offers the newest file in RELEASES, read at each
# request, as the latest release; its name without extension is its version.
import hashlib, json, os, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

releases, cert, key = sys.argv[1:4]
ACCOUNT = ("/v1/activate", "/v1/auth/refresh", "/v1/vpn/profile", "/v1/devices")


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body, kind="application/json"):
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def answer(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        url = urlsplit(self.path)
        if url.path in ACCOUNT or url.path.startswith("/v1/devices/"):
            return self.reply(403, b'{"detail": "licence refused"}')
        if self.command != "GET":
            return self.reply(404, b"")
        paths = [os.path.join(releases, name) for name in os.listdir(releases)]
        files = sorted((p for p in paths if os.path.isfile(p)), key=os.path.getmtime)
        if url.path == "/v1/releases/latest":
            if not files:
                return self.reply(200, b'{"update_available": false, "download_url": null}')
            name = os.path.basename(files[-1])
            with open(files[-1], "rb") as release:
                digest = hashlib.sha256(release.read()).hexdigest()
            current = parse_qs(url.query).get("current_version", [""])[0]
            latest = {"update_available": os.path.splitext(name)[0] != current,
                      "download_url": "https://localhost:%d/%s" % (self.server.server_port, name), "sha256": digest}
            return self.reply(200, json.dumps(latest).encode())
        for path in files:
            if url.path == "/" + os.path.basename(path):
                with open(path, "rb") as release:
                    return self.reply(200, release.read(), "application/octet-stream")
        self.reply(404, b"")

    do_GET = do_POST = do_DELETE = answer


server = ThreadingHTTPServer(("localhost", 0), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
print("https://localhost:%d" % server.server_port, flush=True)
server.serve_forever()
