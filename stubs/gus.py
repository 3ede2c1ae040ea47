#!/usr/bin/env python3
"""Stand-in for the GUS BIR1 (REGON) SOAP 1.2 service, not the real service. Answers Zaloguj (a new
session id for any non-empty key, an empty one refused), DaneSzukajPodmioty (only for a session id
it gave; looks the NIP up in gus.json beside it, ErrorCode 4 for an unknown NIP) and Wyloguj.
Usage: gus.py [PORT]   (listens on 127.0.0.1, port 8091 by default)"""
import json
import os
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.etree import ElementTree
from xml.sax.saxutils import escape

NS = "http://CIS/BIR/PUBL/2014/07"
SOAP = "http://www.w3.org/2003/05/soap-envelope"
POLA = ["Regon", "Nip", "StatusNip", "Nazwa", "Wojewodztwo", "Powiat", "Gmina", "Miejscowosc", "KodPocztowy",
        "Ulica", "NrNieruchomosci", "NrLokalu", "Typ", "SilosID", "DataZakonczeniaDzialalnosci", "MiejscowoscPoczty"]
with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "gus.json"), encoding="utf-8") as f:
    FIRMY = json.load(f)
SESJE = set()


class Usluga(BaseHTTPRequestHandler):
    def do_POST(self):
        koperta = ElementTree.fromstring(self.rfile.read(int(self.headers["Content-Length"])))
        operacja = list(koperta.find("{%s}Body" % SOAP))[0]
        nazwa = operacja.tag.split("}")[-1]
        wartosc = "".join(operacja.itertext()).strip()
        sesja = self.headers.get("sid")
        if nazwa == "Zaloguj":
            wynik = uuid.uuid4().hex[:20] if wartosc else ""
            if wynik:
                SESJE.add(wynik)
        elif nazwa == "DaneSzukajPodmioty":
            firma = FIRMY.get(wartosc)
            if not wartosc or sesja not in SESJE:
                wynik = ""
            elif firma:
                wynik = "<root><dane>%s</dane></root>" % "".join(
                    "<%s>%s</%s>" % (p, escape(firma.get(p, "")), p) for p in POLA)
            else:
                wynik = ("<root><dane><ErrorCode>4</ErrorCode><ErrorMessagePl>Nie znaleziono podmiotu dla podanych "
                         "kryteriów wyszukiwania.</ErrorMessagePl><ErrorMessageEn>No data found for the specified "
                         "search criteria.</ErrorMessageEn><Nip>%s</Nip></dane></root>" % escape(wartosc))
        elif nazwa == "Wyloguj":
            wynik = "true" if wartosc in SESJE else "false"
            SESJE.discard(wartosc)
        else:
            self.send_error(400)
            return
        tresc = ('<s:Envelope xmlns:s="%s" xmlns:a="http://www.w3.org/2005/08/addressing"><s:Header>'
                 '<a:Action s:mustUnderstand="1">%s/IUslugaBIRzewnPubl/%sResponse</a:Action></s:Header><s:Body>'
                 '<%sResponse xmlns="%s"><%sResult>%s</%sResult></%sResponse></s:Body></s:Envelope>'
                 % (SOAP, NS, nazwa, nazwa, NS, nazwa, escape(wynik), nazwa, nazwa)).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "application/soap+xml; charset=utf-8")
        self.send_header("Content-Length", str(len(tresc)))
        self.end_headers()
        self.wfile.write(tresc)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8091), Usluga).serve_forever()
