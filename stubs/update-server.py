#!/usr/bin/env python3
"""Stand-in for the program's update server, https://updates.example, which can't be had here.

Usage: update-server.py PORT FOLDER   (PORT 0 takes a free port)

It listens on 127.0.0.1 only, and the program reaches it as its HTTPS proxy
(https_proxy=http://127.0.0.1:PORT): it answers CONNECT updates.example:443 with 200, then speaks
TLS on the same connection with a certificate for updates.example and answers GET requests with
the files of FOLDER (404 for what is not there). On its first start it makes that certificate
with openssl, beside this file, under a subject of its own (cert-sync mixes up certificates
whose subjects are alike); at every start it puts it in the user's Mono trust store with
cert-sync --user, which keeps there only the certificates it is given. When it is ready it
prints the port it listens on.
"""
import functools
import http.server
import os
import socketserver
import ssl
import subprocess
import sys

HOST = 'updates.example'


class Handler(http.server.SimpleHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def do_CONNECT(self):
        if self.path != HOST + ':443':
            self.send_error(403, 'Only ' + HOST + ' is served here')
            return
        self.send_response(200)
        self.end_headers()
        self.connection = self.server.tls.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile('rb')
        self.wfile = socketserver._SocketWriter(self.connection)


def main(port, folder):
    here = os.path.dirname(os.path.abspath(__file__))
    cert, key = (os.path.join(here, HOST + ending) for ending in ('.crt', '.key'))
    if not os.path.exists(cert):
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes',
                        '-days', '3650', '-subj', '/CN=' + HOST + '/O=' + os.urandom(4).hex(),
                        '-addext', 'subjectAltName=DNS:' + HOST,
                        '-keyout', key, '-out', cert], check=True, capture_output=True)
    subprocess.run(['cert-sync', '--quiet', '--user', cert], check=True)
    server = http.server.ThreadingHTTPServer(
        ('127.0.0.1', int(port)), functools.partial(Handler, directory=folder))
    server.tls = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.tls.load_cert_chain(cert, key)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main(*sys.argv[1:])
