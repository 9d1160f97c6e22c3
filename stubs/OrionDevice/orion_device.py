#!/usr/bin/env python3
"""Stand-in for the network storage device's REST API (what WDOrionAPI's Orion, OrionMBL and OrionLite
call) and, with --central, for the central server's endpoints that OrionCentralServer calls.

    python3 stubs/OrionDevice/orion_device.py PORT FOLDER DEVICE_USER_ID AUTH_CODE
            [--central HTTPS_PORT] [--model MODEL_NAME] [--account EMAIL:PASSWORD]
            [--relay DATA_RATE_LIMIT:FILE_SIZE_LIMIT]

It listens on 127.0.0.1:PORT (http, /api/1.0/rest/ and /api/2.1/rest/), prints "ready" and runs until it
is killed. FOLDER holds the device's files: each top-level folder is a share. A request that names
device_user_id/device_user_auth_code must name a known device user (the pair given here, or one that a
device_user call made), else it gets 401; login, logout and the file calls (dir, file, file_contents,
metadb_info, storage_usage) need one. The rest (settings, users, shares, firmware, RAID, registration) is
kept in memory and answers calls without a pair too, as the device does on its LAN. --central also serves
the central server's endpoints over https on 127.0.0.1:HTTPS_PORT with a self-signed certificate made at
start-up (openssl); its accounts are the one --account gives, and the relay limits it hands clients
(client_communication) the ones --relay gives. --model sets the model_name it reports.
"""
import base64
import hashlib
import hmac
import itertools
import json
import os
import secrets
import shutil
import ssl
import subprocess
import sys
import tempfile
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, unquote
from xml.sax.saxutils import escape

APIS = ('/api/1.0/rest/', '/api/2.1/rest/', '/api/2.0/rest/')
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
    def __init__(self, method, path, q, body, user):
        self.method, self.path, self.q, self.body, self.user = method, path, q, body, user


