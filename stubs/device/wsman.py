#!/usr/bin/env python3
# Stand-in for the WS-Management service of the remote Intel machine (a device, not rebuilt): no
# WS-Management implementation, only what the project's calls need. It listens on localhost:16992,
# asks for digest credentials (WSMAN_USER, WSMAN_PASSWORD) and refuses others with 401, keeps what
# Put sends and returns it from Get, answers Invoke with ReturnValue 0, and writes a line for each
# request (action, resource, the values sent) to DEVICE_DIR/wsman.log. Started by device.sh.
import hashlib, os, secrets, sys, threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SOAP = "http://www.w3.org/2003/05/soap-envelope"
ADDRESSING = "http://schemas.xmlsoap.org/ws/2004/08/addressing"
WSMAN = "http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd"
TRANSFER = "http://schemas.xmlsoap.org/ws/2004/09/transfer/"
REALM = "Digest:device"
USER, PASSWORD = os.environ["WSMAN_USER"], os.environ["WSMAN_PASSWORD"]
LOG = os.path.join(os.environ["DEVICE_DIR"], "wsman.log")
instances, lock = {}, threading.Lock()


def md5(text):
    return hashlib.md5(text.encode()).hexdigest()


def values(element):
    return " ".join("%s=%s" % (child.tag.split("}")[-1], "".join(child.itertext()).strip()) for child in element)


def envelope(action, body):
    return ('<s:Envelope xmlns:s="%s" xmlns:a="%s" xmlns:w="%s"><s:Header><a:Action>%s</a:Action>'
            '</s:Header><s:Body>%s</s:Body></s:Envelope>' % (SOAP, ADDRESSING, WSMAN, action, body))


class Handler(BaseHTTPRequestHandler):
    def log_message(self, *args):
        pass

    def authorized(self):
        header = self.headers.get("Authorization", "")
        if not header.startswith("Digest "):
            return False
        fields = {}
        for part in header[7:].split(","):
            if "=" in part:
                name, value = part.strip().split("=", 1)
                fields[name] = value.strip('"')
        if fields.get("username") != USER:
            return False
        ha1 = md5("%s:%s:%s" % (USER, REALM, PASSWORD))
        ha2 = md5("POST:%s" % fields.get("uri", ""))
        if "qop" in fields:
            expected = md5(":".join([ha1, fields.get("nonce", ""), fields.get("nc", ""), fields.get("cnonce", ""), fields["qop"], ha2]))
        else:
            expected = md5("%s:%s:%s" % (ha1, fields.get("nonce", ""), ha2))
        return fields.get("response") == expected

    def reply(self, code, text, headers=()):
        data = text.encode()
        self.send_response(code)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Type", "application/soap+xml;charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        request = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not self.authorized():
            nonce = secrets.token_hex(16)
            self.reply(401, "", [("WWW-Authenticate", 'Digest realm="%s", nonce="%s", qop="auth", algorithm=MD5' % (REALM, nonce))])
            return
        root = ET.fromstring(request)
        action = root.findtext("{%s}Header/{%s}Action" % (SOAP, ADDRESSING))
        uri = root.findtext("{%s}Header/{%s}ResourceURI" % (SOAP, WSMAN))
        selectors = " ".join("%s=%s" % (s.get("Name"), s.text) for s in root.iter("{%s}Selector" % WSMAN))
        body = root.find("{%s}Body" % SOAP)
        payload = body[0] if len(body) else None
        name = uri.rsplit("/", 1)[-1]
        with lock:
            if action == TRANSFER + "Get":
                line, answer = "Get %s" % name, instances.get(uri, '<p:%s xmlns:p="%s"/>' % (name, uri))
            elif action == TRANSFER + "Put":
                instances[uri] = ET.tostring(payload, encoding="unicode")
                line, answer = "Put %s %s" % (name, values(payload)), instances[uri]
            elif action.startswith(uri + "/"):
                method = action[len(uri) + 1:]
                line = "Invoke %s %s %s" % (name, method, values(payload) if payload is not None else "")
                answer = '<p:%s_OUTPUT xmlns:p="%s"><p:ReturnValue>0</p:ReturnValue></p:%s_OUTPUT>' % (method, uri, method)
            else:
                self.reply(400, envelope(ADDRESSING + "/fault", '<s:Fault><s:Reason><s:Text>The action is not supported: %s</s:Text></s:Reason></s:Fault>' % action))
                return
            with open(LOG, "a") as log:
                log.write((line + (" [" + selectors + "]" if selectors else "")).strip() + "\n")
        self.reply(200, envelope(action + "Response", answer))


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 16992), Handler).serve_forever()
