"""Stand-in for the support server's http://support.example/interface.php?m=smtpinfo.

Hands out the SMTP account it was started with, each value encoded the way FeedBackToCBS.AutoCode
reads it (XOR with the key, base64, '+' as '*'). The program reaches it through http_proxy.
Usage: support_server.py PORT SMTP_HOST SMTP_PORT USER PASSWORD
"""
import base64
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlsplit

KEY = "YOUR_XOR_KEY"


def encode(value):
    xored = bytes(ord(c) ^ ord(KEY[i % len(KEY)]) for i, c in enumerate(value))
    return base64.b64encode(xored).decode("ascii").replace("+", "*")


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        if url.path != "/interface.php" or url.query != "m=smtpinfo":
            self.send_error(404)
            return
        host, port, user, password = self.server.account
        body = ("<?xml version=\"1.0\" encoding=\"utf-8\"?><smtpinfo><hostname>%s</hostname><username>%s</username>"
                "<password>%s</password><port>%s</port></smtpinfo>"
                % (encode(host), encode(user), encode(password), encode(port))).encode("utf-8")
        self.send_response(200)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


if __name__ == "__main__":
    server = HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
    server.account = sys.argv[2:6]
    server.serve_forever()
