#!/usr/bin/env python3
"""Stand-in for the update server https://updates.example, which can't be had here.

Usage: update_server.py RELEASE_FOLDER PORT CERT_FILE

Listens on 127.0.0.1:PORT as the proxy that Mono's HttpWebRequest takes from http_proxy. It
answers CONNECT updates.example:443 alone, terminates TLS with a certificate for updates.example
that it makes at start and writes to CERT_FILE (import it with `cert-sync --user CERT_FILE`),
and serves /ver/keybox/update.json and /ver/keybox/KeyBox.exe from RELEASE_FOLDER. The manifest
is computed from the folder's KeyBox.exe at each request; its version is the "Assembly Version"
that the compiler writes into the file's version resource.
"""
import hashlib
import http.server
import json
import os
import ssl
import subprocess
import sys
import tempfile

release, port, cert = sys.argv[1], int(sys.argv[2]), sys.argv[3]
folder = tempfile.mkdtemp()
key = os.path.join(folder, "updates.example.key")
# The subject is new at each start: Mono finds a trusted certificate by its subject, so one
# imported from an earlier start must not stand in for this one.
subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
                "-subj", "/CN=updates.example/OU=" + os.path.basename(folder),
                "-addext", "subjectAltName=DNS:updates.example",
                "-keyout", key, "-out", cert], check=True, stderr=subprocess.DEVNULL)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)


def manifest(build):
    name = "Assembly Version".encode("utf-16-le")
    rest = build[build.index(name) + len(name):].lstrip(b"\0")
    return {"version": rest[:rest.index(b"\0\0") + 1].decode("utf-16-le"),
            "url": "https://updates.example/ver/keybox/KeyBox.exe",
            "sha256": hashlib.sha256(build).hexdigest(), "size": len(build)}


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        if self.path != "updates.example:443":
            return self.send_error(403)
        self.send_response(200, "Connection established")
        self.end_headers()
        self.request = context.wrap_socket(self.connection, server_side=True)
        self.setup()
        self.close_connection = False

    def do_GET(self):
        if not isinstance(self.connection, ssl.SSLSocket):
            return self.send_error(403)
        with open(os.path.join(release, "KeyBox.exe"), "rb") as f:
            build = f.read()
        if self.path == "/ver/keybox/update.json":
            body = json.dumps(manifest(build)).encode()
        elif self.path == "/ver/keybox/KeyBox.exe":
            body = build
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
