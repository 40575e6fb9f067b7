#!/usr/bin/env python3
"""Stand-in for the public "what is my IP" services that LSTools asks (api.ipify.org,
ifconfig.me/ip, icanhazip.com): an HTTPS server that answers any GET with the caller's own
address as plain text.

Usage: external_ip_server.py CERT KEY [ADDRESS] (default 127.0.0.1, port 443)."""
import http.server
import ssl
import sys


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = (self.client_address[0] + "\n").encode("ascii")
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def main():
    address = sys.argv[3] if len(sys.argv) > 3 else "127.0.0.1"
    server = http.server.ThreadingHTTPServer((address, 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(sys.argv[1], sys.argv[2])
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("external-IP stand-in on https://%s:443" % address, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
