#!/usr/bin/env python3
"""Stand-in for Microsoft SQL Server, not the real server. A TDS 7.4 listener on 127.0.0.1:1433
that speaks the part of the protocol System.Data.SqlClient sends for this project: PRELOGIN (no
encryption), LOGIN7 (any login is taken), SQL batches, RPC (sp_executesql and stored procedures)
and transaction manager requests. SQLite (Python's sqlite3) stores and queries; the T-SQL that the
project and its schema send is turned into SQLite here.
Usage: sqlserver.py DATABASE_FILE [SCRIPT.sql ...]   (scripts run first, their batches split on GO)"""
import re
import socketserver
import sqlite3
import struct
import sys

PORT = 1433
COLLATION = bytes.fromhex("0904d00034")  # Latin1_General_CI_AS

# T-SQL that SQLite reads otherwise
KOLUMNY = ("(SELECT m.name AS TABLE_NAME, p.name AS COLUMN_NAME, "
           "replace(lower(substr(p.type, 1, instr(p.type || '(', '(') - 1)), 'integer', 'int') AS DATA_TYPE, "
           "p.cid + 1 AS ORDINAL_POSITION FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table')")
ZAMIANY = [
    (r"(\[dbo\]|\bdbo)\.", ""),
    (r"\bTRUNCATE\s+TABLE\b", "DELETE FROM"),
    (r"\bint\s+(NOT\s+NULL\s+)?PRIMARY\s+KEY\s+IDENTITY(\s*\(\s*\d+\s*,\s*\d+\s*\))?", r"INTEGER \1PRIMARY KEY"),
    (r"\(\s*MAX\s*\)", ""),
    (r"\binformation_schema\.columns\b", KOLUMNY),
]


def nazwa_obiektu(nazwa):
    return re.sub(r"^(\[dbo\]|dbo)\.", "", (nazwa or "").strip(), flags=re.I).strip("[]")


def instrukcje(sql):
    for wzor, zamiana in ZAMIANY:
        sql = re.sub(wzor, zamiana, sql, flags=re.I)
    wynik, biezaca = [], ""
    for kawalek in sql.split(";"):
        biezaca += kawalek + ";"
        if sqlite3.complete_statement(biezaca):
            wynik.append(biezaca)
            biezaca = ""
    return [s for s in wynik + [biezaca] if re.sub(r"--[^\n]*", "", s).strip(" \t\r\n;")]


class Baza:
    def __init__(self, plik):
        self.c = sqlite3.connect(plik, isolation_level=None, timeout=30, check_same_thread=False)
        self.c.create_function("OBJECT_ID", 1, self.object_id)
        self.c.execute("CREATE TABLE IF NOT EXISTS _procedury (nazwa TEXT PRIMARY KEY COLLATE NOCASE, tresc TEXT)")

    def object_id(self, nazwa):
        w = self.c.execute("SELECT rowid FROM sqlite_master WHERE type IN ('table', 'view') AND name = ? COLLATE NOCASE",
                           (nazwa_obiektu(nazwa),)).fetchone()
        return w and w[0]

    def wykonaj(self, sql, parametry=None):
        """Runs one T-SQL batch; gives (column names or None, rows, row count) for each statement."""
        m = re.match(r"(\s*--[^\n]*)*\s*CREATE\s+PROC(EDURE)?\s+(\S+)\s+AS\s(.*)", sql, re.S | re.I)
        if m:
            self.c.execute("INSERT OR REPLACE INTO _procedury VALUES (?, ?)", (nazwa_obiektu(m[3]), m[4]))
            return [(None, [], -1)]
        wyniki = []
        for s in instrukcje(sql):
            k = self.c.execute(s, parametry or {})
            if k.description:
                wyniki.append(([d[0] for d in k.description], k.fetchall(), -1))
            else:
                wyniki.append((None, [], k.rowcount))
        return wyniki

    def procedura(self, nazwa, parametry):
        w = self.c.execute("SELECT tresc FROM _procedury WHERE nazwa = ?", (nazwa_obiektu(nazwa),)).fetchone()
        if not w:
            raise sqlite3.Error("Could not find stored procedure '%s'." % nazwa)
        return self.wykonaj(w[0], parametry)


# TDS tokens
def b_varchar(s):
    return bytes([len(s)]) + s.encode("utf-16-le")


def token(typ, tresc):
    return struct.pack("<BH", typ, len(tresc)) + tresc


