"""Stand-in for the banner service (an ad service, not rebuilt): serves a folder on 127.0.0.1.
Clients reach it as their HTTP proxy. /banner/get.php answers with the folder's banners.ini,
any other path with the file of that path under the folder, else 404.
Usage: python3 server.py PORT FOLDER"""
import http.server
import os
import sys
import urllib.parse


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = urllib.parse.urlsplit(self.path).path
        name = "banners.ini" if path == "/banner/get.php" else path.lstrip("/")
        try:
            with open(os.path.join(sys.argv[2], name), "rb") as f:
                data = f.read()
        except OSError:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
