#!/usr/bin/env python3
"""Stand-in for the three storage services the transfer library writes to, on 127.0.0.1:

- WebHDFS: /webhdfs/v1/<path>?op=GETHOMEDIRECTORY|LISTSTATUS|GETFILESTATUS|CREATE|RENAME|DELETE.
  CREATE answers 307 with the data-node Location first, then stores the body (no overwrite).
- The HPCloud identity service, POST /v2.0/tokens (JSON credentials in, token in XML out), and
  its object store under /swift: container and object GET, HEAD, PUT, DELETE, and pieces joined
  by a manifest object (X-Object-Manifest).
- Apollo: POST /<container>/data, accepted when apollo-authorization is the hex HMAC-MD5 of the
  body keyed with "<secret> <apollo-date>".

What is sent is stored under --data: hdfs/<path>, swift/<container>/<object>,
apollo/<container>/<n>. WebHDFS folders and object-store containers exist when their folder
does. Every request is written to --log as "METHOD path?query". Tokens last --token-minutes.

usage: storage_standin.py --data DIR --log FILE [--port N] [--tenant T --access-key A
                          --secret-key S] [--apollo-secret K] [--token-minutes M]
It prints the port it listens on as its first line.
"""
import argparse
import datetime
import hashlib
import hmac
import http.server
import json
import os
import shutil
import threading
import urllib.parse
import uuid

