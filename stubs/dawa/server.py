#!/usr/bin/env python3
"""Stand-in for the Danish address web service at http://dawa.aws.dk, for running AdrDawa here.

It answers the requests that clsDawa sends, computed from a JSON data file (default: data.json
beside this file). The library keeps its URLs: point its proxy at this server, and the requests
arrive in proxy form (GET http://dawa.aws.dk/...), of which only the path and query are read.

Usage: python3 server.py [PORT] [DATA.json]   (PORT 0 takes a free port; the port is printed)
"""
import csv
import io
import json
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

# One layout for every access-address CSV reply.
LAYOUT = ["id", "status", "kommunekode", "vejkode", "vejnavn", "husnr", "supplerendebynavn",
          "postnr", "postnrnavn", "ændret", "ejerlavkode", "matrikelnr", "esrejendomsnr",
          "etrs89koordinat_øst", "etrs89koordinat_nord", "wgs84koordinat_længde",
          "wgs84koordinat_bredde", "nøjagtighed", "kilde", "tekniskstandard", "tekstretning",
          "adressepunktændringsdato", "jordstykke_ejerlavkode", "jordstykke_matrikelnr",
          "jordstykke_esrejendomsnr"]
UNIT_LAYOUT = ["id", "adgangsadresseid", "kommunekode", "vejkode", "vejnavn", "husnr", "etage",
               "dør", "postnr", "postnrnavn", "esrejendomsnr"]


def same_code(a, b):
    """Codes compare as numbers, so 101 and 0101 are the same."""
    a, b = str(a).strip(), str(b).strip()
    return int(a) == int(b) if a.isdigit() and b.isdigit() else a == b


def to_csv(layout, rows):
    out = io.StringIO()
    w = csv.writer(out, lineterminator="\r\n")
    w.writerow(layout)
    for r in rows:
        w.writerow(["" if r.get(k) is None else r.get(k) for k in layout])
    return "text/csv", out.getvalue()


def to_json(value):
    return "application/json", json.dumps(value, ensure_ascii=False, indent=1)


