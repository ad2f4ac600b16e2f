#!/usr/bin/env python3
"""Stand-in for the portal (https://game-portal.example) and the mobile service
(https://mobile-service.example), which this machine cannot reach: one HTTPS server on 127.0.0.1:443
answering the endpoints of shared/protocol.md from a data folder. Every answer is computed from the
files there and from the request: the manifest from client/ (version from client/mixmaster.cfg),
the newest launcher from launcher/Brasserie-<version>.exe, the companion package zipped from
companion/, sign-in checked against accounts.json, and mobile tickets signed per request.

Usage: server.py DATA_FOLDER CERT_FILE KEY_FILE
"""
import base64, hashlib, hmac, io, json, os, re, secrets, ssl, sys, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

DATA, CERT, KEY = sys.argv[1:4]
SECRET = secrets.token_bytes(32)
TICKET_SECONDS = 600


def read(*parts):
    with open(os.path.join(DATA, *parts), "rb") as f:
        return f.read()


def inside(folder, relative):
    """The full path of relative under DATA/folder, or None when it would leave that folder."""
    root = os.path.realpath(os.path.join(DATA, folder))
    full = os.path.realpath(os.path.join(root, relative))
    return full if full.startswith(root + os.sep) and os.path.isfile(full) else None


def manifest():
    root, files = os.path.join(DATA, "client"), []
    for folder, _, names in os.walk(root):
        for name in names:
            with open(os.path.join(folder, name), "rb") as f:
                body = f.read()
            files.append({"path": os.path.relpath(os.path.join(folder, name), root).replace(os.sep, "/"),
                          "size": len(body), "sha256": hashlib.sha256(body).hexdigest()})
    return {"version": read("client", "mixmaster.cfg").decode().strip(), "files": sorted(files, key=lambda f: f["path"])}


def newest_launcher():
    builds = [(tuple(int(p) for p in m.group(1).split(".")), m.group(0))
              for m in (re.fullmatch(r"Brasserie-([0-9]+(?:\.[0-9]+)*)\.exe", n) for n in os.listdir(os.path.join(DATA, "launcher"))) if m]
    return max(builds) if builds else None


def companion():
    """The package zipped anew from companion/, with fixed dates so its hash follows its files."""
    buffer, folder = io.BytesIO(), os.path.join(DATA, "companion")
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_STORED) as archive:
        for name in sorted(os.listdir(folder)):
            info = zipfile.ZipInfo(name, date_time=(2020, 1, 1, 0, 0, 0))
            info.external_attr = 0o755 << 16
            archive.writestr(info, read("companion", name))
    return buffer.getvalue()


def signed_in(request):
    accounts = json.loads(read("accounts.json"))
    given = request.get("password")
    return isinstance(given, str) and hmac.compare_digest(accounts.get(str(request.get("id")), "").encode(), given.encode()) and given != ""


def base64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


class Handler(BaseHTTPRequestHandler):
    timeout = 30
    protocol_version = "HTTP/1.1"

    def reply(self, body, kind="application/json", status=200):
        body = json.dumps(body, ensure_ascii=False).encode() if isinstance(body, dict) else body
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def missing(self):
        self.reply({"error": "not found"}, status=404)

    def do_GET(self):
        url = urlsplit(self.path)
        path, query = unquote(url.path), parse_qs(url.query)
        if path == "/launcher/launcher-info.php":
            return self.reply(read("launcher-info.json"))
        if path == "/launcher/patch-notes.txt":
            return self.reply(read("patch-notes.txt"), "text/plain; charset=utf-8")
        if path == "/launcher/manifest.json":
            return self.reply(manifest())
        if path == "/launcher/launcher.json":
            newest = newest_launcher()
            if newest is None:
                return self.missing()
            body = read("launcher", newest[1])
            return self.reply({"version": ".".join(map(str, newest[0])), "url": "/launcher/" + newest[1],
                               "sha256": hashlib.sha256(body).hexdigest(), "size": len(body)})
        for prefix, folder in (("/launcher/client/", "client"), ("/launcher/", "launcher")):
            if path.startswith(prefix):
                full = inside(folder, path[len(prefix):])
                return self.reply(read(full), "application/octet-stream") if full else self.missing()
        if path in ("/mobile/release.json", "/mobile/companion.zip"):
            body = companion()
            digest = hashlib.sha256(body).hexdigest()
            if path == "/mobile/release.json":
                return self.reply({"version": read("companion-version.txt").decode().strip(), "sha256": digest, "bytes": len(body)})
            return self.reply(body, "application/zip") if query.get("sha256") == [digest] else self.missing()
        self.missing()

    def do_POST(self):
        try:
            request = json.loads(self.rfile.read(int(self.headers.get("Content-Length", "0"))) or b"{}")
        except ValueError:
            return self.reply({"error": "bad request"}, status=400)
        path = urlsplit(self.path).path
        if path == "/launcher/login.php":
            return self.reply({"ok": signed_in(request)})
        if path == "/mobile/account.php":
            if not signed_in(request):
                return self.reply({"error": "아이디 또는 비밀번호가 올바르지 않습니다."})
            payload = base64url(json.dumps({"sub": hashlib.sha256(str(request["id"]).encode()).hexdigest(), "role": request.get("role"),
                                            "pid": request.get("pid"), "exp": int(time.time()) + TICKET_SECONDS}).encode())
            signature = base64url(hmac.new(SECRET, payload.encode(), hashlib.sha256).digest())
            return self.reply({"ticket": payload + "." + signature})
        self.missing()


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def get_request(self):
        """The TLS handshake runs in the request's own thread, so a client that stalls in it holds up no other."""
        connection, address = super().get_request()
        return context.wrap_socket(connection, server_side=True, do_handshake_on_connect=False), address


context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(CERT, KEY)
Server(("127.0.0.1", 443), Handler).serve_forever()
