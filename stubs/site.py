#!/usr/bin/env python3
"""Stands in for the maker's web site (https://www.sylevio.example/): serves the update manifest,
the AIMX language catalog and packs and the offline AI files from stubs/site on loopback.
Start: python3 stubs/site.py [port]   (default 8765), then set SYLEVIO_SITE=http://127.0.0.1:8765/
Files over 64 KiB go out in 16 KiB pieces 100 ms apart, so a download shows its progress."""
import functools, http.server, os, sys, time

class Handler(http.server.SimpleHTTPRequestHandler):
    def copyfile(self, source, output):
        if os.fstat(source.fileno()).st_size <= 64 * 1024:
            return super().copyfile(source, output)
        while piece := source.read(16 * 1024):
            output.write(piece)
            output.flush()
            time.sleep(0.1)

port = int(sys.argv[1]) if len(sys.argv) > 1 else 8765
folder = os.path.join(os.path.dirname(os.path.abspath(__file__)), "site")
server = http.server.ThreadingHTTPServer(("127.0.0.1", port), functools.partial(Handler, directory=folder))
print(f"Site stand-in on http://127.0.0.1:{server.server_port}/", flush=True)
server.serve_forever()
