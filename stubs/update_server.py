#!/usr/bin/env python3
# Stand-in for the installer's update server, for this machine only (the real one is not reachable here).
# Serves GET /api/version.json, whose downloadUrl points at its own /releases/latest.zip, and that zip,
# made at start from the files in stubs/package/. Usage: python3 stubs/update_server.py PORT
import http.server, io, json, os, sys, zipfile

port = int(sys.argv[1])
package = os.path.join(os.path.dirname(os.path.abspath(__file__)), "package")
buf = io.BytesIO()
with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
    for folder, _, files in os.walk(package):
        for name in files:
            path = os.path.join(folder, name)
            z.write(path, os.path.relpath(path, package).replace(os.sep, "/"))
ZIP = buf.getvalue()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        path = self.path.split("?")[0]
        if path == "/api/version.json":
            body, kind = json.dumps({"downloadUrl": "http://127.0.0.1:%d/releases/latest.zip" % port}).encode(), "application/json"
        elif path == "/releases/latest.zip":
            body, kind = ZIP, "application/zip"
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