class Device:
    def __init__(self, folder, user, auth, model, port, account, relay):
        self.root = os.path.realpath(folder)
        self.port, self.account, self.relay = port, account, relay
        self.started = int(time.time())
        self.lock = threading.RLock()
        self.secret = secrets.token_bytes(16)
        self.serial = 'SA' + uuid.uuid4().hex[:10].upper()
        self.uuid = str(uuid.uuid4())
        self.info = {'model_name': model, 'machine_name': 'OrionDevice', 'machine_desc': 'Storage device stand-in',
                     'firmware': '1.02.03-104', 'state': 'ready', 'remote_access': False, 'eula': False,
                     'registered': None, 'raid_mode': 1, 'raid_stage': 'ready', 'time_offset': 0,
                     'ntpservice': 'on', 'ntpsrv0': '', 'ntpsrv1': '', 'ntpsrv_user': '', 'time_zone_name': 'UTC',
                     'auto_install': 'disable', 'auto_install_day': '0', 'auto_install_hour': '3',
                     'fw_status': 'idle'}
        self.counts = dict.fromkeys(('WDSAFE', 'alert', 'data_volume_write', 'firmware_update', 'share',
                                     'system_state', 'usb'), 0)
        self.alerts = {'1': False}
        self.users = {'admin': {'user_id': 'admin', 'username': 'admin', 'fullname': 'Administrator', 'is_admin': True,
                                'is_password': False}}
        self.device_users = {}
        self.ids = itertools.count(100001)
        self.add_device_user(user, auth, username='admin', type='1')
        self.shares = {}
        self.links = []
        self.deleted = []  # (full path, is_dir, time) of items deleted or moved away

    # --- helpers ---
    def add_device_user(self, id=None, auth=None, **kw):
        id = id or str(next(self.ids))
        du = {'device_user_id': id, 'device_user_auth_code': auth or secrets.token_hex(16), 'username': 'admin',
              'device_reg_date': str(int(time.time())), 'type': '1', 'name': '', 'active': '1', 'email': '',
              'dac': '', 'dac_expiration': '', 'type_name': 'app', 'application': '', 'enable_wan_access': 'true',
              'user_id': 'admin'}
        du.update(kw)
        self.device_users[id] = du
        return du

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

    def check_owner(self, q):
        if 'owner' in q and (q['owner'] != 'admin' or base64.b64decode(q.get('pw', '')) != b''):
            raise HttpError(401, 'wrong owner or password')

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
        self.counts['data_volume_write'] += 1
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

    def share(self, name):
        s = self.shares.setdefault(name, {'description': '', 'public_access': name == 'Public', 'remote_access': True,
                                          'media_serving': 'none', 'access': {}})
        return s

    def share_names(self):
        return sorted(n for n in os.listdir(self.root) if os.path.isdir(os.path.join(self.root, n)))

    def acl_json(self, name):
        return [{'user_id': u, 'username': u, 'access': a} for u, a in sorted(self.share(name)['access'].items())]

    def share_json(self, name):
        s = self.share(name)
        return {'share_name': name, 'description': s['description'], 'size': self.usage(self.local(name))['usage'],
                'remote_access': s['remote_access'], 'public_access': s['public_access'],
                'media_serving': s['media_serving'], 'volume_id': '1', 'dynamic_volume': 'false',
                'capacity': str(self.size()), 'read_only': 'false', 'usb_handle': '', 'file_system_type': 'ext4',
                'share_access': self.acl_json(name)}

    def size(self):
        st = os.statvfs(self.root)
        return st.f_blocks * st.f_frsize

    def now(self):
        return int(time.time()) + self.info['time_offset']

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
        self.counts['data_volume_write'] += 1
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

    # --- device information and settings ---
    def system_information(self):
        return (('manufacturer', 'Stand-in'), ('manufacturer_url', 'http://127.0.0.1/'),
                ('model_description', 'Network storage device stand-in'), ('model_name', self.info['model_name']),
                ('model_url', 'http://127.0.0.1/'), ('model_number', 'SA-1'), ('host_name', self.info['machine_name']),
                ('capacity', self.size()), ('serial_number', self.serial), ('master_drive_serial_number', self.serial + 'D'),
                ('mac_address', '02:00:00:00:00:01'), ('uuid', self.uuid), ('wd2go_server', '127.0.0.1'),
                ('dlna_server', 'stand-in'))

    def ep_system_information(self, r):
        return xml('system_information', fields(*self.system_information()))

    def ep_system_state(self, r):
        free = os.statvfs(self.root)
        return xml('system_state', fields(('status', self.info['state']), ('temperature', 'good'), ('smart', 'good'),
                                          ('volume', 'good'), ('free_space', 'good' if free.f_bavail else 'bad'),
                                          ('reported_status', self.info['state'])))

    def ep_owner_configuration(self, r):
        return xml('owner_configuration', fields(('owner_name', 'admin'), ('fullname', self.users['admin']['fullname']),
                                                 ('empty_passwd', 'true')))

    def ep_device_description(self, r):
        self.check_owner(r.q)
        if r.method == 'PUT':
            self.info['machine_name'] = r.q.get('machine_name', self.info['machine_name'])
            self.info['machine_desc'] = r.q.get('machine_desc', self.info['machine_desc'])
        return xml('device_description', fields(('machine_name', self.info['machine_name']),
                                                ('machine_desc', self.info['machine_desc'])))

    def ep_date_time_configuration(self, r):
        self.check_owner(r.q)
        i = self.info
        if r.method == 'PUT':
            if r.q.get('datetime'):
                i['time_offset'] = int(r.q['datetime']) - int(time.time())
            i.update((k, r.q[k]) for k in ('ntpservice', 'ntpsrv0', 'ntpsrv1', 'ntpsrv_user', 'time_zone_name') if k in r.q)
            self.counts['system_state'] += 1
        return xml('date_time_configuration', fields(('datetime', self.now()), ('ntpservice', i['ntpservice']),
                                                     ('ntpsrv0', i['ntpsrv0']), ('ntpsrv1', i['ntpsrv1']),
                                                     ('ntpsrv_user', i['ntpsrv_user']),
                                                     ('time_zone_name', i['time_zone_name'])))

    def ep_time_zones(self, r):
        self.check_owner(r.q)
        folder = '/usr/share/zoneinfo'  # the zones this machine knows
        zones = sorted(z for z in os.listdir(folder) if z[0].isupper() and os.path.isfile(os.path.join(folder, z))) \
            if os.path.isdir(folder) else ['UTC']
        return xml('time_zones', ''.join(tag('time_zone', fields(('name', z), ('description', z))) for z in zones))

    def ep_eula_acceptance(self, r):
        if r.method == 'POST':
            if r.q.get('accepted') != 'yes':
                raise HttpError(400, 'accepted=yes expected')
            self.info['eula'] = True
            return xml('eula_acceptance', fields(('status', 'success')), 201)
        if not self.info['eula']:
            raise HttpError(404, 'EULA not accepted')
        return xml('eula_acceptance', fields(('accepted', 'yes')))

    def ep_device(self, r):
        if r.method == 'PUT':
            self.info['remote_access'] = is_true(r.q['remote_access'])
            return xml('device', fields(('status', 'success')))
        return xml('device', fields(('device_id', self.uuid), ('device_type', '1'), ('communication_status', 'relayed'),
                                    ('remote_access', self.info['remote_access']), ('local_ip', '127.0.0.1'),
                                    ('default_ports_only', 'true'), ('manual_port_forward', 'false'),
                                    ('manual_external_http_port', ''), ('manual_external_https_port', ''),
                                    ('internal_port', self.port), ('internal_ssl_port', '443')))

    def ep_internet_access(self, r):
        # The device reaches the internet when this machine has a default route (nothing is sent to find out).
        with open('/proc/net/route') as f:
            online = any(line.split()[1] == '00000000' for line in f.readlines()[1:])
        return xml('internet_access', fields(('connectivity', online)))

    def ep_alerts(self, r):
        alert = r.q.get('alert_id')
        if alert not in self.alerts:
            raise HttpError(404, 'no such alert')
        self.alerts[alert] = is_true(r.q.get('ack', 'false'))
        self.counts['alert'] += 1
        return xml('alerts', fields(('status', 'success')))

    def ep_shutdown(self, r):
        self.check_owner(r.q)
        self.info['state'] = r.q.get('state', 'halt')
        self.counts['system_state'] += 1
        return xml('shutdown', fields(('status', 'success')))

    def ep_update_counts(self, r):
        return js({'update_counts': {k + '_update_count': v for k, v in self.counts.items()}})

    def ep_port_test(self, r):
        return xml('port_test', fields(('deviceid', self.uuid)))

    def ep_device_registration(self, r):
        if r.method == 'POST':
            if self.info['registered']:
                return xml('device_registration', fields(('error_message', 'Device already registered')), 403)
            self.info['registered'] = dict((k, r.q.get(k, '')) for k in ('country', 'lang', 'first', 'last', 'email', 'option'))
            return xml('device_registration', fields(('status', 'success')), 201)
        return xml('device_registration', fields(('registered', bool(self.info['registered']))))

    # --- device users ---
    def ep_device_user(self, r):
        du = self.device_users.get(r.path)
        if r.path and du is None:
            raise HttpError(404, 'no such device user')
        if r.method == 'POST':
            if 'email' in r.q:
                if any(d['email'] == r.q['email'] for d in self.device_users.values()):
                    raise HttpError(403, 'device user already exists')
                du = self.add_device_user(email=r.q['email'], user_id=r.q.get('user_id') or 'admin',
                                          username=r.q.get('user_id') or 'admin', type='5', type_name='webuser')
                return xml('device_user', fields(('status', 'success'), ('device_user_id', du['device_user_id']),
                                                 ('device_user_auth', du['device_user_auth_code'])), 201)
            du = self.add_device_user(dac='%012d' % secrets.randbelow(10 ** 12), dac_expiration=str(int(time.time()) + 172800))
            return js({'device_user': {'device_user_id': du['device_user_id'], 'device_user_auth': du['device_user_auth_code'],
                                       'dac': du['dac'], 'dac_expiration': du['dac_expiration']}}, 201)
        if r.method == 'PUT':
            du.update((k, r.q[k]) for k in ('type', 'name', 'application') if k in r.q)
            return xml('device_user', fields(('status', 'success')))
        if r.method == 'DELETE':
            del self.device_users[r.path]
            return xml('device_user', fields(('status', 'success')))
        if du is not None:
            return js({'device_user': du}) if r.q.get('format') == 'json' else xml('device_user', fields(*du.items()))
        found = [d for d in self.device_users.values() if r.q.get('username') in (None, d['username'])]
        if r.q.get('format') == 'json':
            return js({'device_users': {'device_user': found}})
        return xml('device_users', ''.join(tag('device_user', fields(*d.items())) for d in found))

    # --- local users ---
    def ep_users(self, r):
        if r.method == 'POST':
            name = r.q.get('username', '')
            if name in self.users:
                raise HttpError(403, 'User name already exists')
            self.users[name] = {'user_id': name, 'username': name, 'fullname': r.q.get('fullname', ''),
                                'is_admin': False, 'is_password': False}
            return xml('users', fields(('status', 'success'), ('user_id', name)), 201)
        if r.path and r.path not in self.users:
            raise HttpError(404, 'no such user')
        if r.method == 'PUT':
            user = self.users[r.path]
            new = r.q.get('username') or r.path
            if new != r.path and new in self.users:
                raise HttpError(400, 'User name already exists')
            user.update(user_id=new, username=new, fullname=r.q.get('fullname', user['fullname']))
            self.users[new] = self.users.pop(r.path)
            return xml('users', fields(('status', 'success')))
        chosen = [self.users[r.path]] if r.path else [self.users[n] for n in sorted(self.users)]
        return xml('users', ''.join(tag('user', fields(*u.items())) for u in chosen))

    # --- shares and share access ---
    def ep_share_names(self, r):
        return xml('share_names', ''.join(tag('share', fields(('share_name', n), ('usb_handle', '')))
                                          for n in self.share_names()))

    def ep_shares(self, r):
        name = r.path
        exists = name in self.share_names()
        if r.method == 'POST':
            if exists:
                raise HttpError(403, 'share already exists')
            os.makedirs(self.local(name))
            s = self.share(name)
            s.update(description=r.q.get('description', ''), public_access=is_true(r.q.get('public_access', 'false')),
                     remote_access=is_true(r.q.get('remote_access', 'false')), media_serving=r.q.get('media_serving', 'none'))
            if is_true(r.q.get('grant_share_access', 'false')):
                s['access']['admin'] = 'RW'
            self.counts['share'] += 1
            return xml('shares', fields(('status', 'success')), 201)
        if name and not exists:
            raise HttpError(404, 'no such share')
        if r.method == 'DELETE':
            self.remove(self.local(name))
            self.shares.pop(name, None)
            self.counts['share'] += 1
            return xml('shares', fields(('status', 'success')))
        return js({'shares': {'share': [self.share_json(n) for n in ([name] if name else self.share_names())]}})

    def ep_share_access(self, r):
        name = r.path or r.q.get('share_name', '')
        if name not in self.share_names():
            raise HttpError(404, 'no such share')
        acl = self.share(name)['access']
        if r.method in ('POST', 'PUT'):
            user = r.q.get('user_id', '')
            if user not in self.users:
                raise HttpError(404, 'no such user')
            if r.method == 'POST' and user in acl:
                raise HttpError(403, 'share access already exists')
            if r.method == 'PUT' and user not in acl:
                raise HttpError(404, 'no such share access')
            acl[user] = r.q.get('access', 'RW')
            self.counts['share'] += 1
            return xml('share_access', fields(('status', 'success')), 201 if r.method == 'POST' else 200)
        return js({'share_access_list': {'share_name': name, 'share_access': self.acl_json(name)}})

    def ep_hmac(self, r):
        if r.path not in self.share_names():
            raise HttpError(404, 'no such share')
        message = ('%s:%s:%s' % (r.path, r.q.get('device_user_id', ''), r.q.get('access', 'RO'))).encode()
        return xml('hmac', fields(('hmac', hmac.new(self.secret, message, hashlib.sha256).hexdigest())), 201)

    def ep_links(self, r):
        self.links.append(json.loads(r.body.decode('utf-8') or 'null'))
        return xml('links', fields(('status', 'success')))

    # --- firmware ---
    def ep_firmware_info(self, r):
        if r.method == 'PUT':  # no update server is reachable from here: the cached answer stays "no update"
            return xml('firmware_info', fields(('status', 'success')))
        package = tag('package', fields(('name', 'firmware'), ('version', self.info['firmware']),
                                        ('description', 'stand-in firmware'), ('package_build_time', self.started),
                                        ('last_upgrade_time', self.started)))
        return xml('firmware_info', tag('current_firmware', package)
                   + tag('firmware_update_available', fields(('available', 'false')))
                   + tag('upgrades', fields(('available', 'false'), ('message', 'No upgrade available'))))

    def ep_firmware_update(self, r):
        if r.method == 'PUT':
            if not r.q.get('image'):
                raise HttpError(400, 'image expected')
            self.info['fw_status'] = 'downloading'
            self.counts['firmware_update'] += 1
            return xml('firmware_update', fields(('status', 'success')))
        return xml('firmware_update', fields(('status', self.info['fw_status']), ('completion_percent', 0),
                                             ('error_code', ''), ('error_description', '')))

    def ep_firmware_update_configuration(self, r):
        self.check_owner(r.q)
        if r.method == 'PUT':
            for k in ('auto_install', 'auto_install_day', 'auto_install_hour'):
                self.info[k] = r.q.get(k, self.info[k])
            return xml('firmware_update_configuration', fields(('status', 'success')))
        return xml('firmware_update_configuration', fields(*((k, self.info[k]) for k in (
            'auto_install', 'auto_install_day', 'auto_install_hour'))))

    # --- RAID ---
    def ep_raid_configuration(self, r):
        if r.method == 'POST':
            if 'raid_mode' in r.q:
                self.info.update(raid_mode=int(r.q['raid_mode']), raid_stage='configuring')
            return xml('raid_configuration', fields(('status', 'success')))
        return xml('raid_configuration', fields(('stage', self.info['raid_stage']), ('status', 'success'),
                                                ('status_desc', 'raid mode %d' % self.info['raid_mode']),
                                                ('progress', 100), ('elapsed_time', 0)))

    def ep_raid_drives_status(self, r):
        drives = ''.join(tag('drive', fields(('location', n), ('model', 'SA-DISK'), ('serial_number', '%s-%d' % (self.serial, n)),
                                             ('drive_size', self.size()), ('valid_drive_list', 'true'),
                                             ('smart_status', 'good'), ('raid_mode', self.info['raid_mode']),
                                             ('removable', 'false'))) for n in (1, 2))
        return xml('raid_drives_status', fields(('status', 'success'), ('status_desc', 'drives ready'))
                   + tag('busy_drive_location') + tag('drives', fields(('partition_uuid', self.uuid)) + drives))

    def ep_user_raid_status(self, r):
        return xml('user_raid_status', fields(('raid_status', self.info['raid_stage']), ('raid_rebuilding_progress', 100)))

    # --- central server ---
    def device_json(self):
        return {'name': self.info['machine_name'], 'serial_no': self.serial, 'dns_id': self.uuid,
                'dns_name': '127.0.0.1', 'local_dns_name': '127.0.0.1', 'user_sub_domain': self.info['machine_name'].lower(),
                'server_domain': '127.0.0.1', 'http_port': self.port, 'https_port': 443, 'local_ip': '127.0.0.1',
                'connection': 1, 'type': '1', 'type_name': self.info['model_name'], 'local_http_port': self.port,
                'local_https_port': 443}

    def check_account(self, r):
        if self.account is None or (r.q.get('email'), r.q.get('password')) != self.account:
            raise HttpError(401, 'wrong email or password')

    def cs_client_communication(self, r):
        if self.relay is None:
            raise HttpError(404, 'no relay limits given')
        return xml('client_communication', fields(('update_period', 600), ('measurement_period', 60))
                   + tag('relay', fields(('data_rate_limit', self.relay[0]), ('file_size_limit', self.relay[1]))))

    def cs_device_user_activation(self, r):
        du = next((d for d in self.device_users.values() if d['dac'] and d['dac'] == r.path), None)
        if du is None or int(du['dac_expiration']) < time.time():
            raise HttpError(404, 'no such activation code')
        du['dac'] = ''
        return js({'device_user_activation': {'device_id': self.uuid, 'device_user_id': du['device_user_id'],
                                              'device_user_auth': du['device_user_auth_code'],
                                              'device_subdomain': self.info['machine_name'].lower(), 'status': 'success'}})

    def cs_device_user(self, r):
        du = self.device_users.get(r.path)
        if du is None or du['device_user_auth_code'] != r.q.get('device_user_auth'):
            raise HttpError(401, 'wrong device user')
        return js({'device_user': {'status': 'success', 'device_user_id': du['device_user_id'], 'device': self.device_json()}})

    def cs_device_users(self, r):
        self.check_account(r)
        return js({'device_user': [{'status': 'success', 'device_user_id': d['device_user_id'],
                                    'device_user_auth_code': d['device_user_auth_code'], 'device_user_type': d['type'],
                                    'device': self.device_json()}
                                   for d in self.device_users.values() if d['email'] == r.q['email']]})

    def cs_user_auth(self, r):
        self.check_account(r)
        return xml('user_auth', fields(('status', 'success')))


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    device = None
    central = False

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
            handler = getattr(dev, ('cs_' if self.central else 'ep_') + endpoint, None) if endpoint.isidentifier() else None
            if handler is None:
                raise HttpError(404, 'no such call')
            user = None
            if not self.central:
                ids = [v for k, v in pairs if k == 'device_user_id']
                if 'device_user_auth_code' in q:
                    code = q.get('device_user_auth_code')
                    user = next((dev.device_users[i] for i in ids if i in dev.device_users
                                 and dev.device_users[i]['device_user_auth_code'] == code), None)
                    if user is None:
                        raise HttpError(401, 'wrong device user or auth code')
                elif endpoint in NEEDS_USER:
                    raise HttpError(401, 'device user expected')
            r = Request(q.get('rest_method', self.command).upper(), unquote(path).strip('/'), q, body, user)
            with dev.lock:
                result = handler(r)
        except HttpError as e:
            result = xml('error', fields(('http_status_code', e.status), ('error_message', e.message)), e.status)
        except (OSError, ValueError, KeyError) as e:
            result = xml('error', fields(('http_status_code', 500), ('error_message', repr(e))), 500)
        self.reply(*result)

    do_GET = do_POST = do_PUT = do_DELETE = handle_any


