#!/usr/bin/python3
"""Asset web service stand-in: the installers of the client applications.

The site's Person/GetApplication downloads a client application's installer from the asset web service
(property AssetWebService.Url) through Infrastructure/AssetWebService/assetwebserviceSoapClient.cs: a
SOAP 1.1 POST to the address of GetAppInstaller (namespace http://www.mimerex.com/webservices) with the
application's name in appName, answered by GetAppInstallerResponse/GetAppInstallerResult holding the
installer's bytes in base64. This stand-in answers that operation with the bytes of the file
installers/<appName>.msi beside it, and with an empty result when there is no such file (the site then
says the installer was not found). Other operations get a SOAP fault.

Usage: /usr/bin/python3 server.py [port]     (port: argument, else $ASSETWEBSERVICE_PORT, else 8702)
"""
import base64
import os
import sys
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
SERVICE = "http://www.mimerex.com/webservices"


def installer(name):
    """The bytes of the named application's installer, or b"" when there is none."""
    path = os.path.join(HERE, "installers", (name or "") + ".msi")
    if not name or os.path.basename(name) != name or not os.path.isfile(path):
        return b""
    with open(path, "rb") as f:
        return f.read()


def envelope(body):
    return ('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>%s</soap:Body></soap:Envelope>'
            % (SOAP, body)).encode("utf-8")


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        request = ET.fromstring(self.rfile.read(int(self.headers.get("Content-Length") or 0)))
        operation = request.find("{%s}Body/*" % SOAP)
        if operation is not None and operation.tag == "{%s}GetAppInstaller" % SERVICE:
            name = operation.findtext("{%s}appName" % SERVICE)
            data = installer(name)
            self.log_message("GetAppInstaller appName=%s: %d bytes", name, len(data))
            status, body = 200, ('<GetAppInstallerResponse xmlns="%s"><GetAppInstallerResult>%s</GetAppInstallerResult>'
                                 '</GetAppInstallerResponse>' % (SERVICE, base64.b64encode(data).decode("ascii")))
        else:
            status, body = 500, ('<soap:Fault><faultcode>soap:Client</faultcode><faultstring>%s</faultstring></soap:Fault>'
                                 % escape("The stand-in serves GetAppInstaller only, not " + (operation.tag if operation is not None else "an empty body")))
        data = envelope(body)
        self.send_response(status)
        self.send_header("Content-Type", "text/xml; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


def main():
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("ASSETWEBSERVICE_PORT", "8702"))
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()


if __name__ == "__main__":
    main()
