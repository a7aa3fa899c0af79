# Stand-in for the Evtaro Studio update server, for local runs and tests only.
# Usage: python3 stubs/update-server.py RELEASES_FOLDER PORT  (listens on 127.0.0.1)
# RELEASES_FOLDER holds karen_<version>.dll files, read anew at each request.
import os, re, sys, json
from http.server import HTTPServer, BaseHTTPRequestHandler

folder, port = sys.argv[1], int(sys.argv[2])

def releases():
    found = [m.group(1) for m in map(re.compile(r"karen_([\d.]+)\.dll$").match, os.listdir(folder)) if m]
    return sorted(found, key=lambda v: [int(n) for n in v.split(".") if n], reverse=True)

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        versions = releases()
        if self.path == "/api/karen/index.php":
            body = json.dumps({"versions": versions}).encode()
        elif self.path == "/download/?content=update" and versions:
            with open(os.path.join(folder, "karen_" + versions[0] + ".dll"), "rb") as f:
                body = f.read()
        else:
            return self.send_error(404)
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

HTTPServer(("127.0.0.1", port), Handler).serve_forever()