def envchange(typ, nowa, stara):
    return token(0xE3, bytes([typ]) + nowa + stara)


def done(typ, status, licznik=0, polecenie=0):
    return struct.pack("<BHHQ", typ, status, polecenie, licznik)


def blad(tekst):
    return token(0xAA, struct.pack("<iBB", 50000, 1, 16) + struct.pack("<H", len(tekst)) + tekst.encode("utf-16-le")
                 + b_varchar("stubs") + b_varchar("") + struct.pack("<i", 1))


def zestaw_wynikow(nazwy, wiersze):
    typy = []
    for i in range(len(nazwy)):
        wartosci = [w[i] for w in wiersze if w[i] is not None]
        if wartosci and all(isinstance(v, int) for v in wartosci):
            typy.append(4 if all(-2 ** 31 <= v < 2 ** 31 for v in wartosci) else 8)
        else:
            typy.append("s")
    dane = struct.pack("<BH", 0x81, len(nazwy))
    for nazwa, t in zip(nazwy, typy):
        typ = bytes([0x26, t]) if t in (4, 8) else b"\xe7\xff\xff" + COLLATION
        dane += struct.pack("<IH", 0, 1) + typ + b_varchar(nazwa)
    for w in wiersze:
        dane += b"\xd1"
        for v, t in zip(w, typy):
            if v is None:
                dane += b"\xff" * 8 if t == "s" else b"\x00"
            elif t == "s":  # nvarchar(max) as PLP: total length, one chunk, terminator
                b = str(v).encode("utf-16-le")
                dane += struct.pack("<Q", len(b)) + (struct.pack("<I", len(b)) + b if b else b"") + b"\0\0\0\0"
            else:
                dane += bytes([t]) + v.to_bytes(t, "little", signed=True)
    return dane


def odpowiedz(wyniki, typ_done, koniec=b""):
    dane = b""
    for i, (nazwy, wiersze, licznik) in enumerate(wyniki):
        wiecej = 1 if i < len(wyniki) - 1 or koniec else 0
        if nazwy is not None:
            dane += zestaw_wynikow(nazwy, wiersze) + done(typ_done, wiecej | 0x10, len(wiersze), 0xC1)
        else:
            dane += done(typ_done, wiecej | (0x10 if licznik >= 0 else 0), max(licznik, 0))
    return dane + koniec


def po_naglowkach(dane):
    return dane[struct.unpack_from("<I", dane)[0]:]


def parametry_rpc(p, i):
    wynik = []
    while i < len(p):
        nazwa = p[i + 1:i + 1 + 2 * p[i]].decode("utf-16-le")
        i += 2 + 2 * p[i]  # name and status flags
        typ = p[i]
        if typ == 0x26:  # INTN
            n = p[i + 2]
            v = int.from_bytes(p[i + 3:i + 3 + n], "little", signed=True) if n else None
            i += 3 + n
        elif typ in (0xE7, 0xEF):  # NVARCHAR, NCHAR
            maks = struct.unpack_from("<H", p, i + 1)[0]
            i += 8
            if maks == 0xFFFF:  # PLP
                calosc = struct.unpack_from("<Q", p, i)[0]
                i += 8
                b = b""
                while calosc != 0xFFFFFFFFFFFFFFFF:
                    n = struct.unpack_from("<I", p, i)[0]
                    b += p[i + 4:i + 4 + n]
                    i += 4 + n
                    if n == 0:
                        break
                v = None if calosc == 0xFFFFFFFFFFFFFFFF else b.decode("utf-16-le")
            else:
                n = struct.unpack_from("<H", p, i)[0]
                v = None if n == 0xFFFF else p[i + 2:i + 2 + n].decode("utf-16-le")
                i += 2 + (0 if n == 0xFFFF else n)
        else:
            raise sqlite3.Error("Typ parametru 0x%02x nie jest obsługiwany" % typ)
        wynik.append((nazwa, v))
    return wynik


