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
import os
import sys

sys.path.insert(0, os.path.dirname(os.path.dirname(os.path.realpath(__file__))))
from http_stand_in import StandInHandler, serve  # noqa: E402

REFUSAL = json.dumps({"detail": "Trial or subscription check refused."}).encode("utf-8")


class Handler(StandInHandler):
    server_version = "ElnerioProxyStandIn/1.0"

    def refuse(self):
        self.read_body()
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
    serve(Handler, args.port)


if __name__ == "__main__":
    main()
