"""Stand-in for the host's LAN mode, which is not rebuilt here.

Serves host.py's pages over HTTPS on --host ADDRESS, port 8443, with the PEM certificate and key
the launcher names (--cert, --key). It prints the ready line, the LAN URL and a fresh local owner
pairing code, and runs until it is killed. A certificate or key it can't load ends it.
"""
import ssl
import sys

import host


def lan_arguments(parser):
    for name in ("--host", "--cert", "--key"):
        parser.add_argument(name, required=True)


def main():
    options = host.arguments(extra=lan_arguments)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    try:
        context.load_cert_chain(options.cert, options.key)
    except (OSError, ssl.SSLError) as error:
        print("Cannot load the LAN certificate or key: %s" % error, file=sys.stderr, flush=True)
        return 1
    server = host.serve(options, options.host, 8443, "https", lambda listener: context.wrap_socket(listener, server_side=True))
    host.say("URL: https://%s:8443/" % options.host)
    host.say("Local owner pairing code: " + host.session_code())
    host.say(host.describe(options))
    server.serve_forever()
    return 0


if __name__ == "__main__":
    sys.exit(main())
