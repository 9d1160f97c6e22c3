#!/usr/bin/env python3
"""Stand-in for the network storage device's REST API (what WDOrionAPI's Orion, OrionMBL and OrionLite call).

    python3 stubs/OrionDevice/orion_device.py PORT FOLDER DEVICE_USER_ID AUTH_CODE

It listens on 127.0.0.1:PORT (http, /api/1.0/rest/ and /api/2.1/rest/), prints "ready" and runs until it
is killed. FOLDER holds the device's files: each top-level folder is a share. A request that names
device_user_id/device_user_auth_code must name the pair given here, else it gets 401; login, logout and
the file calls (dir, file, file_contents, metadb_info, storage_usage) need it.
"""
import json
import os
import shutil
import sys
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, unquote
from xml.sax.saxutils import escape

APIS = ('/api/1.0/rest/', '/api/2.1/rest/')
NEEDS_USER = ('login', 'logout', 'dir', 'file', 'file_contents', 'metadb_info', 'storage_usage')
KINDS = {'video': ('.mp4', '.mkv', '.avi', '.mov', '.wmv', '.mpg'),
         'photos': ('.jpg', '.jpeg', '.png', '.gif', '.bmp', '.tif', '.tiff'),
         'music': ('.mp3', '.flac', '.wav', '.aac', '.m4a', '.wma', '.ogg')}


class HttpError(Exception):
    def __init__(self, status, message=''):
        Exception.__init__(self, message)
        self.status, self.message = status, message


def text(v):
    return ('true' if v else 'false') if isinstance(v, bool) else str(v)


def tag(name, inner=''):
    return '<%s>%s</%s>' % (name, inner, name)


def fields(*pairs):
    """Child elements in the order given (the client's DataContract reads them in that order)."""
    return ''.join(tag(k, escape(text(v))) for k, v in pairs)


def xml(root, inner, status=200):
    return status, tag(root, inner), 'application/xml'


def js(obj, status=200):
    return status, json.dumps(obj), 'application/json'


def is_true(v):
    return str(v).lower() in ('true', 'yes', '1', 'on', 'enable')


class Request:
    def __init__(self, method, endpoint, path, q, body, user):
        self.method, self.endpoint, self.path, self.q, self.body, self.user = method, endpoint, path, q, body, user


