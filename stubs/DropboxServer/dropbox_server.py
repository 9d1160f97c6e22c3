#!/usr/bin/env python3
"""Stand-in for the Dropbox service: the OAuth 1 generation of its REST API (what the dropbox: transport in
WDTransportDropboxFunctions calls) and the sign-in page a user opens to link an application.

    python3 stubs/DropboxServer/dropbox_server.py PORT FOLDER APP_KEY APP_SECRET QUOTA_BYTES

It listens on 127.0.0.1:PORT (http; the API, content and sign-in hosts are all this one), prints "ready" and
runs until it is killed. FOLDER holds the account's files (the root "dropbox"). Every call but the sign-in
page must carry an HMAC-SHA1 OAuth 1 signature made with APP_KEY/APP_SECRET and the secret of a token this
server issued (none for request_token, a request token for access_token, an access token for the rest), else
it gets 401. The sign-in page /1/oauth/authorize?oauth_token=T shows the code for request token T (it stands
in for the user's sign-in); access_token takes that code as oauth_verifier. Account info gives QUOTA_BYTES and
the bytes the files in FOLDER use.
"""
import base64
import hashlib
import hmac
import json
import os
import secrets
import shutil
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, quote, unquote


class HttpError(Exception):
    def __init__(self, status, message):
        Exception.__init__(self, message)
        self.status, self.message = status, message


def enc(s):
    return quote(s, safe='~')


class Account:
    def __init__(self, folder, key, secret, quota):
        self.folder, self.key, self.secret, self.quota = os.path.abspath(folder), key, secret, quota
        self.request_tokens = {}  # token: (secret, code)
        self.access_tokens = {}  # token: secret
        self.lock = threading.Lock()

    def check_signature(self, method, url, pairs, tokens):
        """The token secret of the request's token among tokens (None: no token expected); 401 otherwise."""
        q = dict(pairs)
        token = q.get('oauth_token')
        token_secret = '' if tokens is None else (tokens.get(token) if token else None)
        if q.get('oauth_consumer_key') != self.key or (tokens is None) != (token is None) or token_secret is None:
            raise HttpError(401, 'unknown application or token')
        if isinstance(token_secret, tuple):
            token_secret = token_secret[0]
        params = '&'.join('%s=%s' % p for p in sorted((enc(k), enc(v)) for k, v in pairs if k != 'oauth_signature'))
        base = '&'.join((method, enc(url), enc(params)))
        digest = hmac.new(('%s&%s' % (enc(self.secret), enc(token_secret))).encode(), base.encode(), hashlib.sha1).digest()
        if not hmac.compare_digest(base64.b64encode(digest).decode(), q.get('oauth_signature', '')):
            raise HttpError(401, 'bad signature')
        return token

    def local(self, path):
        parts = [p for p in path.split('/') if p]
        if any(p in ('.', '..') for p in parts):
            raise HttpError(400, 'bad path')
        return os.path.join(self.folder, *parts)

    def metadata(self, path, listing=False):
        st = os.stat(path)
        rel = os.path.relpath(path, self.folder)
        m = {'path': '/' + ('' if rel == '.' else rel.replace(os.sep, '/')), 'is_dir': os.path.isdir(path),
             'bytes': 0 if os.path.isdir(path) else st.st_size,
             'modified': time.strftime('%a, %d %b %Y %H:%M:%S +0000', time.gmtime(st.st_mtime))}
        if listing and m['is_dir']:
            m['contents'] = [self.metadata(os.path.join(path, n)) for n in sorted(os.listdir(path))]
        return m

    def existing(self, path):
        local = self.local(path)
        if not os.path.exists(local):
            raise HttpError(404, 'not found')
        return local

    def used(self):
        return sum(os.path.getsize(os.path.join(d, f)) for d, _, files in os.walk(self.folder) for f in files)

    def call(self, method, path, q, body, token):
        """The reply (status, body, content type, headers) to a signed call."""
        if path == '/1/oauth/request_token':
            t, s = secrets.token_hex(8), secrets.token_hex(8)
            self.request_tokens[t] = (s, secrets.token_hex(4))
            return 200, 'oauth_token_secret=%s&oauth_token=%s' % (s, t), 'text/plain', {}
        if path == '/1/oauth/access_token':
            if self.request_tokens[token][1] != q.get('oauth_verifier'):
                raise HttpError(401, 'wrong code')
            del self.request_tokens[token]
            t, s = secrets.token_hex(8), secrets.token_hex(8)
            self.access_tokens[t] = s
            return 200, 'oauth_token_secret=%s&oauth_token=%s&uid=1' % (s, t), 'text/plain', {}
        if path == '/1/account/info':
            return js({'uid': 1, 'quota_info': {'quota': self.quota, 'normal': self.used(), 'shared': 0}})
        if path.startswith('/1/metadata/dropbox'):
            return js(self.metadata(self.existing(path[19:]), q.get('list', 'true') == 'true'))
        if path.startswith('/1/files/dropbox') and method == 'GET':
            with open(self.existing(path[16:]), 'rb') as f:
                data = f.read()
            rng = q.get('_range')
            if rng is None:
                return 200, data, 'application/octet-stream', {}
            first, _, last = rng.partition('-')
            if int(first) >= len(data):
                raise HttpError(416, 'range not satisfiable')
            last = min(int(last or len(data) - 1), len(data) - 1)
            return 206, data[int(first):last + 1], 'application/octet-stream', {'Content-Range': 'bytes %s-%d/%d' % (first, last, len(data))}
        if path.startswith('/1/files_put/dropbox') and method in ('PUT', 'POST'):
            local = self.local(path[20:])
            if not os.path.isdir(os.path.dirname(local)) or os.path.isdir(local):
                raise HttpError(404, 'no such folder')
            with open(local, 'wb') as f:
                f.write(body)
            return js(self.metadata(local))
        if path.startswith('/1/fileops/') and method == 'POST' and q.get('root') == 'dropbox':
            op = path[11:]
            if op == 'create_folder':
                local = self.local(q['path'])
                if os.path.exists(local):
                    raise HttpError(403, 'already exists')
                if not os.path.isdir(os.path.dirname(local)):
                    raise HttpError(404, 'no such folder')
                os.mkdir(local)
                return js(self.metadata(local))
            if op == 'delete':
                local = self.existing(q['path'])
                m = self.metadata(local)
                shutil.rmtree(local) if os.path.isdir(local) else os.remove(local)
                return js(dict(m, is_deleted=True))
            if op == 'move':
                local, to = self.existing(q['from_path']), self.local(q['to_path'])
                if os.path.exists(to):
                    raise HttpError(403, 'already exists')
                if not os.path.isdir(os.path.dirname(to)):
                    raise HttpError(404, 'no such folder')
                os.rename(local, to)
                return js(self.metadata(to))
        raise HttpError(404, 'no such call')

    def sign_in_page(self, q):
        entry = self.request_tokens.get(q.get('oauth_token'))
        if entry is None:
            raise HttpError(404, 'unknown request token')
        return 200, '<html><body><p>Enter this code in the application:</p><code>%s</code></body></html>' % entry[1], 'text/html', {}


