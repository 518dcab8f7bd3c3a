"""Shared plumbing of the stand-in HTTP servers in this folder: replies and start-up on 127.0.0.1."""
import argparse
from http.server import HTTPServer, BaseHTTPRequestHandler


class Handler(BaseHTTPRequestHandler):
    def reply(self, code, body=b"", ctype="text/plain"):
        self.send_response(code)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(body)))
        # Each connection serves one request, so no client may wait to reuse it.
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


def arguments(*extra):
    """--port (0 takes a free one) and --dir, with extra (name, required) options."""
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--dir", required=True)
    for name, required in extra:
        parser.add_argument(name, required=required)
    return parser.parse_args()


def serve(handler, port):
    """Serves on 127.0.0.1 and prints the address on the first line of standard output."""
    server = HTTPServer(("127.0.0.1", port), handler)
    print(f"listening on 127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()