class Device:
    def __init__(self, folder, user, auth):
        self.root = os.path.realpath(folder)
        self.started = int(time.time())
        self.lock = threading.RLock()
        self.serial = 'SA' + uuid.uuid4().hex[:10].upper()
        self.uuid = str(uuid.uuid4())
        self.info = {'model_name': 'OrionDevice', 'machine_name': 'OrionDevice', 'firmware': '1.02.03-104'}
        self.device_users = {user: {'device_user_id': user, 'device_user_auth_code': auth, 'user_id': 'admin'}}
        self.deleted = []  # (full path, is_dir, time) of items deleted or moved away

    # --- helpers ---
    def local(self, path):
        full = os.path.realpath(os.path.join(self.root, path.replace('\\', '/').strip('/')))
        if full != self.root and not full.startswith(self.root + os.sep):
            raise HttpError(400, 'path outside the device')
        return full

    def rel(self, full):
        return '' if full == self.root else '/' + os.path.relpath(full, self.root).replace(os.sep, '/')

    def stamp(self, full):
        st = os.stat(full)
        return int(st.st_mtime), int(st.st_ctime), max(int(st.st_mtime), int(st.st_ctime))

    def forget(self, full):
        """Records the item at full and everything below it as deleted now."""
        now = int(time.time())
        for d, dirs, files in os.walk(full):
            self.deleted += [(self.rel(os.path.join(d, n)), n in dirs, now) for n in dirs + files]
        self.deleted.append((self.rel(full), os.path.isdir(full), now))

    def remove(self, full):
        self.forget(full)
        shutil.rmtree(full) if os.path.isdir(full) else os.remove(full)

    def put(self, r, full, root):
        """PUT dir/... or file/...: moves or copies the item to new_path, then sets its mtime."""
        if 'new_path' in r.q:
            full = self.move(r, full, root == 'dir')
        mtime = self.set_mtime(full, r.q['mtime']) if 'mtime' in r.q else self.stamp(full)[0]
        return xml(root, fields(('status', 'success'), ('mtime', mtime)))

    def move(self, r, full, is_dir):
        new = self.local(r.q['new_path'])
        if os.path.exists(new):
            if not is_true(r.q.get('overwrite', 'true')):
                raise HttpError(403, 'already exists')
            self.remove(new)
        os.makedirs(os.path.dirname(new), exist_ok=True)
        if is_true(r.q.get('copy', 'false')):
            shutil.copytree(full, new) if is_dir else shutil.copy2(full, new)
        else:
            self.forget(full)
            os.rename(full, new)
            for d, dirs, files in os.walk(new):  # moved items count as changed now (their ctime moves on)
                for n in dirs + files:
                    st = os.stat(os.path.join(d, n))
                    os.utime(os.path.join(d, n), (st.st_atime, st.st_mtime))
            st = os.stat(new)
            os.utime(new, (st.st_atime, st.st_mtime))
        return new

    def set_mtime(self, full, mtime):
        os.utime(full, (time.time(), int(mtime)))
        return self.stamp(full)[0]

    def usage(self, top):
        """Bytes used below top, in all and by kind, in the order the storage_usage reply lists them."""
        u = dict.fromkeys(('usage', 'video', 'photos', 'music', 'other'), 0)
        for d, _, files in os.walk(top):
            for n in files:
                size = os.path.getsize(os.path.join(d, n))
                kind = next((k for k, ext in KINDS.items() if n.lower().endswith(ext)), 'other')
                u['usage'] += size
                u[kind] += size
        return u

    def share_names(self):
        return sorted(n for n in os.listdir(self.root) if os.path.isdir(os.path.join(self.root, n)))

    def size(self):
        st = os.statvfs(self.root)
        return st.f_blocks * st.f_frsize

    # --- session and file calls ---
    def ep_login(self, r):
        return xml('login', fields(('status', 'success'), ('user_id', r.user['user_id'])))

    def ep_logout(self, r):
        return xml('logout', fields(('status', 'success')))

    def ep_version(self, r):
        return xml('version', fields(('firmware', self.info['firmware'])))

    def ep_storage_usage(self, r):
        shares = ''.join(tag('share', fields(('sharename', n), *self.usage(self.local(n)).items()))
                         for n in self.share_names())
        return xml('storage_usage', fields(('size', self.size()), *self.usage(self.root).items()) + tag('shares', shares))

    def ep_dir(self, r):
        full = self.local(r.path)
        if r.method == 'POST':
            if os.path.exists(full):
                raise HttpError(403, 'already exists')
            os.makedirs(full)
            return xml('dir', fields(('status', 'success'), ('mtime', self.stamp(full)[0])), 201)
        if not os.path.isdir(full):
            raise HttpError(404, 'no such folder')
        if r.method == 'GET':
            if is_true(r.q.get('single_dir', 'false')):
                return xml('dir', tag('entry', fields(('is_dir', True), ('path', self.rel(full)),
                                                      ('mtime', self.stamp(full)[0]))))
            entries = ''
            for n in sorted(os.listdir(full)):
                if n.startswith('.') and not is_true(r.q.get('include_hidden', 'false')):
                    continue
                child = os.path.join(full, n)
                mtime, ctime, _ = self.stamp(child)
                isdir = os.path.isdir(child)
                entries += tag('entry', fields(('is_dir', isdir), ('size', 0 if isdir else os.path.getsize(child)),
                                               ('path', self.rel(full)), ('name', n), ('mtime', mtime), ('ctime', ctime)))
            return xml('dir', entries)
        if r.method == 'DELETE':
            if not is_true(r.q.get('recursive', 'false')) and os.listdir(full):
                raise HttpError(403, 'folder not empty')
            self.remove(full)
            return xml('dir', fields(('status', 'success')))
        if r.method == 'PUT':
            return self.put(r, full, 'dir')
        raise HttpError(405)

    def ep_file(self, r):
        full = self.local(r.path)
        if not os.path.isfile(full):
            raise HttpError(404, 'no such file')
        if r.method == 'GET':
            mtime, ctime, _ = self.stamp(full)
            return xml('file', fields(('is_dir', False), ('size', os.path.getsize(full)), ('path', self.rel(full)),
                                      ('mtime', mtime), ('ctime', ctime)))
        if r.method == 'DELETE':
            self.remove(full)
            return xml('file', fields(('status', 'success')))
        if r.method == 'PUT':
            return self.put(r, full, 'file')
        raise HttpError(405)

    def ep_file_contents(self, r):
        full = self.local(r.path)
        if r.method == 'GET':
            if not os.path.isfile(full):
                raise HttpError(404, 'no such file')
            size = os.path.getsize(full)
            with open(full, 'rb') as f:
                rng = r.q.get('_range')
                if not rng:
                    return 200, f.read(), 'application/octet-stream'
                start, _, end = rng.partition('-')
                start, end = int(start), min(int(end) if end else size - 1, size - 1)
                if start >= size:
                    raise HttpError(416, 'range not satisfiable')
                f.seek(start)
                return 206, f.read(end - start + 1), 'application/octet-stream', \
                    {'Content-Range': 'bytes %d-%d/%d' % (start, end, size)}
        if r.method != 'PUT':
            raise HttpError(405)
        if os.path.isdir(full):
            raise HttpError(403, 'a folder has that name')
        os.makedirs(os.path.dirname(full), exist_ok=True)
        if 'http_range' in r.q:  # writes the body at the range's start; the body's length is the range's
            with open(full, 'r+b' if os.path.exists(full) else 'wb') as f:
                f.seek(int(r.q['http_range'].partition('-')[0]))
                f.write(r.body)
        else:
            with open(full, 'wb') as f:
                f.write(r.body)
        if 'mtime' in r.q:
            self.set_mtime(full, r.q['mtime'])
        self.deleted = [d for d in self.deleted if d[0] != self.rel(full)]
        return js({'file_contents': {'status': 'success'}})

    def ep_metadb_info(self, r):
        full = self.local(r.path)
        start = int(r.q.get('start_time', '0') or 0)
        if not os.path.isdir(full):
            share_gone = not os.path.isdir(self.local(r.path.strip('/').split('/')[0]))
            err = {'error_code': 404, 'http_status_code': 404, 'error_id': 75 if share_gone else 76}
            return js({'metadb_info': err}, 404)
        if 0 < start < self.started:  # changes from before the stand-in started are not known
            return js({'metadb_info': {'error_code': 400, 'http_status_code': 400, 'error_id': 94}}, 400)
        files, dirs = [], []
        if is_true(r.q.get('single_dir', 'false')):
            mtime, _, lu = self.stamp(full)
            dirs.append({'deleted': False, 'path': self.rel(os.path.dirname(full)) if full != self.root else '',
                         'name': os.path.basename(full), 'modified': mtime, 'last_updated': lu})
        else:
            recursive = is_true(r.q.get('recursive', 'true'))
            for d, subdirs, names in os.walk(full):
                for n in subdirs + names:
                    mtime, _, lu = self.stamp(os.path.join(d, n))
                    if lu < start:
                        continue
                    item = {'deleted': False, 'path': self.rel(d), 'name': n, 'modified': mtime, 'last_updated': lu}
                    if n in names:
                        item['size'] = os.path.getsize(os.path.join(d, n))
                    (files if n in names else dirs).append(item)
                if not recursive:
                    break
            top = self.rel(full)
            for path, isdir, when in self.deleted:
                if start and when >= start and path.startswith(top + '/') and not os.path.exists(self.local(path)):
                    parent, _, name = path.rpartition('/')
                    item = {'deleted': True, 'path': parent, 'name': name, 'modified': when, 'last_updated': when}
                    (dirs if isdir else files).append(dict(item, size=0) if not isdir else item)
        info = {'generated_time': int(time.time()), 'last_updated_db_time': int(time.time()),
                'last_purge_time': self.started}
        for kind, items in (('file', files), ('dir', dirs)):
            key = kind + 's'
            if r.q.get(key) == 'false':
                continue
            items.sort(key=lambda i: (i['path'], i['name'], i['deleted']))
            offset = int(r.q.get(kind + '_row_offset', '0'))
            count = int(r.q.get(kind + '_row_count', str(len(items))))
            info[key] = items[offset:offset + count]
        return js({'metadb_info': info})

    def system_information(self):
        return (('manufacturer', 'Stand-in'), ('manufacturer_url', 'http://127.0.0.1/'),
                ('model_description', 'Network storage device stand-in'), ('model_name', self.info['model_name']),
                ('model_url', 'http://127.0.0.1/'), ('model_number', 'SA-1'), ('host_name', self.info['machine_name']),
                ('capacity', self.size()), ('serial_number', self.serial), ('master_drive_serial_number', self.serial + 'D'),
                ('mac_address', '02:00:00:00:00:01'), ('uuid', self.uuid), ('wd2go_server', '127.0.0.1'),
                ('dlna_server', 'stand-in'))

    def ep_system_information(self, r):
        return xml('system_information', fields(*self.system_information()))

