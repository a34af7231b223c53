#!/usr/bin/env python3
"""Stand-in for the trading back-end that holds the login sessions, which can't be had here.

Listens on 127.0.0.1:8091 and answers in plain text from its data file (argument 1, default
stubs/sessions.txt), one logged-in session a line: UserId GroupId TemplateId ProductId SessionId.
  GetSessionId?UserId=&GroupId=&ProductId=  the session id, empty if none
  GetUserInfo?UserId=&GroupId=              the user's TemplateId, empty if none
  CheckSession?SessionId=&TemplateId=       "true" if that session is live for that template, else "false"
"""
import http.server
import sys
import urllib.parse

FIELDS = ('UserId', 'GroupId', 'TemplateId', 'ProductId', 'SessionId')
ANSWERS = {'/GetSessionId': 'SessionId', '/GetUserInfo': 'TemplateId', '/CheckSession': None}
SESSIONS = sys.argv[1] if len(sys.argv) > 1 else 'stubs/sessions.txt'


class BackEnd(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path not in ANSWERS:
            return self.send_error(404)
        query = dict(urllib.parse.parse_qsl(url.query, keep_blank_values=True))
        with open(SESSIONS) as sessions:
            rows = [dict(zip(FIELDS, line.split())) for line in sessions if line.strip()]
        found = [row for row in rows if all(row.get(key) == value for key, value in query.items())]
        field = ANSWERS[url.path]
        answer = (found[0][field] if found else '') if field else str(bool(found)).lower()
        self.send_response(200)
        self.send_header('Content-Type', 'text/plain')
        self.end_headers()
        self.wfile.write(answer.encode())


http.server.ThreadingHTTPServer(('127.0.0.1', 8091), BackEnd).serve_forever()
