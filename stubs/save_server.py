# Stand-in for the web server that a game saves to (not part of the library): python3 save_server.py PORT
# On 127.0.0.1:PORT it keeps each uploaded (POST) body under its path, answers the upload with that body,
# and answers a GET of the path with it; 404 when it holds none.
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

store = {}


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        store[self.path] = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        self.answer(200, store[self.path])

    def do_GET(self):
        if self.path in store:
            self.answer(200, store[self.path])
        else:
            self.answer(404, b"")

    def answer(self, code, body):
        self.send_response(code)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
