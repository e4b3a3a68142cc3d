#!/usr/bin/env python3
# Stand-in Sentry server for local runs and tests, not the real Sentry. It listens on
# 127.0.0.1 at the port given as its argument, accepts the SDK's event envelopes (gzip or
# plain), answers 200 and prints one line per event: level, message (or the exception's type
# and text), user name and the extra "data", each value JSON-quoted.
import gzip
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


def describe(event):
    message = event.get("logentry") or event.get("message") or ""
    if isinstance(message, dict):
        message = message.get("formatted") or message.get("message") or ""
    for exception in (event.get("exception") or {}).get("values") or []:
        message = "%s: %s" % (exception.get("type"), exception.get("value"))
    user = (event.get("user") or {}).get("username") or ""
    data = (event.get("extra") or {}).get("data")
    return "event level=%s message=%s user=%s data=%s" % (
        event.get("level"), json.dumps(message), json.dumps(user), json.dumps(data))


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.headers.get("Content-Encoding") == "gzip":
            body = gzip.decompress(body)
        lines = body.split(b"\n")
        # An envelope is a header line, then for each item a header line and its payload.
        for i in range(1, len(lines) - 1, 2):
            if json.loads(lines[i]).get("type") == "event":
                print(describe(json.loads(lines[i + 1])), flush=True)
        self.send_response(200)
        self.end_headers()
        self.wfile.write(b"{}")

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("listening on 127.0.0.1:%d" % server.server_port, flush=True)
    server.serve_forever()
