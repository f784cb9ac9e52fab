#!/usr/bin/env python3
"""Stand-in for the licence server, which can't be had here. It answers the three calls that
HttpsLicenseService makes (POST /activate, /validate, /deactivate, JSON {purchaseCode, machineId})
and always refuses: no key is issued, no code is valid, no machine slot is freed.
Listens on 127.0.0.1 only. Start: python3 stubs/license-server.py [port]   (default 8787)
and point the program at it: VELTERIO_LICENSE_SERVER=http://127.0.0.1:8787/"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

ANSWERS = {
    "/activate": {"success": False, "licenseKey": None,
                  "message": "The licence server refused the purchase code: it is not a valid purchase."},
    "/validate": {"status": "withdrawn"},
    "/deactivate": {"released": False},
}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            self.send_error(400, "body is not JSON")
            return
        answer = ANSWERS.get(self.path)
        if answer is None:
            self.send_error(404)
            return
        body = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"licence server stand-in on http://127.0.0.1:{server.server_port}/", flush=True)
    server.serve_forever()
