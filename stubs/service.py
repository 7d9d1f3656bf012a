"""Stand-in for the shared device service, a server that can't be had here.

Usage: python3 stubs/service.py PORT   (serves HTTP on 127.0.0.1:PORT until it is killed)
GET /account/status answers a request without a session: not signed in, no devices.
GET /app and /windows/bind are plain pages; the bind page shows the id from its fragment.
"""
import http.server
import json
import sys

PAGES = {
    "/app": "<!doctype html><meta charset=utf-8><title>Devices</title><h1>Devices</h1><p>Sign in to see your devices.</p>",
    "/windows/bind": "<!doctype html><meta charset=utf-8><title>Use this Windows computer</title><h1>Use this Windows computer</h1>"
                     "<p>Binding <code id=binding></code></p><script>binding.textContent="
                     "new URLSearchParams(location.hash.slice(1)).get('id')||'';</script>",
}


class Handler(http.server.BaseHTTPRequestHandler):
    def log_message(self, format, *args):
        pass

    def send(self, status, body, kind):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = self.path.split("?", 1)[0]
        if path == "/account/status":
            self.send(200, json.dumps({"signedIn": False, "devices": []}).encode(), "application/json")
        elif path in PAGES:
            self.send(200, PAGES[path].encode("utf-8"), "text/html; charset=utf-8")
        else:
            self.send(404, b"Not found", "text/plain")


if __name__ == "__main__":
    server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    print("Serving on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()
