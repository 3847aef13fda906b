#!/usr/bin/env python3
# Stand-in for MiriTo's hosted email service (the relay MiriToMailClient posts run reports to,
# named by the MailServiceEndpoint setting). It is not that service: it delivers nothing. It
# accepts the same call (POST, "Authorization: Bearer <token>", a JSON body with to, subject,
# html, text, reply_to, headers), writes each message it accepts to a folder as one JSON file,
# and answers the way the client reads an answer: {"ok": true, "request_id": "..."}.
#
#   python3 stubs/mail-relay/relay.py --port 8025 --out /tmp/relay-mail [--token T]
#
# --port 0 picks a free port. The first line on stdout names the address it listens on.
# With --token, any other token is refused with 401 and code "app_disabled".
import argparse
import datetime
import json
import os
import sys
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def main():
    parser = argparse.ArgumentParser(description="Stand-in for MiriTo's hosted email service.")
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, default=8025)
    parser.add_argument("--out", required=True, help="folder each accepted message is written to")
    parser.add_argument("--token", default=None, help="the only token accepted; any non-empty one when left out")
    args = parser.parse_args()
    os.makedirs(args.out, exist_ok=True)

    class Relay(BaseHTTPRequestHandler):
        def answer(self, status, body):
            data = json.dumps(body).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", "application/json")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

        def do_POST(self):
            auth = self.headers.get("Authorization", "")
            token = auth[7:].strip() if auth.startswith("Bearer ") else ""
            if not token or (args.token is not None and token != args.token):
                return self.answer(401, {"ok": False, "code": "app_disabled", "message": "Unknown token."})
            try:
                length = int(self.headers.get("Content-Length", "0"))
                message = json.loads(self.rfile.read(length).decode("utf-8"))
                if not message.get("to") or not message.get("subject") or not message.get("html"):
                    raise ValueError("to, subject and html are required")
            except (ValueError, UnicodeDecodeError) as error:
                return self.answer(400, {"ok": False, "code": "bad_request", "message": str(error)})

            request_id = uuid.uuid4().hex
            message["request_id"] = request_id
            message["received_utc"] = datetime.datetime.now(datetime.timezone.utc).isoformat()
            # Written under a temporary name and renamed, so a reader never sees half a message.
            final = os.path.join(args.out, request_id + ".json")
            with open(final + ".tmp", "w", encoding="utf-8") as handle:
                json.dump(message, handle, ensure_ascii=False, indent=2)
            os.replace(final + ".tmp", final)
            self.answer(200, {"ok": True, "request_id": request_id})

        def log_message(self, format, *values):
            sys.stderr.write("relay: " + (format % values) + "\n")

    server = ThreadingHTTPServer((args.host, args.port), Relay)
    print("listening on http://%s:%d/" % (args.host, server.server_address[1]), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
