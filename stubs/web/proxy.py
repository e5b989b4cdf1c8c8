#!/usr/bin/env python3
"""Stand-in for the public plugin, plugin search, CVE detail and security tracker sites that
HTTPConn.WebParser reads, none of which can be reached here.

It is an HTTP proxy bound to 127.0.0.1: the program is pointed at it with the environment variable
http_proxy, which Mono uses for https URLs too, so requests arrive as CONNECT host:443. It answers
CONNECT, speaks TLS with a certificate for the asked host signed by a CA made at start-up, and
renders the page for that host and path from the JSON file of plugins and CVEs named on its
command line:

    {"plugins": {"<id>": {"name", "synopsis", "description", "solution",
                          "cvss3": {"base", "vector"}, "cvss2": {"base", "vector"},
                          "link": "<path of its page when it is not /plugins/nessus/<id>>",
                          "see_also": ["<url>", ...]}},
     "cves": {"<id>": {"references": ["<url>", ...], "impact": "<tracker impact text>"}}}

Usage: proxy.py DATA.json WORKDIR. It writes WORKDIR/ca.crt (the CA to trust) and then
WORKDIR/port (the port it listens on), and serves until it is stopped.
"""
import html
import json
import os
import socketserver
import ssl
import subprocess
import sys
import threading
from urllib.parse import unquote_plus, urlsplit

DATA = {}
WORKDIR = ""
LOCK = threading.Lock()
CONTEXTS = {}


def openssl(*args):
    subprocess.run(["openssl", *args], check=True, capture_output=True)


def make_ca():
    openssl("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2",
            "-subj", "/CN=NessusReport web stand-in CA",
            "-keyout", os.path.join(WORKDIR, "ca.key"), "-out", os.path.join(WORKDIR, "ca.crt"))


def context_for(host):
    """A TLS server context with a certificate for host, signed by the CA."""
    with LOCK:
        if host not in CONTEXTS:
            base = os.path.join(WORKDIR, host)
            with open(base + ".ext", "w") as ext:
                ext.write("subjectAltName=DNS:%s\nextendedKeyUsage=serverAuth\n" % host)
            openssl("req", "-newkey", "rsa:2048", "-nodes", "-subj", "/CN=" + host,
                    "-keyout", base + ".key", "-out", base + ".csr")
            openssl("x509", "-req", "-in", base + ".csr", "-days", "2", "-set_serial", str(len(CONTEXTS) + 2),
                    "-CA", os.path.join(WORKDIR, "ca.crt"), "-CAkey", os.path.join(WORKDIR, "ca.key"),
                    "-extfile", base + ".ext", "-out", base + ".crt")
            context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
            context.load_cert_chain(base + ".crt", base + ".key")
            CONTEXTS[host] = context
        return CONTEXTS[host]


def page(body):
    return "<html><head><title>stand-in</title></head><body>" + body + "</body></html>"


def plugin_page(plugin):
    """The structure WebParser reads, with no whitespace text between the nodes it indexes."""
    sections = "".join("<section><h4>%s</h4><p>%s</p></section>" % (title, html.escape(plugin.get(key, "")))
                       for title, key in (("Synopsis", "synopsis"), ("Description", "description"), ("Solution", "solution")))
    body = '<div class="col-md-8">' + sections + "</div>"
    if "see_also" in plugin:
        links = "".join("<p>%s</p>" % html.escape(url) for url in plugin["see_also"])
        body += '<div class="col-md-8"><section><h4>See Also</h4>' + links + "</section></div>"
    for heading, key in (("CVSS v3.0", "cvss3"), ("CVSS v2.0", "cvss2")):
        if key in plugin:
            body += ('<h5 class="u-m-t-1">%s</h5><ul><li><strong>Base Score</strong><span>%s</span></li>'
                     "<li><strong>Vector</strong><span>%s</span></li></ul>"
                     % (heading, html.escape(plugin[key]["base"]), html.escape(plugin[key]["vector"])))
    return page(body)


def plugin_path(plugin_id, plugin):
    return plugin.get("link", "/plugins/nessus/" + plugin_id)


def render(host, target):
    parts = urlsplit(target)
    path = parts.path
    plugins = DATA.get("plugins", {})
    cves = DATA.get("cves", {})
    if host == "www.tenable.com":
        if path == "/plugins/search":
            query = unquote_plus(parts.query.split("q=", 1)[1] if "q=" in parts.query else "").lower()
            rows = "".join('<tr><td><a href="%s">%s</a></td><td>%s</td></tr>'
                           % (plugin_path(pid, p), pid, html.escape(p["name"]))
                           for pid, p in plugins.items() if query in p["name"].lower())
            if rows:
                return page('<table class="table"><thead><tr><th>ID</th><th>Name</th></tr></thead><tbody>' + rows + "</tbody></table>")
            return page("<p>No results</p>")
        for pid, p in plugins.items():
            if plugin_path(pid, p) == path:
                return plugin_page(p)
        return page("<p>Plugin page</p>")
    if host == "nvd.nist.gov" and path.startswith("/vuln/detail/"):
        cve = cves.get(path.rsplit("/", 1)[1], {})
        cells = "".join('<tr><td data-testid="vuln-hyperlinks-link-%d">%s</td></tr>' % (i, html.escape(url))
                        for i, url in enumerate(cve.get("references", [])))
        return page("<table>" + cells + "</table>")
    url = "https://" + host + path
    for cve in cves.values():
        if url in cve.get("references", []):
            return page("<p><b>Impact:</b> %s</p>" % html.escape(cve.get("impact", "")))
    return None


class Handler(socketserver.StreamRequestHandler):
    def read_request(self, stream):
        line = stream.readline().decode("latin-1").strip()
        while stream.readline() not in (b"\r\n", b"\n", b""):
            pass
        return line.split()

    def respond(self, sock, host, target):
        text = render(host, target)
        status = "200 OK" if text is not None else "404 Not Found"
        data = (text if text is not None else page("<p>Not found</p>")).encode("utf-8")
        sock.sendall(("HTTP/1.1 %s\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: %d\r\n\r\n"
                      % (status, len(data))).encode("latin-1") + data)

    def handle(self):
        request = self.read_request(self.rfile)
        if len(request) < 2:
            return
        method, target = request[0], request[1]
        if method == "CONNECT":
            host = target.rsplit(":", 1)[0]
            self.request.sendall(b"HTTP/1.1 200 Connection established\r\n\r\n")
            tls = context_for(host).wrap_socket(self.request, server_side=True)
            stream = tls.makefile("rb")
            # The client may send further requests through the same tunnel, until it closes it.
            inner = self.read_request(stream)
            while len(inner) >= 2:
                self.respond(tls, host, inner[1])
                inner = self.read_request(stream)
            tls.close()
        else:
            while len(request) >= 2:
                self.respond(self.request, urlsplit(request[1]).hostname, request[1])
                request = self.read_request(self.rfile)


class Server(socketserver.ThreadingMixIn, socketserver.TCPServer):
    daemon_threads = True
    allow_reuse_address = True


def main():
    global DATA, WORKDIR
    with open(sys.argv[1], encoding="utf-8") as data:
        DATA = json.load(data)
    WORKDIR = sys.argv[2]
    make_ca()
    server = Server(("127.0.0.1", 0), Handler)
    with open(os.path.join(WORKDIR, "port.tmp"), "w") as port:
        port.write(str(server.server_address[1]))
    os.rename(os.path.join(WORKDIR, "port.tmp"), os.path.join(WORKDIR, "port"))
    server.serve_forever()


if __name__ == "__main__":
    main()
