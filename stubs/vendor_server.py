#!/usr/bin/env python3
"""Stand-in for the vendor's server at 1.wien, for trying the update, catalogue and licence jobs here.

It is not the vendor's server and holds none of its keys: what it serves carries no valid
signature, and the library must refuse it. It listens with HTTPS on 127.0.0.1 and

- answers every GET (Updater.Check's version-v2.json, PrinterHelp.Aktualisieren's printers.json,
  the file Updater.Download fetches) with the file at the same path inside FOLDER, or 404;
- answers every activation POST (/licensering/aktivieren.php, License.Senden) with a refusal:
  {"Hindernis": "lizenz"} without a licence text, "kennung" without a machine id, else "unbekannt".

At start it makes its own certificate for the name 1.wien (with the openssl command) and writes
it to --cert, for the machine to trust. See README.md, "Stand-in for the vendor's server".

    python3 stubs/vendor_server.py FOLDER [--port 443] [--cert /tmp/1.wien.crt]
"""
import argparse
import json
import os
import ssl
import subprocess
import tempfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, unquote


def make_certificate(cert_path):
    """A self-signed certificate for 1.wien; returns (certificate, key) paths."""
    key_path = os.path.join(tempfile.mkdtemp(prefix="vendor-server-"), "1.wien.key")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30",
                    "-subj", "/CN=1.wien", "-addext", "subjectAltName=DNS:1.wien",
                    "-keyout", key_path, "-out", cert_path],
                   check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    return cert_path, key_path


def obstacle(body):
    """The refusal code the activation request calls for."""
    try:
        request = json.loads(body.decode("utf-8"))
    except (ValueError, UnicodeDecodeError):
        request = {}
    if not isinstance(request, dict) or not str(request.get("License") or "").strip():
        return "lizenz"
    if not str(request.get("Machine") or ""):
        return "kennung"
    return "unbekannt"


class Handler(BaseHTTPRequestHandler):
    folder = "."

    def answer(self, status, body, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        root = os.path.realpath(self.folder)
        path = os.path.realpath(os.path.join(root, unquote(urlsplit(self.path).path).lstrip("/")))
        if path.startswith(root + os.sep) and os.path.isfile(path):
            with open(path, "rb") as f:
                self.answer(200, f.read(), "application/octet-stream")
        else:
            self.answer(404, b"not found", "text/plain")

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if urlsplit(self.path).path != "/licensering/aktivieren.php":
            self.answer(404, b"not found", "text/plain")
            return
        reply = json.dumps({"Hindernis": obstacle(body)}).encode("utf-8")
        self.answer(403, reply, "application/json; charset=utf-8")


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("folder", help="folder whose files the GET paths answer with")
    parser.add_argument("--port", type=int, default=443)
    parser.add_argument("--cert", default=os.path.join(tempfile.gettempdir(), "1.wien.crt"),
                        help="where the certificate for 1.wien is written")
    args = parser.parse_args()
    Handler.folder = args.folder
    cert, key = make_certificate(args.cert)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("serving https://1.wien on 127.0.0.1:%d from %s; certificate %s" % (args.port, args.folder, cert), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
