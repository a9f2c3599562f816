#!/usr/bin/env python3
"""Stand-in for the B2B carrier portal, which can't be had here: a small server with the pages that
the connector uses (login, portal home, wait page, Entregas grid). It also answers requests in proxy
form, so with http_proxy pointing at it the portal's own host name reaches it. Loads and their notes
come from portal-data.json beside it; sessions and filled values live in memory.

Usage: python3 stubs/portal.py [port]   (port 0 picks a free one; the port is printed first)"""
import datetime
import html
import json
import os
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, quote, urlsplit

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "portal-data.json"), encoding="utf-8") as f:
    LOADS = json.load(f)

SESSIONS = {}  # ASP.NET_SessionId -> (user, contextId)
STORED = {}  # (load, nota) -> {field: value}
TEXT_FIELDS = ["txtDataChegadaCliente", "txtHoraChegadaCliente", "txtDataInicioDescarregamento",
               "txtHoraInicioDescarregamento", "txtDataEntregaEfetiva", "txtHoraEntregaEfetiva"]
SELECTS = {"ddlMotivoAtraso": [" ", "10", "11", "12"], "ddlMotivoDevolucao": [" ", "01", "02", "03"]}
LOGIN = "/Portal/Login.aspx"
ENTREGA = "/Telnevex.Transportes.Web.UI/Entrega.aspx"


def page(body):
    return f"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Portal B2B</title></head><body>{body}</body></html>"


def login_form(error=""):
    return page(f"""<form method="post" action="{LOGIN}">
<p>{html.escape(error)}</p>
<input type="text" name="txtUsuario"> <input type="password" name="txtSenha">
<input type="submit" name="btnEntrar" value="Entrar"></form>""")


def parse_moment(data, hora):
    try:
        return datetime.datetime.strptime(f"{data} {hora}", "%d/%m/%Y %H:%M")
    except ValueError:
        return None


def grid(load):
    rows = ["<tr><th></th><th>Empresa</th><th>Nota Fiscal</th><th>Cliente</th><th>Previsão</th></tr>"]
    for i, note in enumerate(LOADS[load]):
        prefix = f"gvEntrega$ctl{i + 2:02d}$"
        stored = STORED.get((load, note["nota"]), {})
        cells = [f'<input type="checkbox" name="{prefix}chkEnviar">'] + [html.escape(note[k]) for k in ("empresa", "nota", "cliente", "previsao")]
        cells += [f'<input type="text" name="{prefix}{name}" value="{html.escape(stored.get(name, ""))}">' for name in TEXT_FIELDS]
        checked = " checked" if stored.get("chkCobrancaDescarga") else ""
        cells.append(f'<input type="checkbox" name="{prefix}chkCobrancaDescarga"{checked}>')
        for name, options in SELECTS.items():
            chosen = stored.get(name, " ")
            items = "".join(f'<option value="{v}"{" selected" if v == chosen else ""}>{v.strip()}</option>' for v in options)
            cells.append(f'<select name="{prefix}{name}">{items}</select>')
        rows.append("<tr>" + "".join(f"<td>{c}</td>" for c in cells) + "</tr>")
    return '<table id="gvEntrega">' + "".join(rows) + '</table><input type="image" name="btnEnviar" src="enviar.png">'


def send(load, form):
    errors, filled = [], {}
    for i, note in enumerate(LOADS[load]):
        prefix = f"gvEntrega$ctl{i + 2:02d}$"
        if not form.get(prefix + "chkEnviar"):
            continue
        values = {name: form.get(prefix + name, "") for name in TEXT_FIELDS + list(SELECTS)}
        values["chkCobrancaDescarga"] = form.get(prefix + "chkCobrancaDescarga", "")
        nf = note["nota"]
        chegada = parse_moment(values["txtDataChegadaCliente"], values["txtHoraChegadaCliente"])
        if chegada is None:
            errors.append(f"NF {nf}: informe a data e a hora de chegada.")
        if not values["ddlMotivoDevolucao"].strip():
            if parse_moment(values["txtDataEntregaEfetiva"], values["txtHoraEntregaEfetiva"]) is None:
                errors.append(f"NF {nf}: informe a data e a hora da entrega.")
            if parse_moment(values["txtDataInicioDescarregamento"], values["txtHoraInicioDescarregamento"]) is None:
                errors.append(f"NF {nf}: informe a data e a hora do descarregamento.")
            previsao = datetime.datetime.strptime(note["previsao"], "%d/%m/%Y")
            if chegada is not None and chegada.date() > previsao.date() and not values["ddlMotivoAtraso"].strip():
                errors.append(f"NF {nf}: informe o motivo do atraso.")
        filled[(load, nf)] = values
    if errors:
        return "<div>Ocorreram os seguintes erros:<ul>" + "".join(f"<li>{html.escape(e)}</li>" for e in errors) + "</ul></div>"
    STORED.update(filled)
    return "<div>As notas foram processadas com sucesso.</div>"


