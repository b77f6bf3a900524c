#!/usr/bin/env python3
"""Stand-in for the two public exchange-rate feeds that POST api/Currencies/sync-live calls
(open.er-api.com and api.frankfurter.dev). It exists so the live sync can run and be tested on a
machine without internet access, with known figures. Not the real services: it holds one table of
rates against EUR and computes the rates for whichever base currency is asked.

  GET /v6/latest/{BASE}        -> {"result": "success", "base_code": BASE, "rates": {...}}  (ER-API shape)
  GET /v1/latest?base={BASE}   -> {"amount": 1.0, "base": BASE, "date": ..., "rates": {...}} (Frankfurter shape)

Usage: python3 server.py [port]   (default 5081, listens on 127.0.0.1; standard library only)
"""
import json
import sys
from datetime import date
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

# Units of each currency per 1 EUR.
PER_EUR = {"EUR": 1.0, "USD": 1.08, "GBP": 0.85, "ZAR": 20.0, "JPY": 160.0, "CHF": 0.96, "BWP": 14.6}


def rates_for(base):
    base_per_eur = PER_EUR[base]
    return {code: round(value / base_per_eur, 6) for code, value in PER_EUR.items()}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        parts = url.path.strip("/").split("/")
        if url.path.startswith("/v6/latest/") and len(parts) == 3:
            base = parts[2].upper()
            if base not in PER_EUR:
                return self.send(404, {"result": "error", "error-type": "unsupported-code"})
            return self.send(200, {"result": "success", "base_code": base, "rates": rates_for(base)})
        if url.path.rstrip("/") == "/v1/latest":
            base = parse_qs(url.query).get("base", ["EUR"])[0].upper()
            if base not in PER_EUR:
                return self.send(404, {"message": "not found"})
            rates = rates_for(base)
            del rates[base]
            return self.send(200, {"amount": 1.0, "base": base, "date": date.today().isoformat(), "rates": rates})
        self.send(404, {"message": "not found"})

    def send(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5081
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
