#!/usr/bin/env python3
"""Stand-in for the activation service (the licence server), which is not available here.

It takes the app's activation requests (POST, JSON with the key and the machine code) on a local
port and always refuses them with a message; it never issues a licence. Usage:
server.py [port], with port 0 (the default) for any free port; the port is printed on start.
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        self.rfile.read(int(self.headers.get('Content-Length', 0)))
        body = json.dumps({'message': 'This licence key was not recognised by the activation service.'}).encode()
        self.send_response(403)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = HTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 0), Refuse)
print(server.server_address[1], flush=True)
server.serve_forever()