def js(obj):
    return 200, json.dumps(obj), 'application/json', {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    account = None

    def log_message(self, *args):
        pass

    def handle(self):
        try:
            BaseHTTPRequestHandler.handle(self)
        except ConnectionResetError:
            pass

    def handle_any(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        raw, _, query = self.path.partition('?')
        pairs = parse_qsl(query, keep_blank_values=True)
        q = dict(pairs)
        if self.headers.get('Range', '').startswith('bytes='):
            q['_range'] = self.headers['Range'][6:]
        a = self.account
        try:
            with a.lock:
                if raw == '/1/oauth/authorize':
                    result = a.sign_in_page(q)
                else:
                    tokens = {'/1/oauth/request_token': None, '/1/oauth/access_token': a.request_tokens}.get(raw, a.access_tokens)
                    token = a.check_signature(self.command, 'http://%s%s' % (self.headers['Host'], raw), pairs, tokens)
                    result = a.call(self.command, unquote(raw), q, body, token)
        except HttpError as e:
            result = e.status, json.dumps({'error': e.message}), 'application/json', {}
        except (OSError, ValueError, KeyError) as e:
            result = 500, json.dumps({'error': repr(e)}), 'application/json', {}
        status, data, ctype, headers = result
        data = data.encode('utf-8') if isinstance(data, str) else data
        self.send_response(status)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        for k, v in headers.items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    do_GET = do_POST = do_PUT = handle_any


def main(argv):
    if len(argv) != 5:
        sys.exit(__doc__)
    port, folder, key, secret, quota = int(argv[0]), argv[1], argv[2], argv[3], int(argv[4])
    handler = type('AccountHandler', (Handler,), {'account': Account(folder, key, secret, quota)})
    server = ThreadingHTTPServer(('127.0.0.1', port), handler)
    server.daemon_threads = True
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main(sys.argv[1:])
