#!/usr/bin/env python3
"""Stand-in for Hacienda's API (the tax authority's server can't be reached here): a token for the
user and password it is started with, then the status of a clave as its data file lists it.
Usage: hacienda.py PORT USER PASSWORD DATAFILE, where DATAFILE has one "clave state" per line."""
import base64, json, secrets, sys
from datetime import datetime
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs

port, user, password, datafile = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
states = dict(line.split() for line in open(datafile) if line.strip())
tokens = set()


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body=None):
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(json.dumps(body).encode() if body else b"")

    def do_POST(self):
        form = parse_qs(self.rfile.read(int(self.headers.get("Content-Length", 0))).decode())
        if form.get("grant_type") != ["password"] or form.get("username") != [user] or form.get("password") != [password]:
            return self.reply(401)
        token = secrets.token_hex(16)
        tokens.add(token)
        self.reply(200, {"access_token": token, "token_type": "bearer"})

    def do_GET(self):
        if self.headers.get("Authorization", "").removeprefix("Bearer ") not in tokens:
            return self.reply(401)
        clave = self.path.rstrip("/").rsplit("/", 1)[-1]
        if clave not in states:
            return self.reply(404)
        state = states[clave]
        xml = (f'<?xml version="1.0" encoding="utf-8"?><MensajeHacienda><Clave>{clave}</Clave>'
               f"<Mensaje>{state}</Mensaje></MensajeHacienda>")
        self.reply(200, {"clave": clave, "fecha": datetime.now().isoformat(timespec="seconds"), "ind-estado": state,
                         "respuesta-xml": base64.b64encode(xml.encode()).decode()})


HTTPServer(("127.0.0.1", port), Handler).serve_forever()
