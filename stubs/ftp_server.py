#!/usr/bin/env python3
"""Stand-in for a customer's FTP and FTPS server (the FtpDestination's ftp:// targets), on pyftpdlib
(Debian python3-pyftpdlib). One user, "backup" with the password given, keeping its files in a folder.
Plain FTP, or with a certificate and key FTPS with explicit TLS (AUTH TLS) required on control and data.

Usage: ftp_server.py <folder> <port> <password> [certfile keyfile]
"""
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

folder, port, password = sys.argv[1], int(sys.argv[2]), sys.argv[3]
authorizer = DummyAuthorizer()
authorizer.add_user("backup", password, folder, perm="elradfmwMT")
handler = TLS_FTPHandler if len(sys.argv) > 5 else FTPHandler
handler.authorizer = authorizer
handler.passive_ports = range(30000 + port % 1000 * 10, 30010 + port % 1000 * 10)
if len(sys.argv) > 5:
    handler.certfile, handler.keyfile = sys.argv[4], sys.argv[5]
    handler.tls_control_required = True
    handler.tls_data_required = True
FTPServer(("127.0.0.1", port), handler).serve_forever()
