# Stand-in for the ops admin web app on the VPS: the health endpoint and a plain login page.
from http.server import BaseHTTPRequestHandler, HTTPServer

PAGES = {"/api/health": ("application/json", '{"ok": true, "schema_version": 16}'),
         "/admin": ("text/html; charset=utf-8", "<!doctype html><title>运营后台登录</title><form method=post>"
                    "<h1>运营后台登录</h1><input name=user placeholder=账号><input name=password type=password>"
                    "<button>登录</button></form>")}

class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        kind, body = PAGES.get(self.path, ("text/plain", "not found"))
        self.send_response(200 if self.path in PAGES else 404)
        self.send_header("Content-Type", kind)
        self.end_headers()
        self.wfile.write(body.encode())

HTTPServer(("127.0.0.1", 18080), Handler).serve_forever()
