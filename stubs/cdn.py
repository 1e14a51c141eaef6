# Stands in for the update CDN, https://cdn.launcher.example (hosts.md §2).
"""Publishes the client found in ROOT/client as one release, plus the changelog and the launcher.

Layout under ROOT: channels/stable.json, channels/changelog.json, channels/launcher.json,
releases/<release_id>/<path> and releases/<release_id>/client-<sha256>.zip, and
launcher/releases/<sha256>/DaldaRia.exe. The release id follows the content, so a changed
client is a new release."""
import hashlib
import io
import json
import os
import shutil
import zipfile

REQUIRED = ['otclient.exe', 'init.lua', 'data/things/860/Tibia.dat', 'data/things/860/Tibia.spr',
            'data/things/860/Tibia.otfi']

# Portuguese notes for the news screen, newest first once sorted; one entry has no tag (shown as UPDATE).
CHANGELOG = [
    {'date': '2025-03-14', 'tag': 'NOVO', 'title': 'Temporada de outono em LanveBex',
     'items': ['Novas rotas entre as cidades do sul.', 'Três espécies aparecem só à noite.',
               'Medalhas novas na trilha de capítulos.']},
    {'date': '2025-02-27', 'tag': 'CORREÇÃO', 'title': 'Ajustes no launcher',
     'items': ['A barra de progresso não volta mais para zero no fim da atualização.',
               'O código de verificação aceita colar com espaços.']},
    {'date': '2025-02-27', 'tag': 'EVENTO', 'title': 'Fim de semana de captura em dobro',
     'items': ['De sexta a domingo, as chances de captura dobram em todas as rotas.']},
    {'date': '2025-01-10', 'tag': None, 'title': 'Melhorias de desempenho',
     'items': ['Carregamento mais rápido dos mapas grandes.']},
]


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def tag(data):
    return '"' + sha256(data)[:32] + '"'


class Cdn:
    def __init__(self, root_dir, launcher_exe_path):
        self.root = os.path.abspath(root_dir)
        # Everything published is rebuilt from the client folder and the launcher at each start.
        for name in ('channels', 'releases', 'launcher'):
            shutil.rmtree(os.path.join(self.root, name), ignore_errors=True)
        files = self.client_files()
        digest = sha256(''.join(path + ':' + sha256(data) + '\n' for path, data in files).encode())
        release_id = 'r-' + digest[:16]
        release_dir = os.path.join(self.root, 'releases', release_id)
        entries = []
        for path, data in files:
            self.write(os.path.join(release_dir, path), data)
            entries.append({'path': path, 'sha256': sha256(data), 'size': len(data),
                            'url': 'releases/%s/%s' % (release_id, path)})
        pack = self.pack(files)
        pack_sha = sha256(pack)
        self.write(os.path.join(release_dir, 'client-%s.zip' % pack_sha), pack)
        self.write_json('channels/stable.json', {
            'schema': 1, 'minimum_launcher': 1, 'release_id': release_id, 'asset_id': digest[:12],
            'executable': 'otclient.exe', 'files': entries,
            'pack': {'url': 'releases/%s/client-%s.zip' % (release_id, pack_sha), 'sha256': pack_sha,
                     'size': len(pack)}})
        self.write_json('channels/changelog.json', {'schema': 1, 'entries': CHANGELOG})
        with open(launcher_exe_path, 'rb') as f:
            launcher = f.read()
        launcher_sha = sha256(launcher)
        url = 'launcher/releases/%s/DaldaRia.exe' % launcher_sha
        self.write(os.path.join(self.root, url), launcher)
        self.write_json('channels/launcher.json', {'schema': 1, 'sha256': launcher_sha, 'size': len(launcher),
                                                   'url': url})

    def client_files(self):
        source = os.path.join(self.root, 'client')
        files = []
        for folder, _, names in os.walk(source):
            for name in names:
                full = os.path.join(folder, name)
                with open(full, 'rb') as f:
                    files.append((os.path.relpath(full, source).replace(os.sep, '/'), f.read()))
        files.sort()
        missing = [path for path in REQUIRED if path not in dict(files)]
        if missing:
            raise SystemExit('cdn: faltam no cliente: ' + ', '.join(missing))
        return files

    @staticmethod
    def pack(files):
        """The whole client as one zip whose entry names are the manifest paths; fixed dates keep it stable."""
        buffer = io.BytesIO()
        with zipfile.ZipFile(buffer, 'w', zipfile.ZIP_DEFLATED) as archive:
            for path, data in files:
                archive.writestr(zipfile.ZipInfo(path, (2025, 1, 1, 0, 0, 0)), data, zipfile.ZIP_DEFLATED)
        return buffer.getvalue()

    @staticmethod
    def write(path, data):
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, 'wb') as f:
            f.write(data)

    def write_json(self, name, value):
        self.write(os.path.join(self.root, name), json.dumps(value, ensure_ascii=False, indent=1).encode('utf-8'))

    def handle(self, method, path, headers):
        """Serves the published files; headers are lower-case names."""
        if method != 'GET':
            return 405, {'Allow': 'GET'}, b''
        relative = path.split('?', 1)[0].lstrip('/')
        parts = relative.split('/')
        if parts[0] not in ('channels', 'releases', 'launcher') or any(p in ('', '.', '..') for p in parts):
            return 404, {}, b''
        full = os.path.join(self.root, *parts)
        if not os.path.isfile(full):
            return 404, {}, b''
        with open(full, 'rb') as f:
            data = f.read()
        etag = tag(data)
        kind = 'application/json; charset=utf-8' if full.endswith('.json') else 'application/octet-stream'
        wanted = [t.strip() for t in headers.get('if-none-match', '').split(',')]
        if etag in wanted or '*' in wanted:
            return 304, {'ETag': etag}, b''
        return 200, {'ETag': etag, 'Content-Type': kind}, data