ARGS = None
TOKENS = set()
MANIFESTS = {}
LOCK = threading.Lock()


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            data = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                if size == 0:
                    self.rfile.readline()
                    return data
                data += self.rfile.read(size)
                self.rfile.readline()
        return self.rfile.read(int(self.headers.get("Content-Length", 0)))

    def reply(self, code, content=b"", headers=None):
        if isinstance(content, (dict, list)):
            content = json.dumps(content).encode()
        elif isinstance(content, str):
            content = content.encode()
        self.send_response(code)
        for name, value in (headers or {}).items():
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(content)))
        self.send_header("Connection", "close")
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(content)

    def do_GET(self):
        self.route()

    def do_HEAD(self):
        self.route()

    def do_PUT(self):
        self.route()

    def do_POST(self):
        self.route()

    def do_DELETE(self):
        self.route()

    def route(self):
        with LOCK:
            with open(ARGS.log, "a") as f:
                f.write("%s %s\n" % (self.command, self.path))
        url = urllib.parse.urlsplit(self.path)
        path = urllib.parse.unquote(url.path)
        query = dict(urllib.parse.parse_qsl(url.query))
        if path.startswith("/webhdfs/v1"):
            self.hdfs(path[len("/webhdfs/v1"):], query)
        elif path == "/v2.0/tokens" and self.command == "POST":
            self.token()
        elif path == "/swift" or path.startswith("/swift/"):
            self.swift(path[len("/swift"):].strip("/"))
        elif self.command == "POST" and path.endswith("/data"):
            self.apollo(path[1:-len("/data")])
        else:
            self.reply(404, "not found")

    # WebHDFS

    def local(self, kind, path):
        full = os.path.normpath(os.path.join(ARGS.data, kind, path.lstrip("/")))
        if not full.startswith(os.path.join(ARGS.data, kind)):
            raise ValueError(path)
        return full

    @staticmethod
    def status(full, suffix):
        is_dir = os.path.isdir(full)
        return {"pathSuffix": suffix, "type": "DIRECTORY" if is_dir else "FILE",
                "length": 0 if is_dir else os.path.getsize(full), "owner": "smarttce", "group": "supergroup",
                "permission": "755", "replication": 1, "blockSize": 134217728,
                "modificationTime": int(os.path.getmtime(full) * 1000), "accessTime": 0}

    def hdfs(self, path, query):
        op = query.get("op", "").upper()
        full = self.local("hdfs", path)
        missing = {"RemoteException": {"exception": "FileNotFoundException", "message": "File does not exist: " + path}}
        if op == "GETHOMEDIRECTORY":
            self.reply(200, {"Path": "/user/" + query.get("user.name", "hdfs")})
        elif op == "LISTSTATUS":
            if os.path.isdir(full):
                entries = [self.status(os.path.join(full, n), n) for n in sorted(os.listdir(full))]
            elif os.path.isfile(full):
                entries = [self.status(full, "")]
            else:
                return self.reply(404, missing)
            self.reply(200, {"FileStatuses": {"FileStatus": entries}})
        elif op == "GETFILESTATUS":
            if not os.path.exists(full):
                return self.reply(404, missing)
            self.reply(200, {"FileStatus": self.status(full, "")})
        elif op == "CREATE" and self.command == "PUT":
            if "datanode" not in query:
                self.body()
                location = "http://127.0.0.1:%d/webhdfs/v1%s?%s" % (
                    self.server.server_address[1], urllib.parse.quote(path), urllib.parse.urlencode(dict(query, datanode="true")))
                return self.reply(307, headers={"Location": location})
            data = self.body()
            if os.path.exists(full) and query.get("overwrite", "false") != "true":
                return self.reply(403, {"RemoteException": {"exception": "FileAlreadyExistsException", "message": path}})
            if os.path.isfile(os.path.dirname(full)):
                return self.reply(403, {"RemoteException": {"exception": "ParentNotDirectoryException", "message": path}})
            os.makedirs(os.path.dirname(full), exist_ok=True)
            with open(full, "wb") as f:
                f.write(data)
            self.reply(201, headers={"Location": "hdfs://127.0.0.1" + path})
        elif op == "RENAME" and self.command == "PUT":
            target = self.local("hdfs", query.get("destination", ""))
            done = os.path.exists(full) and not os.path.exists(target)
            if done:
                os.makedirs(os.path.dirname(target), exist_ok=True)
                os.rename(full, target)
            self.reply(200, {"boolean": done})
        elif op == "DELETE" and self.command == "DELETE":
            done = os.path.exists(full)
            if os.path.isdir(full):
                shutil.rmtree(full)
            elif done:
                os.remove(full)
            self.reply(200, {"boolean": done})
        else:
            self.reply(400, {"RemoteException": {"exception": "IllegalArgumentException", "message": "op=" + op}})

    # HPCloud identity and object store

    def token(self):
        auth = json.loads(self.body() or b"{}").get("auth", {})
        keys = auth.get("apiAccessKeyCredentials", {})
        if (auth.get("tenantId"), keys.get("accessKey"), keys.get("secretKey")) != (ARGS.tenant, ARGS.access_key, ARGS.secret_key):
            return self.reply(401, "<unauthorized/>")
        token = uuid.uuid4().hex
        TOKENS.add(token)
        expires = (datetime.datetime.utcnow() + datetime.timedelta(minutes=ARGS.token_minutes)).strftime("%Y-%m-%dT%H:%M:%S.000Z")
        self.reply(200, '<?xml version="1.0" encoding="UTF-8"?><access><token id="%s" expires="%s"><tenant id="%s" name="%s"/></token></access>'
                   % (token, expires, ARGS.tenant, ARGS.tenant), {"Content-Type": "application/xml"})

    def swift(self, resource):
        if self.headers.get("X-Auth-Token") not in TOKENS:
            return self.reply(401, "unauthorized")
        container, _, name = resource.partition("/")
        root = self.local("swift", "")
        if not container:
            containers = sorted(os.listdir(root)) if os.path.isdir(root) else []
            return self.reply(200, [{"name": c, "count": len(self.objects(c)), "bytes": 0} for c in containers])
        if not os.path.isdir(self.local("swift", container)):
            return self.reply(404, "no such container")
        key = container + "/" + name
        full = self.local("swift", key)
        if not name:
            return self.reply(200, [{"name": o, "hash": "", "bytes": os.path.getsize(self.local("swift", container + "/" + o)),
                                     "last_modified": ""} for o in self.objects(container)])
        if self.command == "PUT":
            data = self.body()
            os.makedirs(os.path.dirname(full), exist_ok=True)
            with open(full, "wb") as f:
                f.write(data)
            with LOCK:
                MANIFESTS.pop(key, None)
                if self.headers.get("X-Object-Manifest"):
                    MANIFESTS[key] = self.headers["X-Object-Manifest"]
            return self.reply(201)
        if not os.path.isfile(full):
            return self.reply(404, "no such object")
        if self.command == "DELETE":
            os.remove(full)
            MANIFESTS.pop(key, None)
            return self.reply(204)
        with open(full, "rb") as f:
            content = f.read()
        if key in MANIFESTS:
            prefix = MANIFESTS[key]
            content = b"".join(open(self.local("swift", p), "rb").read() for p in sorted(
                container + "/" + o for o in self.objects(container)) if p.startswith(prefix))
        self.reply(200, content)

    def objects(self, container):
        top = self.local("swift", container)
        return sorted(os.path.relpath(os.path.join(d, f), top) for d, _, files in os.walk(top) for f in files)

    # Apollo

    def apollo(self, container):
        data = self.body()
        key = ("%s %s" % (ARGS.apollo_secret, self.headers.get("apollo-date", ""))).encode("utf-8")
        if self.headers.get("apollo-authorization") != hmac.new(key, data, hashlib.md5).hexdigest():
            return self.reply(401, "bad signature")
        folder = self.local("apollo", container)
        os.makedirs(folder, exist_ok=True)
        with LOCK:
            with open(os.path.join(folder, "%d" % (len(os.listdir(folder)) + 1)), "wb") as f:
                f.write(data)
        self.reply(200, "ok")


def main():
    global ARGS
    parser = argparse.ArgumentParser()
    parser.add_argument("--data", required=True)
    parser.add_argument("--log", required=True)
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--token-minutes", type=int, default=720)
    parser.add_argument("--tenant", default="tenant")
    parser.add_argument("--access-key", default="access")
    parser.add_argument("--secret-key", default="secret")
    parser.add_argument("--apollo-secret", default="apollo-secret")
    ARGS = parser.parse_args()
    ARGS.data = os.path.abspath(ARGS.data)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    server.daemon_threads = True
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
