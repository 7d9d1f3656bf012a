"""Stand-in for the host's link to the shared device service, which is not rebuilt here.

Usage: windows_hub_link.py PARAM OWNER_DB
  PARAM --show-id        prints this computer's fixed device ID (nine digits).
  PARAM a dashboard URL  prints ORIGIN/windows/bind#id=ID&verifier=VERIFIER for that URL's origin.
The owner store is a SQLite file, made when missing, that keeps the device ID and a binding id and
verifier (32 random bytes each, base64url without padding), each made once.
"""
import base64
import secrets
import sqlite3
import sys
import urllib.parse


def token():
    return base64.urlsafe_b64encode(secrets.token_bytes(32)).rstrip(b"=").decode("ascii")


def owner(path):
    """The store's (device ID, binding id, verifier), made on first use."""
    with sqlite3.connect(path) as store:
        store.execute("CREATE TABLE IF NOT EXISTS owner (name TEXT PRIMARY KEY, value TEXT NOT NULL)")
        made = {
            "device_id": str(secrets.randbelow(900000000) + 100000000),
            "binding_id": token(),
            "verifier": token(),
        }
        values = {}
        for name, value in made.items():
            store.execute("INSERT OR IGNORE INTO owner (name, value) VALUES (?, ?)", (name, value))
            values[name] = store.execute("SELECT value FROM owner WHERE name = ?", (name,)).fetchone()[0]
    return values["device_id"], values["binding_id"], values["verifier"]


def main(argv):
    if len(argv) != 3:
        print("usage: windows_hub_link.py --show-id|DASHBOARD_URL OWNER_DB", file=sys.stderr)
        return 2
    parameter, path = argv[1], argv[2]
    if parameter == "--show-id":
        print(owner(path)[0])
        return 0
    url = urllib.parse.urlsplit(parameter)
    if url.scheme not in ("http", "https") or not url.netloc:
        print("Not a dashboard URL: " + parameter, file=sys.stderr)
        return 2
    _, binding, verifier = owner(path)
    print("%s://%s/windows/bind#id=%s&verifier=%s" % (url.scheme, url.netloc, binding, verifier))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv))