class Polaczenie(socketserver.StreamRequestHandler):
    def wyslij(self, dane):
        kawalki = [dane[i:i + 4088] for i in range(0, len(dane), 4088)] or [b""]
        for n, k in enumerate(kawalki):
            status = 1 if n == len(kawalki) - 1 else 0
            self.wfile.write(struct.pack(">BBHHBB", 4, status, len(k) + 8, 0, (n + 1) % 256, 0) + k)

    def odbierz(self):
        dane = b""
        while True:
            naglowek = self.rfile.read(8)
            if len(naglowek) < 8:
                return None, None
            typ, status, dlugosc = struct.unpack(">BBH", naglowek[:4])
            dane += self.rfile.read(dlugosc - 8)
            if status & 1:
                return typ, dane

    def handle(self):
        baza = Baza(PLIK)
        transakcja = 0
        while True:
            typ, dane = self.odbierz()
            if typ is None:
                break
            try:
                if typ == 0x12:  # PRELOGIN: version, encryption not supported, instance, MARS off
                    opcje = [(0, bytes([16, 0, 0, 0, 0, 0])), (1, b"\x02"), (2, b"\x00"), (4, b"\x00")]
                    tabela, wartosci, przesuniecie = b"", b"", 5 * len(opcje) + 1
                    for nr, v in opcje:
                        tabela += struct.pack(">BHH", nr, przesuniecie + len(wartosci), len(v))
                        wartosci += v
                    self.wyslij(tabela + b"\xff" + wartosci)
                elif typ == 0x10:  # LOGIN7
                    poz, dl = struct.unpack_from("<HH", dane, 68)
                    baza_danych = dane[poz:poz + 2 * dl].decode("utf-16-le") or "master"
                    potwierdzenie = b"\x01\x74\x00\x00\x04" + b_varchar("Microsoft SQL Server") + bytes([16, 0, 0, 0])
                    self.wyslij(envchange(1, b_varchar(baza_danych), b_varchar("master"))
                                + envchange(7, b"\x05" + COLLATION, b"\x00")
                                + envchange(4, b_varchar("4096"), b_varchar("4096"))
                                + token(0xAD, potwierdzenie) + done(0xFD, 0))
                elif typ == 0x01:  # SQL batch
                    self.wyslij(odpowiedz(baza.wykonaj(po_naglowkach(dane).decode("utf-16-le")) or [(None, [], -1)], 0xFD))
                elif typ == 0x03:  # RPC
                    p = po_naglowkach(dane)
                    dl = struct.unpack_from("<H", p)[0]
                    nazwa = "sp_executesql" if dl == 0xFFFF else p[2:2 + 2 * dl].decode("utf-16-le")
                    i = (4 if dl == 0xFFFF else 2 + 2 * dl) + 2
                    parametry = parametry_rpc(p, i)
                    if dl == 0xFFFF and struct.unpack_from("<H", p, 2)[0] != 10:
                        raise sqlite3.Error("Procedura systemowa nie jest obsługiwana")
                    if nazwa.lower().endswith("sp_executesql"):
                        wyniki = baza.wykonaj(parametry[0][1], {n.lstrip("@"): v for n, v in parametry[2:]})
                    else:
                        wyniki = baza.procedura(nazwa, {n.lstrip("@"): v for n, v in parametry})
                    self.wyslij(odpowiedz(wyniki, 0xFF, b"\x79\0\0\0\0" + done(0xFE, 0)))
                elif typ == 0x0E:  # transaction manager: begin 5, commit 7, rollback 8
                    rodzaj = struct.unpack_from("<H", po_naglowkach(dane))[0]
                    if rodzaj == 5:
                        baza.c.execute("BEGIN")
                        transakcja += 1
                        zmiana = envchange(8, b"\x08" + struct.pack("<Q", transakcja), b"\x00")
                    else:
                        baza.c.execute("COMMIT" if rodzaj == 7 else "ROLLBACK")
                        zmiana = envchange(9 if rodzaj == 7 else 10, b"\x00", b"\x08" + struct.pack("<Q", transakcja))
                    self.wyslij(zmiana + done(0xFD, 0))
                elif typ == 0x06:  # attention
                    self.wyslij(done(0xFD, 0x20))
            except (sqlite3.Error, ValueError, IndexError) as e:
                self.wyslij(blad(str(e)) + done(0xFE if typ == 0x03 else 0xFD, 0x02))


if __name__ == "__main__":
    PLIK = sys.argv[1]
    poczatek = Baza(PLIK)
    for skrypt in sys.argv[2:]:
        with open(skrypt, encoding="utf-8-sig") as f:
            for partia in re.split(r"^\s*GO\s*$", f.read(), flags=re.M | re.I):
                if partia.strip():
                    poczatek.wykonaj(partia)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    serwer = socketserver.ThreadingTCPServer(("127.0.0.1", PORT), Polaczenie)
    serwer.daemon_threads = True
    serwer.serve_forever()
