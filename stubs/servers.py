#!/usr/bin/env python3
"""Stand-ins for the servers the program calls, served on this machine.

HTTPS on 443 for fastcat-account.example and speed.cloudflare.com:
  GET  /cdn-cgi/trace        key=value lines: ip= the caller, loc= the state folder's file `loc` (CN when absent)
  GET  /update/windows       the state folder's file `update` (404 when absent)
  GET  /__down?bytes=N       N bytes
  POST /__up                 reads the body; server-timing carries delivery_rate= in bytes per second
HTTP on 8088 for diag-server.example:
  POST /upload               saves the request's headers and body as one file in uploads/, answers 200

Usage: servers.py STATE_DIR [--cert FILE --key FILE] [--https-port N] [--http-port N]
Files in STATE_DIR are read at each request, so a tester changes answers by writing them.
"""
import argparse
import os
import ssl
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

STATE = "."


def read_state(name):
    try:
        with open(os.path.join(STATE, name), "rb") as f:
            return f.read()
    except OSError:
        return None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    timeout = 60

    def log_message(self, fmt, *args):
        pass

    def reply(self, status, body=b"", headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def read_body(self):
        """Reads the whole body, plain or chunked; returns (bytes read, body or None when not kept)."""
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            chunks = []
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    break
                chunks.append(self.rfile.read(size))
                self.rfile.readline()
            return b"".join(chunks)
        return self.rfile.read(int(self.headers.get("Content-Length") or 0))

    def do_GET(self):
        url = urlparse(self.path)
        if url.path == "/cdn-cgi/trace":
            loc = (read_state("loc") or b"CN").decode().strip() or "CN"
            body = "fl=local\nh=%s\nip=%s\nloc=%s\n" % (self.headers.get("Host", ""), self.client_address[0], loc)
            self.reply(200, body.encode(), [("Content-Type", "text/plain")])
        elif url.path == "/update/windows":
            manifest = read_state("update")
            if manifest is None:
                self.reply(404, b"not found")
            else:
                self.reply(200, manifest, [("Content-Type", "text/plain")])
        elif url.path == "/__down":
            count = int(parse_qs(url.query).get("bytes", ["0"])[0])
            self.send_response(200)
            self.send_header("Content-Type", "application/octet-stream")
            self.send_header("Content-Length", str(count))
            self.end_headers()
            block = b"\0" * 65536
            try:
                while count > 0:
                    n = min(count, len(block))
                    self.wfile.write(block[:n])
                    count -= n
            except OSError:
                self.close_connection = True
        else:
            self.reply(404, b"not found")

    def do_POST(self):
        url = urlparse(self.path)
        if url.path == "/__up":
            started = time.monotonic()
            body = self.read_body()
            seconds = max(time.monotonic() - started, 1e-6)
            rate = int(len(body) / seconds)
            self.reply(200, b"ok", [("server-timing", 'cfL4;desc="?proto=TCP&delivery_rate=%d"' % rate)])
        elif url.path == "/upload":
            body = self.read_body()
            folder = os.path.join(STATE, "uploads")
            os.makedirs(folder, exist_ok=True)
            name = time.strftime("%Y%m%d-%H%M%S") + "-" + uuid.uuid4().hex[:8] + ".txt"
            with open(os.path.join(folder, name), "wb") as f:
                f.write(("%s %s\n" % (self.command, self.path)).encode())
                f.write(str(self.headers).encode("utf-8", "replace"))
                f.write(body)
            self.reply(200, b"OK", [("Content-Type", "text/plain")])
        else:
            self.reply(404, b"not found")


class TLSServer(ThreadingHTTPServer):
    """Accepts plainly and leaves the TLS handshake to the request's own thread, so one
    stalled client cannot hold up the others."""

    context = None

    def get_request(self):
        sock, address = self.socket.accept()
        return self.context.wrap_socket(sock, server_side=True, do_handshake_on_connect=False), address


def main():
    global STATE
    parser = argparse.ArgumentParser()
    parser.add_argument("state")
    parser.add_argument("--cert")
    parser.add_argument("--key")
    parser.add_argument("--https-port", type=int, default=443)
    parser.add_argument("--http-port", type=int, default=8088)
    args = parser.parse_args()
    STATE = os.path.abspath(args.state)
    os.makedirs(STATE, exist_ok=True)
    servers = [ThreadingHTTPServer(("127.0.0.1", args.http_port), Handler)]
    if args.cert:
        https = TLSServer(("127.0.0.1", args.https_port), Handler)
        https.context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        https.context.load_cert_chain(args.cert, args.key)
        servers.append(https)
    for server in servers:
        server.daemon_threads = True
        threading.Thread(target=server.serve_forever, daemon=True).start()
    print("servers ready", flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()