def self_signed_context():
    folder = tempfile.mkdtemp()
    try:
        cert, key = os.path.join(folder, 'cert.pem'), os.path.join(folder, 'key.pem')
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-keyout', key, '-out', cert,
                        '-days', '2', '-subj', '/CN=127.0.0.1'], check=True, capture_output=True)
        context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        context.load_cert_chain(cert, key)
        return context
    finally:
        shutil.rmtree(folder)


def serve(device, port, central):
    handler = type('CentralHandler' if central else 'DeviceHandler', (Handler,), {'device': device, 'central': central})
    server = ThreadingHTTPServer(('127.0.0.1', port), handler)
    server.daemon_threads = True
    if central:
        server.socket = self_signed_context().wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()


def main(argv):
    options = {'--central': None, '--model': 'OrionDevice', '--account': None, '--relay': None}
    args = []
    while argv:
        a = argv.pop(0)
        if a in options:
            options[a] = argv.pop(0)
        else:
            args.append(a)
    if len(args) != 4:
        sys.exit(__doc__)
    port, folder, user, auth = int(args[0]), args[1], args[2], args[3]
    account = tuple(options['--account'].split(':', 1)) if options['--account'] else None
    relay = tuple(int(n) for n in options['--relay'].split(':', 1)) if options['--relay'] else None
    device = Device(folder, user, auth, options['--model'], port, account, relay)
    serve(device, port, False)
    if options['--central']:
        serve(device, int(options['--central']), True)
    print('ready', flush=True)
    threading.Event().wait()


if __name__ == '__main__':
    main(sys.argv[1:])