def entrega_page(context_id, form):
    load = form.get("txtCodigoCargaFiltro", "")
    body = ""
    if "btnProcurar.x" in form or "btnEnviar.x" in form:
        if load not in LOADS:
            body = "<p>Nenhum registro encontrado.</p>"
        elif not LOADS[load]:
            body = "<p>Não Existem notas para esta Carga a serem preenchidas.</p>"
        else:
            body = (send(load, form) if "btnEnviar.x" in form else "") + grid(load)
    hidden = "".join(f'<input type="hidden" name="{n}" value="{v}">' for n, v in (
        ("__EVENTTARGET", ""), ("__EVENTARGUMENT", ""),
        ("__VIEWSTATE", secrets.token_urlsafe(24)), ("__EVENTVALIDATION", secrets.token_urlsafe(16))))
    filters = "".join(f'<input type="text" name="{n}" value="{html.escape(load if n == "txtCodigoCargaFiltro" else "")}">'
                      for n in ("txtCodigoCargaFiltro", "txtBranchFiltro", "txtNotaFiscalFiltro", "txtSeriesFiltro"))
    return page(f'<form method="post" action="Entrega.aspx?contextId={context_id}">{hidden}{filters}'
                f'<input type="image" name="btnProcurar" src="procurar.png">{body}</form>')


class Portal(BaseHTTPRequestHandler):
    def do_GET(self):
        self.route({})

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        form = parse_qs(self.rfile.read(length).decode("utf-8"), keep_blank_values=True)
        self.route({k: v[-1] for k, v in form.items()})

    def route(self, form):
        url = urlsplit(self.path)
        query = {k: v[-1] for k, v in parse_qs(url.query).items()}
        cookies = dict(c.strip().split("=", 1) for c in self.headers.get("Cookie", "").split(";") if "=" in c)
        session = SESSIONS.get(cookies.get("ASP.NET_SessionId", ""))
        path = url.path
        if path == LOGIN:
            if self.command == "POST" and form.get("txtUsuario") and form.get("txtSenha"):
                sid, context_id = secrets.token_hex(12), secrets.token_hex(8)
                SESSIONS[sid] = (form["txtUsuario"], context_id)
                return self.redirect(f"/Portal/PortalTelnevex.aspx?contextId={context_id}&CodigoUsuarioSite={quote(form['txtUsuario'])}",
                                     f"ASP.NET_SessionId={sid}; path=/; HttpOnly")
            return self.reply(login_form("Informe usuário e senha." if self.command == "POST" else ""))
        if path == "/Portal/PortalTelnevex.aspx" and session:
            user, context_id = session
            link = f"/Portal/Wait.aspx?contextId={context_id}&CodigoSite=TRG&CodigoUsuarioSite={quote(user)}&Acao={quote(ENTREGA)}"
            return self.reply(page(f'<h1>Bem-vindo, {html.escape(user)}</h1><a href="{html.escape(link)}">Entregas</a>'))
        if path == "/Portal/Wait.aspx":
            return self.reply(page("<p>Aguarde...</p>"))
        if path == ENTREGA and session and query.get("contextId") == session[1]:
            return self.reply(entrega_page(session[1], form))
        if path in ("/Portal/PortalTelnevex.aspx", ENTREGA):
            return self.redirect(LOGIN)
        self.send_error(404)

    def redirect(self, location, cookie=None):
        self.send_response(302)
        self.send_header("Location", location)
        if cookie:
            self.send_header("Set-Cookie", cookie)
        self.send_header("Content-Length", "0")
        self.end_headers()

    def reply(self, text):
        data = text.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/html; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 18080), Portal)
    print(server.server_address[1], flush=True)
    server.serve_forever()
