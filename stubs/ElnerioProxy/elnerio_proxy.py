#!/usr/bin/env python3
"""Stand-in for the hosted Elnerio proxy, written from the plug-in's callers (AIProxyClient's
hosted path, AIGrasshopperClient, TelemetryClient's deletion request), not from the service's
source.

The hosted proxy is where the trial and subscription check happens. This stand-in ALWAYS
refuses it: every request, whatever its method or path (`/v1/chat`, `/v1/script`,
`/v1/gh-definition`, `/v1/telemetry/anonymous/<hash>`, ...), gets HTTP 401 with
`{"detail": "Trial or subscription check refused."}`.

The plug-in reaches it through its `proxy_url` setting, e.g. http://127.0.0.1:<port>/v1/chat
(the GH endpoint is derived from it by replacing /v1/chat with /v1/gh-definition).

Run:  python3 elnerio_proxy.py [--port N]   (prints `listening on http://127.0.0.1:<port>`)
"""

import argparse
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = json.dumps({"detail": "Trial or subscription check refused."}).encode("utf-8")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    server_version = "ElnerioProxyStandIn/1.0"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.log_date_time_string(), fmt % args))

    def drain_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return
                self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        if length > 0:
            self.rfile.read(length)

    def refuse(self):
        self.drain_body()
        self.send_response(401)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(REFUSAL)

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = do_HEAD = do_OPTIONS = refuse


def main():
    ap = argparse.ArgumentParser(description="Stand-in for the hosted Elnerio proxy (always refuses, 401).")
    ap.add_argument("--port", type=int, default=0, help="port on 127.0.0.1 (0 = pick a free one)")
    args = ap.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    print("listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
