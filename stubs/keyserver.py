#!/usr/bin/env python3
# Stand-in for the key authentication server that License.ValidateKeyOnline asks.
# It refuses every key: each GET gets <html>refused,0</html>, whose first field
# is never the MD5 of a key and "ok". Usage: keyserver.py <port> (on 127.0.0.1).
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = b"<html>refused,0</html>"
        self.send_response(200)
        self.send_header("Content-Type", "text/html")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
