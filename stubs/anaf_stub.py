#!/usr/bin/env python3
"""Stand-in for ANAF's e-Factura REST API (listaMesajePaginatieFactura and descarcare), which cannot be
reached from here. It answers from a folder of UBL invoices, each file <id>_<id_solicitare>.xml one message.
Usage: anaf_stub.py PORT FOLDER TOKEN [PAGE_SIZE]"""
import io, json, math, os, re, sys, time, zipfile
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

CAC = "{urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2}"
CBC = "{urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2}"
PORT, FOLDER, TOKEN = int(sys.argv[1]), sys.argv[2], sys.argv[3]
PAGE_SIZE = int(sys.argv[4]) if len(sys.argv) > 4 else 500


def company_id(root, party):
    for node in root.iter(CAC + party):
        for cid in node.iter(CBC + "CompanyID"):
            digits = re.sub(r"\D", "", re.sub(r"^RO", "", cid.text.strip(), flags=re.I))
            if digits:
                return digits
    return ""


def messages():
    for name in sorted(os.listdir(FOLDER)):
        m = re.fullmatch(r"(\d+)_(\d+)\.xml", name)
        if m:
            path = os.path.join(FOLDER, name)
            root = ET.parse(path).getroot()
            yield {"id": m.group(1), "id_solicitare": m.group(2), "path": path, "mtime": os.path.getmtime(path),
                   "furnizor": company_id(root, "AccountingSupplierParty"),
                   "client": company_id(root, "AccountingCustomerParty")}


class Handler(BaseHTTPRequestHandler):
    def send(self, status, body, content_type="application/json"):
        if isinstance(body, dict):
            body = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if self.headers.get("Authorization") != "Bearer " + TOKEN:
            return self.send(401, {"status": 401, "error": "Unauthorized", "message": "Token invalid"})
        m = re.fullmatch(r"/(test|prod)/FCTEL/rest/(listaMesajePaginatieFactura|descarcare)", url.path)
        if not m:
            return self.send(404, {"eroare": "Resursa inexistenta"})
        if m.group(2) == "descarcare":
            return self.descarcare(q.get("id", ""))
        self.lista(q.get("cif", ""), int(q.get("pagina", "1")), int(q.get("startTime", "0")), int(q.get("endTime", "0")))

    def lista(self, cif, pagina, start, end):
        mesaje = []
        for msg in messages():
            if not start <= msg["mtime"] * 1000 <= end or cif not in (msg["client"], msg["furnizor"]):
                continue
            mesaje.append({
                "data_creare": time.strftime("%Y%m%d%H%M", time.localtime(msg["mtime"])),
                "cif": cif, "id_solicitare": msg["id_solicitare"], "id": msg["id"],
                "tip": "FACTURA PRIMITA" if msg["client"] == cif else "FACTURA TRIMISA",
                "detalii": f"Factura cu id_incarcare={msg['id_solicitare']} emisa de cif_emitent={msg['furnizor']} "
                           f"pentru cif_beneficiar={msg['client']}"})
        pagini = math.ceil(len(mesaje) / PAGE_SIZE)
        if not mesaje:
            return self.send(200, {"eroare": f"Nu exista mesaje in intervalul selectat pentru cif={cif}", "titlu": "Lista Mesaje"})
        if not 1 <= pagina <= pagini:
            return self.send(200, {"eroare": f"Pagina solicitata {pagina} este mai mare decat numarul total de pagini {pagini}",
                                   "titlu": "Lista Mesaje"})
        pagina_mesaje = mesaje[(pagina - 1) * PAGE_SIZE:pagina * PAGE_SIZE]
        self.send(200, {"mesaje": pagina_mesaje, "numar_inregistrari_in_pagina": len(pagina_mesaje),
                        "numar_total_inregistrari_per_pagina": PAGE_SIZE, "numar_total_inregistrari": len(mesaje),
                        "numar_total_pagini": pagini, "index_pagina_curenta": pagina,
                        "serial": "stub", "cui": cif, "titlu": "Lista Mesaje disponibile"})

    def descarcare(self, id):
        msg = next((m for m in messages() if m["id"] == id), None)
        if msg is None:
            return self.send(200, {"eroare": f"Pentru id={id} nu exista inregistrata nici o factura", "titlu": "Descarcare"})
        buf = io.BytesIO()
        with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
            z.write(msg["path"], msg["id_solicitare"] + ".xml")
        self.send(200, buf.getvalue(), "application/zip")


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
