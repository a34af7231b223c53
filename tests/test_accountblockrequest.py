"""End-to-end tests: the built page served by start.sh with its stand-ins, one request at a time."""
import base64
import hashlib
import html
import http.server
import os
import re
import shutil
import signal
import subprocess
import threading
import time
import urllib.parse
import urllib.request

import pytest

REPO = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
PAGE = 'http://127.0.0.1:8080/accountblockrequest.aspx'
KEY = re.search(r'key="WAVE_API_KEY" value="([^"]*)"', open(os.path.join(REPO, 'src', 'web.config')).read()).group(1)
SESSIONS = 'C9 G9 T7 23 DIET-LIVE\nC9 G9 T7 1 WAVE-LIVE\n'


class Site:
    """A copy of the built web root with some appSettings, served by start.sh; one at a time."""
    server = settings = None

    def __init__(self, folder):
        self.folder, self.out = folder, folder / 'out.txt'
        (folder / 'sessions.txt').write_text(SESSIONS)

    def __call__(self, **settings):
        """The page served with these settings (restarted when they change), as a function that requests
        it and returns its body and the calls the SQL stand-in recorded meanwhile."""
        if settings != self.settings:
            self.stop()
            root = self.folder / 'root'
            shutil.rmtree(root, ignore_errors=True)
            shutil.copytree(os.path.join(REPO, 'src'), root, ignore=shutil.ignore_patterns('App_Data'))
            config = (root / 'web.config').read_text()
            for key, value in settings.items():
                config = re.sub('(key="%s" value=")[^"]*' % key, lambda match: match.group(1) + value, config)
            (root / 'web.config').write_text(config)
            self.server = subprocess.Popen(['./start.sh', str(root), str(self.folder / 'sessions.txt')], cwd=REPO,
                                           stdout=self.out.open('w'), stderr=subprocess.STDOUT, start_new_session=True)
            self.settings = settings
            for _ in range(90):
                try:
                    urllib.request.urlopen(PAGE, timeout=90)
                    break
                except OSError:
                    time.sleep(1)
        return self.request

    def request(self, query=None, form=None):
        seen = self.out.stat().st_size
        url = PAGE + ('?' + urllib.parse.urlencode(query) if query else '')
        body = urllib.request.urlopen(url, form and urllib.parse.urlencode(form).encode(), timeout=90).read().decode()
        lines = self.out.read_bytes()[seen:].decode().splitlines()
        return body, [tuple(line.split('\t')[1:]) for line in lines if line.startswith('stp_')]

    def stop(self):
        if self.server:
            os.killpg(self.server.pid, signal.SIGTERM)
            self.server.wait()
            for _ in range(50):  # until every process of the group is gone and the ports are free
                try:
                    os.killpg(self.server.pid, 0)
                    time.sleep(0.2)
                except ProcessLookupError:
                    break


@pytest.fixture(scope='module')
def site(tmp_path_factory):
    site = Site(tmp_path_factory.mktemp('site'))
    yield site
    site.stop()


def kyc_target(body):
    url = html.unescape(re.search(r'http-equiv="refresh" content="0;url=([^"]*)"', body).group(1))
    return dict(urllib.parse.parse_qsl(urllib.parse.urlsplit(url).query))


def encrypt(plain, key):
    digest = hashlib.md5(key.encode()).hexdigest()
    return subprocess.run(['openssl', 'enc', '-des-ede', '-K', digest, '-nosalt', '-base64', '-A'],
                          input=plain.encode(), capture_output=True, check=True).stdout.decode()


def test_query_string_is_recorded_and_handed_to_kyc(site):
    page = site()
    body, calls = page({'type': 1, 'ucc': 'C1', 'GroupId': 'G1', 'Product': 'WAVE2', 'theme': 'D'})
    assert calls == [('C1', 'G1', 'WAVE')]
    target = kyc_target(body)
    assert re.fullmatch(r'\d{8}T\d{6}', target.pop('datetime'))
    assert target == {'ucc': 'C1', 'type': 'B', 'product': 'WAVE'}
    assert 'href="CSS/styles_pledge_wave_2_0.css"' in body and 'href="CSS/wave2_styles_pledge_dark.css"' in body


