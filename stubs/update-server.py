#!/usr/bin/env python3
"""Stand-in for the update service (a server): a static HTTPS file server for the name updates.test
on 127.0.0.1:443, with the test certificate in this folder (updates.test.crt, signed by ca.crt).
It serves the folder given as its argument, laid out as OnlinePatch's paths
(launcher/private-test/index.json and .sig, manifest.test.json, startup.json and .sig,
launcher/patches/sha256/<sha256>.bin) and as the production manifest's URLs name them.
Usage: python3 stubs/update-server.py FOLDER   (binding port 443 needs root)"""
import functools, http.server, os, ssl, sys

here = os.path.dirname(os.path.abspath(__file__))
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=sys.argv[1] if len(sys.argv) > 1 else ".")
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, "updates.test.crt"), os.path.join(here, "updates.test.key"))
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
