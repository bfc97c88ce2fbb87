#!/usr/bin/env python3
"""Stand-in for the public whois servers (whois.networksolutions.com, whois.internic.com, whois.godaddy.com).

Those servers can't be reached here. This tiny whois server (RFC 3912) listens on 127.0.0.1, reads one query
line per connection and answers from the list of registered domains given on its command line: the domain's
record, or "No match for ..."; then it closes the connection.

    whois_server.py PORT DOMAIN [DOMAIN ...]
"""
import socketserver
import sys
import time


class WhoisHandler(socketserver.StreamRequestHandler):
    def handle(self):
        query = self.rfile.readline(1024).decode("ascii", "replace").strip().lower()
        if query in self.server.registered:
            answer = ("   Domain Name: %s\r\n   Registrar: STAND-IN REGISTRAR\r\n"
                      "   Status: clientTransferProhibited\r\n" % query.upper())
        else:
            answer = 'No match for "%s".\r\n' % query.upper()
        time.sleep(0.1)  # a remote server's delay: a client must wait longer than a few milliseconds
        self.wfile.write(answer.encode("ascii"))


class WhoisServer(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    server = WhoisServer(("127.0.0.1", int(sys.argv[1])), WhoisHandler)
    server.registered = {d.lower() for d in sys.argv[2:]}
    server.serve_forever()
