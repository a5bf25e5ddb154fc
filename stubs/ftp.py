#!/usr/bin/python3
# A STAND-IN, not the real server: the FTP server ftp://sessions.example that ReadSessions uploads
# the replay, telemetry and diagnostic files to. It listens on 127.0.0.1:21 (the test command points
# sessions.example at 127.0.0.1), with the two accounts of sendFTPFile and sendFTPFileSocrates
# sharing one root folder, given as the argument, that holds httpdocs/rep_telem/.
# Run it with Debian's python3-pyftpdlib, as root: /usr/bin/python3 stubs/ftp.py ROOT
import os
import sys

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler
from pyftpdlib.servers import FTPServer

root = sys.argv[1]
os.makedirs(os.path.join(root, "httpdocs", "rep_telem"), exist_ok=True)
authorizer = DummyAuthorizer()
authorizer.add_user("<FTP_USER>", "<FTP_PASSWORD>", root, perm="elradfmw")
authorizer.add_user("<FTP_DIAGNOSTIC_USER>", "<FTP_DIAGNOSTIC_PASSWORD>", root, perm="elradfmw")
FTPHandler.authorizer = authorizer
FTPServer(("127.0.0.1", 21), FTPHandler).serve_forever()
