# Stands in for the outside hosts on 127.0.0.1:443: account.launcher.example and cdn.launcher.example.
"""Usage: python3 hosts.py CERT_PEM KEY_PEM CDN_ROOT LAUNCHER_EXE

One HTTPS server whose certificate names both hosts; the Host header picks the service.
stdout carries what the account service prints (accounts, codes); stderr the request log."""
import http.server
import json
import ssl
import sys

import account
import cdn

ACCOUNT_HOST = 'account.launcher.example'
CDN_HOST = 'cdn.launcher.example'


class Handler(http.server.BaseHTTPRequestHandler):
    # HTTP/1.1 keeps connections open and answers Expect: 100-continue before the body is read.
    protocol_version = 'HTTP/1.1'
    # An idle kept-alive connection is dropped after this many seconds.
    timeout = 60

    def do_GET(self):
        self.dispatch()

    def do_POST(self):
        self.dispatch()

    def dispatch(self):
        length = int(self.headers.get('Content-Length') or 0)
        body = self.rfile.read(length) if length > 0 else b''
        headers = {name.lower(): value for name, value in self.headers.items()}
        host = headers.get('host', '').split(':')[0].lower()
        if host == ACCOUNT_HOST:
            status, answer = self.server.account.handle(self.command, self.path, headers, body)
            self.reply(status, {'Content-Type': 'application/json; charset=utf-8'},
                       json.dumps(answer, ensure_ascii=False).encode('utf-8'))
        elif host == CDN_HOST:
            self.reply(*self.server.cdn.handle(self.command, self.path, headers))
        else:
            self.reply(404, {}, b'')

    def reply(self, status, headers, body):
        self.send_response(status)
        for name, value in headers.items():
            self.send_header(name, value)
        # A 304 carries no body and no length of its own.
        if status != 304:
            self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        if status != 304:
            self.wfile.write(body)


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True

    def finish_request(self, request, client_address):
        # The handshake runs in the request's own thread, so a slow client never holds up accept().
        try:
            request = self.context.wrap_socket(request, server_side=True)
        except (ssl.SSLError, OSError) as error:
            sys.stderr.write('TLS: %s\n' % error)
            return
        super().finish_request(request, client_address)


def main(cert, key, cdn_root, launcher_exe):
    sys.stdout.reconfigure(line_buffering=True)
    server = Server(('127.0.0.1', 443), Handler)
    server.context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    server.context.minimum_version = ssl.TLSVersion.TLSv1_2
    server.context.load_cert_chain(cert, key)
    server.cdn = cdn.Cdn(cdn_root, launcher_exe)
    server.account = account.AccountService()
    print('https://%s e https://%s em 127.0.0.1:443' % (ACCOUNT_HOST, CDN_HOST))
    server.serve_forever()


if __name__ == '__main__':
    main(*sys.argv[1:5])