def test_form_post_is_recorded_and_handed_to_kyc(site):
    page = site()
    body, calls = page(form={'ucc': 'C2', 'GroupId': 'G1', 'Product': 'DIET', 'theme': 'L'})
    assert calls == [('C2', 'G1', 'DIET')] and kyc_target(body)['ucc'] == 'C2'
    assert 'href="CSS/style_light_aero_vars.css"' in body


def test_base64_enct_is_recorded(site):
    page = site()
    enct = base64.b64encode(b'ucc=C3&GroupId=G1&Product=CNT').decode()
    body, calls = page({'type': 1, 'enct': enct})
    assert calls == [('C3', 'G1', 'CNT')] and kyc_target(body)['ucc'] == 'C3'


def test_tripledes_enct_is_read_under_the_api_key_only(site):
    page = site()
    body, calls = page({'type': 2, 'enct': encrypt('ucc=C4&GroupId=G1&Product=TWS', KEY)})
    assert calls == [('C4', 'G1', 'TWS')] and kyc_target(body)['ucc'] == 'C4'
    body, calls = page({'type': 2, 'enct': encrypt('ucc=C5&GroupId=G1&Product=TWS', 'another key')})
    assert calls == [] and '</html>' in body and 'refresh' not in body


def test_session_ids_are_checked_with_the_trading_back_end(site):
    page = site()
    for product, live in (('DIET', 'DIET-LIVE'), ('WAVE', 'WAVE-LIVE')):
        body, calls = page({'type': 1, 'ucc': 'C9', 'GroupId': 'G9', 'Product': product, 'Id': live})
        assert calls == [('C9', 'G9', product)] and kyc_target(body)['product'] == product
        body, calls = page({'type': 1, 'ucc': 'C9', 'GroupId': 'G9', 'Product': product, 'Id': 'DEAD'})
        assert calls == [] and "alert('Invalid Session')" in body


def test_errors(site):
    body, calls = site()({'type': 1, 'ucc': '', 'GroupId': 'G1', 'Product': 'WAVE'})
    assert calls == [] and 'div_VBMessage' not in body and 'div_error' not in body and 'refresh' not in body
    body, calls = site(VoluntaryBlockKycUrl='')({'type': 1, 'ucc': 'C1', 'GroupId': 'G1', 'Product': 'WAVE'})
    assert calls == [('C1', 'G1', 'WAVE')] and 'id="div_error"' in body
    page = site(WEBADMIN_CONN_STRING='Data Source=127.0.0.1,1;User ID=u;Password=p')
    body, calls = page({'type': 1, 'ucc': 'C1', 'GroupId': 'G1', 'Product': 'WAVE'})
    assert calls == [] and 'id="div_error"' in body and 'refresh' not in body


def test_webhook_is_notified_of_each_request(site):
    bodies = []

    class Listener(http.server.BaseHTTPRequestHandler):
        def do_POST(self):
            bodies.append(self.rfile.read(int(self.headers['Content-Length'])).decode())
            self.send_response(500 if len(bodies) > 3 else 200)
            self.end_headers()

    listener = http.server.ThreadingHTTPServer(('127.0.0.1', 0), Listener)
    threading.Thread(target=listener.serve_forever, daemon=True).start()
    page = site(VoluntaryBlockKycUrl='', VoluntaryBlockWebHookUrl='http://127.0.0.1:%d/' % listener.server_port)
    for ucc in ('C1', 'C2', 'C3'):
        body, calls = page({'type': 1, 'ucc': ucc, 'GroupId': 'G1', 'Product': 'WAVE'})
        assert calls == [(ucc, 'G1', 'WAVE')] and 'id="div_VBMessage"' in body
    body, calls = page({'type': 1, 'ucc': 'C4', 'GroupId': 'G1', 'Product': 'WAVE'})
    assert 'id="div_error"' in body and 'div_VBMessage' not in body
    listener.shutdown()
    assert [re.sub(r'\d{8}T\d{6}$', 'T', body) for body in bodies[:3]] == [
        'ucc=%s&type=B&app=WAVE&reqDateTime=T' % ucc for ucc in ('C1', 'C2', 'C3')]
