"""Stand-in for the ECM web server (Python standard library only).

python3 stubs/ecm_server.py <folder> <port>
GET /<name> answers the file of that name in the folder (404 when missing); a multipart-form
POST stores each posted file in the folder and answers its stored name.
"""
import email.parser
import email.policy
import http.server
import os
import sys
import urllib.parse

folder = sys.argv[1]


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = os.path.join(folder, os.path.basename(urllib.parse.unquote(urllib.parse.urlparse(self.path).path)))
        if not os.path.isfile(path):
            return self.answer(404, b"not found")
        with open(path, "rb") as f:
            self.answer(200, f.read())

    def do_POST(self):
        body = self.rfile.read(int(self.headers["Content-Length"]))
        head = b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n"
        names = []
        for part in email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body).iter_parts():
            if part.get_filename():
                names.append(os.path.basename(part.get_filename()))
                with open(os.path.join(folder, names[-1]), "wb") as f:
                    f.write(part.get_payload(decode=True))
        if not names:
            return self.answer(400, b"no file")
        self.answer(200, "\n".join(names).encode())


http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[2])), Handler).serve_forever()
