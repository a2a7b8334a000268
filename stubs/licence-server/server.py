#!/usr/bin/env python3
"""Stand-in for the FennoRio licence and VPS server (LicenseApi: licence routes and the farm routes).

It listens on 127.0.0.1 over HTTPS with a self-signed certificate that it makes with openssl at
start, and answers every route with 403 and {"error": "..."}: it never grants a licence. The
client's pinned certificate refuses it in any case. It prints "listening HOST:PORT" once it is
ready, then "connection" for each TLS connection and "request METHOD PATH" for each request.

usage: server.py [PORT]   (0 or none: a free port)
Point the window at it with FENNORIO_SERVER=127.0.0.1:PORT.
"""
import http.server, json, os, socketserver, ssl, subprocess, sys, tempfile


class Refusing(http.server.BaseHTTPRequestHandler):
    def refuse(self):
        print("request", self.command, self.path, flush=True)
        body = json.dumps({"error": "Licencja odrzucona przez serwer zastępczy."}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = refuse

    def log_message(self, *args):
        pass


class Server(socketserver.ThreadingMixIn, http.server.HTTPServer):
    daemon_threads = True

    def get_request(self):
        sock, addr = super().get_request()
        print("connection", flush=True)
        return sock, addr


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 0
    folder = tempfile.mkdtemp(prefix="fennorio-licence-")
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1",
                    "-subj", "/CN=localhost", "-keyout", key, "-out", cert],
                   check=True, capture_output=True)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = Server(("127.0.0.1", port), Refusing)
    server.socket = context.wrap_socket(server.socket, server_side=True, do_handshake_on_connect=False)
    print("listening %s:%d" % server.server_address, flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
