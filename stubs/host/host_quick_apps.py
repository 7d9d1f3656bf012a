"""Stand-in for the host's list of Windows applications, which can't be had here.

--list prints a JSON array of {"id", "name"} for the applications installed on this machine: the
desktop entries in the applications folders of $XDG_DATA_DIRS (by default /usr/local/share and
/usr/share), id the file name without .desktop, name its Name= line.
"""
import glob
import json
import os
import sys


def applications():
    found = {}
    for folder in (os.environ.get("XDG_DATA_DIRS") or "/usr/local/share:/usr/share").split(":"):
        for path in sorted(glob.glob(os.path.join(folder, "applications", "*.desktop"))):
            identity = os.path.basename(path)[:-len(".desktop")]
            with open(path, encoding="utf-8", errors="replace") as entry:
                names = [line[5:].strip() for line in entry if line.startswith("Name=")]
            if names and identity not in found:
                found[identity] = names[0]
    return [{"id": identity, "name": name} for identity, name in found.items()]


if __name__ == "__main__":
    if sys.argv[1:] != ["--list"]:
        print("usage: host_quick_apps.py --list", file=sys.stderr)
        sys.exit(2)
    print(json.dumps(applications()))
