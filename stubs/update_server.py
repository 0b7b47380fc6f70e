#!/usr/bin/env python3
"""Stand-in for the update server, not the real one: a small http server on 127.0.0.1 that

- serves the files of a tree published by A3Publish (GET /<path>, 404 when missing; no path
  leaves the folder),
- stands for the licence server at GET /key: it refuses every access key with 403,
- stores each crash report POSTed to /crash as a new file in the crash folder, with the
  X-A3-Key, X-A3-Launcher and X-A3-Client headers it came with in a .headers file beside it,
  and answers 201.

    python3 stubs/update_server.py <site-folder> <port> <crash-folder>
"""
import http.server
import os
import sys
import tempfile
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body):
        self.send_response(status)
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = urllib.parse.unquote(urllib.parse.urlsplit(self.path).path)
        if path == '/key':
            return self.answer(403, b'access key refused\n')
        full = os.path.realpath(os.path.join(SITE, path.lstrip('/')))
        if not full.startswith(SITE + os.sep) or not os.path.isfile(full):
            return self.answer(404, b'not found\n')
        with open(full, 'rb') as f:
            self.answer(200, f.read())

    def do_POST(self):
        if urllib.parse.urlsplit(self.path).path != '/crash':
            return self.answer(404, b'not found\n')
        body = self.rfile.read(int(self.headers.get('Content-Length', 0)))
        os.makedirs(CRASH, exist_ok=True)
        fd, name = tempfile.mkstemp(prefix='crash-', suffix='.txt', dir=CRASH)
        with os.fdopen(fd, 'wb') as f:
            f.write(body)
        with open(name[:-4] + '.headers', 'w') as f:
            for h in ('X-A3-Key', 'X-A3-Launcher', 'X-A3-Client'):
                f.write('%s: %s\n' % (h, self.headers.get(h, '')))
        self.answer(201, b'stored\n')


if __name__ == '__main__':
    if len(sys.argv) != 4:
        sys.exit(__doc__)
    SITE, CRASH = os.path.realpath(sys.argv[1]), os.path.realpath(sys.argv[3])
    server = http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[2])), Handler)
    print('serving %s on http://127.0.0.1:%s/, crash reports to %s' % (SITE, sys.argv[2], CRASH), flush=True)
    server.serve_forever()
