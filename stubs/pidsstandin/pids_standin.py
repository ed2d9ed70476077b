#!/usr/bin/env python3
"""Stand-in for the product identification service (PIDS) the identification controller
posts detected devices to: POST <base>/Solutions/ProductIdentification with
{"client", "lc", "cc", "pk": [device, ...]} answers one product per posted device, in order,
looked up by the device's ModelNumber in a small product table (--products, default
products.json beside this file); an unknown device comes back with IdMethod 0 (UNIDENTIFIED).
Every request body is written to --log.

usage: pids_standin.py --log FILE [--port N] [--products FILE]
It prints the port it listens on as its first line.
"""
import argparse
import http.server
import json
import os

ARGS = None
DETECT_METHODS = ["UNKNOWN", "SYSTEM_BIOS", "USB", "WSD", "SLP", "SNMP", "ENUM_PRINTER", "DEF_PRINTER"]


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        with open(ARGS.log, "ab") as f:
            f.write(body + b"\n")
        if not self.path.endswith("/Solutions/ProductIdentification"):
            return self.reply(404, b"not found")
        with open(ARGS.products) as f:
            products = {p["ModelNumber"].lower(): p for p in json.load(f)}
        answer = []
        for device in json.loads(body).get("pk") or []:
            method = device.get("DetectMethod") or "UNKNOWN"
            product = dict(products.get((device.get("ModelNumber") or "").lower(), {"IdMethod": 0}))
            product.pop("ModelNumber", None)
            product.setdefault("IdMethod", 1)
            product["SerialNumber"] = device.get("SerialNumber")
            product["DetectMethod"] = DETECT_METHODS.index(method) if method in DETECT_METHODS else 0
            answer.append(product)
        self.reply(200, json.dumps(answer).encode())

    def reply(self, code, content):
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(content)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(content)


def main():
    global ARGS
    parser = argparse.ArgumentParser()
    parser.add_argument("--log", required=True)
    parser.add_argument("--port", type=int, default=0)
    parser.add_argument("--products", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "products.json"))
    ARGS = parser.parse_args()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    server.daemon_threads = True
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
