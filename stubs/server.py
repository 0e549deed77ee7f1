#!/usr/bin/env python3
"""Stand-in for the game distribution server: Python's own http.server serving stubs/server
(catalog.json, banners, games/, launcher/) on 127.0.0.1. Sends at most 4 MB/s, so a download
can be watched and cancelled. Usage: python3 stubs/server.py [port]"""
import functools, http.server, os, sys, time

class Throttled(http.server.SimpleHTTPRequestHandler):
    def copyfile(self, source, output):
        while True:
            block = source.read(64 * 1024)
            if not block:
                break
            output.write(block)
            time.sleep(64 * 1024 / (4 * 1024 * 1024))

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8080
handler = functools.partial(Throttled, directory=os.path.join(os.path.dirname(os.path.abspath(__file__)), "server"))
http.server.ThreadingHTTPServer(("127.0.0.1", port), handler).serve_forever()