class Dawa:
    def __init__(self, data):
        self.data = data
        self.kommuner = {k["kode"]: k["navn"] for k in data["kommuner"]}
        self.aad = {a["id"]: dict(a, jordstykke_ejerlavkode=a["ejerlavkode"],
                                  jordstykke_matrikelnr=a["matrikelnr"],
                                  jordstykke_esrejendomsnr=a["esrejendomsnr"])
                    for a in data["adgangsadresser"]}

    def access_json(self, a):
        punkt = [float(a["wgs84koordinat_længde"]), float(a["wgs84koordinat_bredde"])]
        return {"id": a["id"], "status": a["status"],
                "vejstykke": {"kode": str(a["vejkode"]), "navn": a["vejnavn"]},
                "husnr": a["husnr"], "supplerendebynavn": a["supplerendebynavn"] or None,
                "postnummer": {"nr": a["postnr"], "navn": a["postnrnavn"]} if a["postnr"] else None,
                "kommune": {"kode": a["kommunekode"], "navn": self.kommuner.get(a["kommunekode"])},
                "ejerlav": {"kode": a["ejerlavkode"]}, "esrejendomsnr": a["esrejendomsnr"],
                "matrikelnr": a["matrikelnr"],
                "adgangspunkt": {"koordinater": punkt, "nøjagtighed": a["nøjagtighed"],
                                 "kilde": a["kilde"], "tekniskstandard": a["tekniskstandard"],
                                 "tekstretning": a["tekstretning"],
                                 "ændret": a["adressepunktændringsdato"]},
                "vejpunkt": {"koordinater": punkt}}

    def unit_flat(self, u):
        return dict(self.aad[u["adgangsadresseid"]], **u)

    def unit_text(self, u):
        a = self.aad[u["adgangsadresseid"]]
        parts = [a["vejnavn"] + " " + a["husnr"]]
        parts.append(" ".join(p for p in (u["etage"] and u["etage"] + ".", u["dør"]) if p))
        parts.append((a["postnr"] + " " + a["postnrnavn"]).strip())
        return ", ".join(p for p in parts if p)

    def unit_json(self, u):
        a = self.aad[u["adgangsadresseid"]]
        kvhx = "%s%04d%4s%3s%4s" % (a["kommunekode"], a["vejkode"], a["husnr"], u["etage"] or "",
                                     u["dør"] or "")
        return {"id": u["id"], "kvhx": kvhx.replace(" ", "_"), "status": u["status"],
                "etage": u["etage"], "dør": u["dør"], "adressebetegnelse": self.unit_text(u),
                "adgangsadresse": self.access_json(a)}

    def nearest(self, x, y, srid):
        keys = ("wgs84koordinat_længde", "wgs84koordinat_bredde") if srid == "4326" \
            else ("etrs89koordinat_øst", "etrs89koordinat_nord")
        placed = [a for a in self.aad.values() if a[keys[0]] and a[keys[1]]]
        return min(placed, key=lambda a: (float(a[keys[0]]) - x) ** 2 + (float(a[keys[1]]) - y) ** 2)

    def autocomplete(self, q):
        street_nr, _, postnr = q.rpartition(",")
        street, _, husnr = street_nr.strip().rpartition(" ")
        found = []
        for u in self.data["adresser"]:
            a = self.aad[u["adgangsadresseid"]]
            if (a["vejnavn"].lower() == street.strip().lower() and a["husnr"].lower() == husnr.lower()
                    and (not postnr.strip() or a["postnr"] == postnr.strip())):
                found.append({"tekst": self.unit_text(u),
                              "adresse": {"id": u["id"], "vejnavn": a["vejnavn"],
                                          "husnr": a["husnr"], "postnr": a["postnr"]}})
        return found

    def events(self, q):
        evs = self.data["haendelser"]
        if "sekvensnummerfra" in q or "sekvensnummertil" in q:
            lo, hi = int(q.get("sekvensnummerfra", 0)), int(q.get("sekvensnummertil", sys.maxsize))
            return [e for e in evs if lo <= e["sekvensnummer"] <= hi]
        lo, hi = q.get("tidspunktfra", ""), q.get("tidspunkttil", "9999")
        return [e for e in evs if lo <= e["tidspunkt"] <= hi]

    def snapshot(self, upto):
        newest = {}
        for e in sorted(self.data["haendelser"], key=lambda e: e["sekvensnummer"]):
            if e["sekvensnummer"] <= upto:
                newest[e["data"]["id"]] = e
        return list(newest.values())

    def answer(self, path, q):
        """Returns (content type, body) for a request, or raises LookupError for a 404."""
        parts = [p for p in path.split("/") if p]
        if parts == ["adgangsadresser", "reverse"]:
            return to_csv(LAYOUT, [self.nearest(float(q["x"]), float(q["y"]), q.get("srid", "4326"))])
        if parts == ["adgangsadresser"]:
            rows = [a for a in self.aad.values()
                    if all(same_code(a[k], q[k]) for k in ("kommunekode", "vejkode") if k in q)
                    and ("husnr" not in q or a["husnr"].lower() == q["husnr"].lower())
                    and ("id" not in q or a["id"] == q["id"])]
            return to_csv(LAYOUT, rows)
        if parts[:1] == ["adgangsadresser"] and len(parts) == 2:
            return to_json(self.access_json(self.aad[parts[1]]))
        if parts == ["adresser", "autocomplete"]:
            return to_json(self.autocomplete(q.get("q", "")))
        if parts == ["adresser"]:
            units = [u for u in self.data["adresser"]
                     if ("id" not in q or u["id"] == q["id"])
                     and ("adgangsadresseid" not in q or u["adgangsadresseid"] == q["adgangsadresseid"])]
            if q.get("format") == "csv":
                return to_csv(UNIT_LAYOUT, [self.unit_flat(u) for u in units])
            return to_json([self.unit_json(u) for u in units])
        if parts[:1] == ["adresser"] and len(parts) == 2:
            return to_json(self.unit_json(next(u for u in self.data["adresser"] if u["id"] == parts[1])))
        if parts == ["vejstykker"]:
            return to_json([{"kode": str(v["kode"]), "navn": v["navn"], "postnumre": v["postnumre"]}
                            for v in self.data["vejstykker"]
                            if "kommunekode" not in q or same_code(v["kommunekode"], q["kommunekode"])])
        if parts == ["replikering", "senestesekvensnummer"]:
            last = max(self.data["haendelser"], key=lambda e: e["sekvensnummer"])
            return to_csv(["sekvensnummer", "tidspunkt"], [last])
        if parts == ["replikering", "adgangsadresser", "haendelser"]:
            return to_json(self.events(q))
        if parts == ["replikering", "adgangsadresser"]:
            return to_json(self.snapshot(int(q["sekvensnummer"])))
        raise LookupError(path)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        try:
            ctype, body = self.server.dawa.answer(url.path, q)
        except (LookupError, StopIteration):
            self.send_error(404)
            return
        data = body.encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", ctype + "; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        pass


def main():
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
    path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(__file__), "data.json")
    with open(path, encoding="utf-8") as f:
        dawa = Dawa(json.load(f))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.dawa = dawa
    print("listening on 127.0.0.1 port %d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
