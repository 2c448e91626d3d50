# Licence server stand-in: answers every request with a lasting refusal in the service's error form.
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REFUSAL = json.dumps({"code": "refused", "message": "The licence service refused this request.", "temporary": False}).encode()


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(REFUSAL)))
        self.end_headers()
        self.wfile.write(REFUSAL)

    # Any method (do_GET, do_POST, ...) gets the same refusal.
    def __getattr__(self, name):
        if name.startswith("do_"):
            return self.refuse
        raise AttributeError(name)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Refuse).serve_forever()
