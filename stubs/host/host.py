"""Stand-in for the remote-desktop host program, which is not rebuilt here.

It takes the launcher's arguments and serves a plain HTTP page on 127.0.0.1: the session, the
shared file (--download) and, with --allow-upload, uploads into the user's Downloads folder; in
Google mode (--google-config) /google/login sends the browser to the client's sign-in page, which
is Google's and is not rebuilt. It prints the lines the launcher reads and runs until it is killed.
"""
import argparse
import html
import http.server
import json
import os
import secrets
import sys
import urllib.parse


def arguments(argv=None, extra=None):
    parser = argparse.ArgumentParser(description="Remote-desktop host stand-in")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--google-config")
    parser.add_argument("--google-callback")
    parser.add_argument("--quick-apps-config")
    parser.add_argument("--owner-store")
    parser.add_argument("--wake-config")
    parser.add_argument("--download")
    parser.add_argument("--allow-upload", action="store_true")
    if extra:
        extra(parser)
    return parser.parse_args(argv)


def google_client(path):
    """The installed (desktop) or web section of a Google OAuth client JSON."""
    with open(path, encoding="utf-8") as file:
        client = json.load(file)
    section = client.get("installed") or client.get("web") if isinstance(client, dict) else None
    if not isinstance(section, dict) or not section.get("client_id") or not section.get("auth_uri"):
        raise SystemExit("Not a Google OAuth client JSON: " + path)
    return section


def session_code():
    number = secrets.randbelow(1000000)
    return "%03d-%03d" % (number // 1000, number % 1000)


def say(line):
    print(line, flush=True)


class Handler(http.server.BaseHTTPRequestHandler):
    options = None

    def log_message(self, format, *args):
        pass

    def send(self, status, body, kind="text/html; charset=utf-8", headers=()):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def page(self):
        options = self.options
        parts = ["<!doctype html><meta charset=utf-8><title>Remote desktop host</title>",
                 "<h1>Remote desktop host</h1><p>Session running. Enter the pairing code shown in the launcher.</p>"]
        if options.owner_store:
            from windows_hub_link import owner
            parts.append("<p>Device ID: %s</p>" % html.escape(owner(options.owner_store)[0]))
        if options.wake_config:
            rows = "".join("<li>%s %s</li>" % (html.escape(device["name"]), html.escape(device["mac"])) for device in wake_devices(options.wake_config))
            parts.append("<h2>Wake-on-LAN devices</h2><ul>%s</ul>" % rows)
        if options.download:
            name = html.escape(os.path.basename(options.download))
            parts.append('<p>Shared file: <a href="/download">%s</a></p>' % name)
        if options.allow_upload:
            parts.append('<form id=send><input type=file id=file> <button>Send</button></form><p id=sent></p>'
                         "<script>send.onsubmit=async e=>{e.preventDefault();const f=file.files[0];if(!f)return;"
                         "const r=await fetch('/upload?name='+encodeURIComponent(f.name),{method:'POST',body:f});"
                         "sent.textContent=r.ok?'Sent '+f.name:'Refused';}</script>")
        return "".join(parts).encode("utf-8")

    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        if path in ("/", "/app"):
            self.send(200, self.page())
        elif path == "/google/login" and self.options.google_config:
            client = google_client(self.options.google_config)
            query = urllib.parse.urlencode({"client_id": client["client_id"], "redirect_uri": self.options.google_callback or "",
                                            "response_type": "code", "scope": "openid email"})
            self.send(302, b"", headers=[("Location", client["auth_uri"] + "?" + query)])
        elif path == "/download":
            if not self.options.download or not os.path.isfile(self.options.download):
                self.send(404, b"No shared file", "text/plain")
                return
            with open(self.options.download, "rb") as shared:
                body = shared.read()
            name = urllib.parse.quote(os.path.basename(self.options.download))
            self.send(200, body, "application/octet-stream", [("Content-Disposition", "attachment; filename*=UTF-8''" + name)])
        elif path == "/mobile":
            with open("mobile.html", "rb") as mobile:
                self.send(200, mobile.read())
        else:
            self.send(404, b"Not found", "text/plain")

    def do_POST(self):
        url = urllib.parse.urlsplit(self.path)
        if url.path != "/upload":
            self.send(404, b"Not found", "text/plain")
            return
        if not self.options.allow_upload:
            self.send(403, b"Uploads are not allowed", "text/plain")
            return
        name = os.path.basename(urllib.parse.parse_qs(url.query).get("name", [""])[0].replace("\\", "/"))
        if name in ("", ".", ".."):
            self.send(400, b"A file name is needed", "text/plain")
            return
        length = int(self.headers.get("Content-Length") or 0)
        folder = os.path.join(os.path.expanduser("~"), "Downloads")
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, name), "wb") as saved:
            saved.write(self.rfile.read(length))
        say("Received " + name)
        self.send(200, b"Saved", "text/plain")


def serve(options, address, port, scheme="http", wrap=None):
    """Serves the host's pages; wrap may turn the listening socket into TLS before it runs."""
    handler = type("BoundHandler", (Handler,), {"options": options})
    server = http.server.ThreadingHTTPServer((address, port), handler)
    if wrap:
        server.socket = wrap(server.socket)
    say("Running on %s://%s:%d" % (scheme, address, port))
    return server


def describe(options):
    shared = "Sharing " + os.path.basename(options.download) if options.download else "No shared file"
    return shared + "; uploads " + ("allowed" if options.allow_upload else "not allowed")


def wake_devices(path):
    with open(path, encoding="utf-8") as file:
        return json.load(file)["devices"]


def relay_line():
    """What the launcher handed on in VELVALIN_DESKTOP_RELAY, without its username or password."""
    relay = json.loads(os.environ["VELVALIN_DESKTOP_RELAY"])
    return "Relay: %d TURN URL(s) for %s" % (len(relay.get("Urls") or []), relay.get("Email"))


def main():
    options = arguments()
    if options.google_config:
        google_client(options.google_config)
    server = serve(options, "127.0.0.1", options.port)
    say("Session code: " + session_code())
    say(describe(options))
    if options.wake_config:
        say("Wake-on-LAN devices: %d" % len(wake_devices(options.wake_config)))
    if options.quick_apps_config and os.path.exists(options.quick_apps_config):
        with open(options.quick_apps_config, encoding="utf-8") as file:
            say("Quick launch apps: %d" % len(json.load(file)))
    if "VELVALIN_DESKTOP_RELAY" in os.environ:
        say(relay_line())
    server.serve_forever()


if __name__ == "__main__":
    main()
