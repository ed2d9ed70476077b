#!/usr/bin/env python3
"""Stand-in for the outside web hosts the updater names (update server, report server, checksum
service, package host, .NET installer host). It is an HTTP proxy on 127.0.0.1, which Mono uses
through http_proxy and https_proxy. A CONNECT is answered with TLS under a certificate for the
requested host (subject O=MellaDor), signed by a test CA made at start with openssl; import
<state>/ca.pem into Mono's user store with `cert-sync --user`. Every request, inside a tunnel or
not, is served from <root>/<host>/<path> (a path ending in / from its file "index"), else 404, and
is written to the log as "METHOD scheme://host/path?query".

usage: webstandin.py --root DIR --state DIR --log FILE [--port N]
It prints the port it listens on as its first line.
"""
import argparse
import os
import socket
import socketserver
import ssl
import subprocess
import sys
import threading
import urllib.parse

ARGS = None
LOCK = threading.Lock()


def openssl(*args):
    subprocess.run(["openssl"] + list(args), check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)


def make_ca():
    key, pem = os.path.join(ARGS.state, "ca.key"), os.path.join(ARGS.state, "ca.pem")
    if not os.path.exists(pem):
        openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-keyout", key, "-out", pem,
                "-subj", "/O=MellaDor Test/CN=Web Stand-in Test CA")


def context_for(host):
    """Server context with a certificate for host, made and signed by the CA on first use."""
    with LOCK:
        base = os.path.join(ARGS.state, host)
        if not os.path.exists(base + ".pem"):
            ext = base + ".ext"
            with open(ext, "w") as f:
                f.write("subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n" % host)
            openssl("req", "-newkey", "rsa:2048", "-nodes", "-keyout", base + ".key", "-out", base + ".csr",
                    "-subj", "/O=MellaDor/CN=%s" % host)
            openssl("x509", "-req", "-in", base + ".csr", "-CA", os.path.join(ARGS.state, "ca.pem"),
                    "-CAkey", os.path.join(ARGS.state, "ca.key"), "-CAcreateserial", "-days", "30",
                    "-extfile", ext, "-out", base + ".pem")
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(base + ".pem", base + ".key")
        return context


def log(line):
    with LOCK:
        with open(ARGS.log, "a") as f:
            f.write(line + "\n")


class Proxy(socketserver.StreamRequestHandler):
    def handle(self):
        request = self.rfile.readline().decode("latin-1").strip()
        if not request:
            return
        method, target, _ = request.split(" ", 2)
        self.read_headers(self.rfile)
        if method.upper() == "CONNECT":
            host = target.rsplit(":", 1)[0]
            self.wfile.write(b"HTTP/1.1 200 Connection established\r\n\r\n")
            self.wfile.flush()
            tls = context_for(host).wrap_socket(self.connection, server_side=True)
            reader, writer = tls.makefile("rb"), tls.makefile("wb")
            line = reader.readline().decode("latin-1").strip()
            if line:
                inner_method, path, _ = line.split(" ", 2)
                self.read_headers(reader)
                self.serve(writer, inner_method, "https", host, path)
            writer.close()
            tls.close()
        else:
            url = urllib.parse.urlsplit(target)
            self.serve(self.wfile, method, url.scheme, url.netloc, url.path + ("?" + url.query if url.query else ""))

    @staticmethod
    def read_headers(reader):
        while reader.readline().strip():
            pass

    def serve(self, writer, method, scheme, host, path):
        method = method.upper()
        log("%s %s://%s%s" % (method, scheme, host, path))
        local = urllib.parse.unquote(urllib.parse.urlsplit(path).path)
        if local.endswith("/"):
            local += "index"
        file = os.path.normpath(os.path.join(ARGS.root, host, local.lstrip("/")))
        if file.startswith(os.path.abspath(ARGS.root)) and os.path.isfile(file):
            with open(file, "rb") as f:
                body = f.read()
            head = "HTTP/1.1 200 OK\r\nContent-Length: %d\r\nContent-Type: application/octet-stream\r\n" % len(body)
        else:
            body = b"not found"
            head = "HTTP/1.1 404 Not Found\r\nContent-Length: %d\r\n" % len(body)
        writer.write((head + "Connection: close\r\n\r\n").encode("latin-1"))
        if method != "HEAD":
            writer.write(body)
        writer.flush()


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = True
    allow_reuse_address = True

    def handle_error(self, request, client_address):
        pass  # a client that drops a connection (e.g. refusing the certificate) is not an error here


def main():
    global ARGS
    parser = argparse.ArgumentParser()
    parser.add_argument("--root", required=True)
    parser.add_argument("--state", required=True)
    parser.add_argument("--log", required=True)
    parser.add_argument("--port", type=int, default=0)
    ARGS = parser.parse_args()
    ARGS.root = os.path.abspath(ARGS.root)
    os.makedirs(ARGS.state, exist_ok=True)
    make_ca()
    server = Server(("127.0.0.1", ARGS.port), Proxy)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    sys.exit(main())