class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    device = None

    def log_message(self, *args):
        pass

    def reply(self, status, body, ctype, headers=None):
        data = body.encode('utf-8') if isinstance(body, str) else body
        self.send_response(status)
        self.send_header('Content-Type', ctype + ('; charset=utf-8' if isinstance(body, str) else ''))
        self.send_header('Content-Length', str(len(data)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        raw, _, query = self.path.partition('?')
        pairs = parse_qsl(query, keep_blank_values=True)
        if self.headers.get('Content-Type', '').startswith('application/x-www-form-urlencoded'):
            pairs += parse_qsl(body.decode('utf-8'), keep_blank_values=True)
        q = {}
        for k, v in pairs:
            q.setdefault(k, v)
        if self.headers.get('Range', '').startswith('bytes='):
            q['_range'] = self.headers['Range'][6:]
        dev = self.device
        try:
            api = next((a for a in APIS if raw.startswith(a)), None)
            endpoint, _, path = raw[len(api):].partition('/') if api else ('', '', '')
            handler = getattr(dev, 'ep_' + endpoint, None) if endpoint.isidentifier() else None
            if handler is None:
                raise HttpError(404, 'no such call')
            user = None
            ids = [v for k, v in pairs if k == 'device_user_id']
            if 'device_user_auth_code' in q:
                code = q.get('device_user_auth_code')
                user = next((dev.device_users[i] for i in ids if i in dev.device_users
                             and dev.device_users[i]['device_user_auth_code'] == code), None)
                if user is None:
                    raise HttpError(401, 'wrong device user or auth code')
            elif endpoint in NEEDS_USER:
                raise HttpError(401, 'device user expected')
            r = Request(q.get('rest_method', self.command).upper(), endpoint, unquote(path).strip('/'), q, body, user)
            with dev.lock:
                result = handler(r)
        except HttpError as e:
            result = xml('error', fields(('http_status_code', e.status), ('error_message', e.message)), e.status)
        except (OSError, ValueError, KeyError) as e:
            result = xml('error', fields(('http_status_code', 500), ('error_message', repr(e))), 500)
        self.reply(*result)

    do_GET = do_POST = do_PUT = do_DELETE = handle_any


def main(argv):
    if len(argv) != 4:
        sys.exit(__doc__)
    server = ThreadingHTTPServer(('127.0.0.1', int(argv[0])), type('DeviceHandler', (Handler,), {'device': Device(*argv[1:])}))
    server.daemon_threads = True
    print('ready', flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main(sys.argv[1:])
