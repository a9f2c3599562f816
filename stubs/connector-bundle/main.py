#!/usr/bin/env python3
"""Stand-in for the bundled local connector service, which drives a browser and the B2B portal for
the user and can't be had here. It answers the connector API that TelnevexConnectorClient calls,
keeping each tenant's session and filled loads in memory; it opens no browser and reaches no portal.
Settings come from CONNECTOR_API_HOST, CONNECTOR_API_PORT, CONNECTOR_API_KEY and CONNECTOR_LOG_LEVEL."""
import json
import os
import re
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

API_KEY = os.environ.get("CONNECTOR_API_KEY", "")
LOG_LEVEL = os.environ.get("CONNECTOR_LOG_LEVEL", "INFO").upper()
ROUTE = re.compile(r"^/tenants/([^/]+)/accounts/default/(auth/start-interactive|session/validate|session/browser-state|entregas/preencher-todas-linhas)$")
SESSIONS = set()  # tenants with an interactive session
FILLED = set()  # (tenant, id_carga_b2b)


class Connector(BaseHTTPRequestHandler):
    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def route(self):
        if self.headers.get("x-api-key") != API_KEY:
            return self.reply(401, {"mensagem": "x-api-key inválida para o conector local."})
        match = ROUTE.match(self.path)
        if not match:
            return self.reply(404, {"mensagem": f"Rota desconhecida: {self.path}"})
        tenant, action = match.groups()
        logged = tenant in SESSIONS
        if action == "auth/start-interactive":
            SESSIONS.add(tenant)
            return self.reply(200, {"sucesso": True, "validado": True, "cookies_count": 1,
                                    "mensagem": f"Sessão interativa iniciada para '{tenant}'."})
        if action == "session/validate":
            return self.reply(200, {"validado": logged, "mensagem": "Sessão válida." if logged else "Sem sessão ativa."})
        if action == "session/browser-state":
            return self.reply(200, {"aberto": logged, "mensagem": "Navegador aberto." if logged else "Navegador fechado."})
        length = int(self.headers.get("Content-Length") or 0)
        body = json.loads(self.rfile.read(length) or b"{}")
        if not logged:
            return self.reply(200, {"sucesso": False, "mensagem": "Sem sessão ativa; inicie a autenticação."})
        carga = body.get("id_carga_b2b")
        if not carga:
            return self.reply(422, {"mensagem": "id_carga_b2b é obrigatório."})
        if (tenant, carga) in FILLED:
            return self.reply(200, {"sucesso": True, "ja_preenchido": True, "mensagem": f"Carga '{carga}' já preenchida."})
        FILLED.add((tenant, carga))
        return self.reply(200, {"sucesso": True, "status_http": 200, "mensagem": f"Carga '{carga}' preenchida.",
                                "detalhes": {"id_carga_b2b": carga, "nfs_devolucao": body.get("nfs_devolucao", {})}})

    def reply(self, status, payload):
        data = json.dumps(payload, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        if LOG_LEVEL == "DEBUG":
            sys.stderr.write(format % args + "\n")


if __name__ == "__main__":
    host = os.environ.get("CONNECTOR_API_HOST", "127.0.0.1")
    port = int(os.environ.get("CONNECTOR_API_PORT", "18765"))
    ThreadingHTTPServer((host, port), Connector).serve_forever()
