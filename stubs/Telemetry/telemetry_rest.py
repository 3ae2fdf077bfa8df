#!/usr/bin/env python3
"""Stand-in for the telemetry REST endpoint (a PostgREST-style `/rest/v1/<table>` API), written
from the plug-in's caller TelemetryClient, not from the service's source.

  POST   /rest/v1/<table>          keeps the JSON rows sent (a list or one object); 201
                                   (empty body; with `Prefer: return=representation`, the rows)
  GET    /rest/v1/<table>[?c=eq.v] the kept rows as a JSON array (optionally filtered)
  DELETE /rest/v1/<table>?c=eq.v   removes the matching rows (a filter is required);
                                   200 `{"records_deleted": n}`, the body the plug-in reads
  DELETE /v1/telemetry/anonymous/<hash>
                                   what TelemetryClient.DeleteMyTelemetryAsync actually sends
                                   (at the proxy_url's base, with an X-Installation-Hash header
                                   that must equal <hash>): removes that installation's rows in
                                   every table; 200 `{"records_deleted": n}`
The /rest/v1 routes require an `apikey` header (any non-empty value, or the one given by
`--apikey`); without it they answer 401.

Rows live in memory and, with `--store FILE`, in a JSON-lines file (one
`{"table": ..., "row": ...}` per line) that is read back at start and rewritten after a delete.

The plug-in sends here when started with RHINO_ELNERIO_TELEMETRY_URL=http://127.0.0.1:<port> and
RHINO_ELNERIO_TELEMETRY_KEY set (AIConfig.SupabaseUrl / SupabaseAnonKey) and the user opted in.

Run:  python3 telemetry_rest.py [--port N] [--store FILE] [--apikey K]
      (prints `listening on http://127.0.0.1:<port>`)
"""

import argparse
import json
import os
import sys
import threading
from urllib.parse import parse_qsl, unquote, urlsplit

sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.realpath(__file__))))
from http_stand_in import StandInHandler, serve  # noqa: E402


class Store:
    def __init__(self, path):
        self.path = path
        self.lock = threading.Lock()
        self.rows = []  # list of (table, row)
        if path and os.path.exists(path):
            with open(path, encoding="utf-8") as f:
                for line in f:
                    line = line.strip()
                    if line:
                        rec = json.loads(line)
                        self.rows.append((rec["table"], rec["row"]))

    def add(self, table, rows):
        with self.lock:
            self.rows.extend((table, r) for r in rows)
            if self.path:
                with open(self.path, "a", encoding="utf-8") as f:
                    for r in rows:
                        f.write(json.dumps({"table": table, "row": r}, ensure_ascii=False) + "\n")

    def select(self, table, filters):
        with self.lock:
            return [r for t, r in self.rows if t == table and matches(r, filters)]

    def delete(self, keep):
        with self.lock:
            before = len(self.rows)
            self.rows = [(t, r) for t, r in self.rows if keep(t, r)]
            removed = before - len(self.rows)
            if self.path and removed:
                tmp = self.path + ".tmp"
                with open(tmp, "w", encoding="utf-8") as f:
                    for t, r in self.rows:
                        f.write(json.dumps({"table": t, "row": r}, ensure_ascii=False) + "\n")
                os.replace(tmp, self.path)
            return removed


def parse_filters(query):
    """PostgREST `column=eq.value` filters; other query keys (select, order, ...) are ignored."""
    filters = []
    for key, value in parse_qsl(query, keep_blank_values=True):
        if key in ("select", "order", "limit", "offset", "on_conflict", "columns"):
            continue
        if not value.startswith("eq."):
            raise ValueError("only `eq.` filters are served by this stand-in (got %s=%s)" % (key, value))
        filters.append((key, value[3:]))
    return filters


def matches(row, filters):
    for key, value in filters:
        if not isinstance(row, dict) or key not in row:
            return False
        cell = row[key]
        text = cell if isinstance(cell, str) else json.dumps(cell)
        if text != value:
            return False
    return True


class Handler(StandInHandler):
    server_version = "TelemetryStandIn/1.0"
    store = None
    apikey = None

    def send_json(self, status, obj=None):
        data = b"" if obj is None else json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        if obj is not None:
            self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, status, message, code):
        self.send_json(status, {"code": code, "message": message, "details": None, "hint": None})

    def table(self):
        """The table named by /rest/v1/<table>, or None."""
        parts = urlsplit(self.path)
        segs = [unquote(s) for s in parts.path.split("/") if s]
        if len(segs) == 3 and segs[0] == "rest" and segs[1] == "v1" and segs[2]:
            return segs[2], parts.query
        return None, parts.query

    def key_ok(self):
        key = (self.headers.get("apikey") or "").strip()
        if not key:
            self.error(401, "No API key found in request", "PGRST301")
            return False
        if self.apikey is not None and key != self.apikey:
            self.error(401, "Invalid API key", "PGRST301")
            return False
        return True

    def do_POST(self):
        body = self.read_body()
        table, _ = self.table()
        if table is None:
            return self.error(404, "Unknown path %s" % self.path, "PGRST125")
        if not self.key_ok():
            return
        try:
            payload = json.loads(body.decode("utf-8"))
        except ValueError as e:
            return self.error(400, "Request body is not valid JSON: %s" % e, "PGRST102")
        rows = payload if isinstance(payload, list) else [payload]
        if not rows or not all(isinstance(r, dict) for r in rows):
            return self.error(400, "Rows must be JSON objects", "PGRST102")
        self.store.add(table, rows)
        if "return=representation" in (self.headers.get("Prefer") or ""):
            return self.send_json(201, rows)
        return self.send_json(201)

    def table_and_filters(self):
        """The table and row filters of a GET or DELETE; None once an error has been answered."""
        table, query = self.table()
        if table is None:
            self.error(404, "Unknown path %s" % self.path, "PGRST125")
            return None
        if not self.key_ok():
            return None
        try:
            return table, parse_filters(query)
        except ValueError as e:
            self.error(400, str(e), "PGRST100")
            return None

    def do_GET(self):
        found = self.table_and_filters()
        if found is None:
            return
        table, filters = found
        self.send_json(200, self.store.select(table, filters))

    def do_DELETE(self):
        self.read_body()
        parts = urlsplit(self.path)
        segs = [unquote(s) for s in parts.path.split("/") if s]
        if len(segs) >= 4 and segs[-4:-1] == ["v1", "telemetry", "anonymous"]:
            h = segs[-1]
            if (self.headers.get("X-Installation-Hash") or "").strip() != h:
                return self.send_json(401, {"detail": "X-Installation-Hash does not match the installation."})
            removed = self.store.delete(lambda t, r: not (isinstance(r, dict) and r.get("installation_hash") == h))
            return self.send_json(200, {"records_deleted": removed})
        found = self.table_and_filters()
        if found is None:
            return
        table, filters = found
        if not filters:
            return self.error(400, "DELETE requires a filter (e.g. ?installation_hash=eq.<hash>)", "21000")
        removed = self.store.delete(lambda t, r: not (t == table and matches(r, filters)))
        self.send_json(200, {"records_deleted": removed})


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the telemetry REST endpoint.")
    ap.add_argument("--port", type=int, default=0, help="port on 127.0.0.1 (0 = pick a free one)")
    ap.add_argument("--store", default=None, help="JSON-lines file that keeps the rows")
    ap.add_argument("--apikey", default=None, help="accept only this apikey (default: any non-empty one)")
    args = ap.parse_args()
    Handler.store = Store(args.store)
    Handler.apikey = args.apikey
    serve(Handler, args.port)


if __name__ == "__main__":
    main()
