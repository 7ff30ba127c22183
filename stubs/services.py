#!/usr/bin/env python3
"""Stand-in for the product's web services, on 127.0.0.1 (written from PrilaVia's callers):
the version API (POST /api/version, UnifiedUpdate), the download host (the site's published links
that redirect to the current installer, UnifiedSiteUpdate; the installer files with length, ETag,
Last-Modified and Range, InstallerCache; the tool's release file, ToolUpdater), the speed test
(/speed, MilelixSpeedProbe), a Date header on every answer (UnifiedFastClock's HTTPS clock,
UnifiedDns.VerifyHttps) and SNTP on UDP (UnifiedFastClock's NTP clock). Every answer comes from the
files under site/ and the request; nothing is canned.

  python3 services.py cert                 make state/ca.pem and the server certificate it signs
                                           (SAN IP:127.0.0.1) with openssl
  python3 services.py serve [PORT] [NTP]   serve HTTPS on 127.0.0.1:PORT (8443), SNTP on NTP (123)
  python3 services.py product DIR          lay out the installed-product stand-in under DIR
"""
import email.utils, hashlib, http.server, json, os, re, shutil, socket, ssl, struct, subprocess, sys, threading, time
from urllib.parse import urlsplit, parse_qs, quote

HERE = os.path.dirname(os.path.abspath(__file__))
SITE = os.path.join(HERE, "site")
STATE = os.path.join(HERE, "state")
CA_HOME = os.path.join(os.path.expanduser("~"), ".local", "share", "prilavia-stand-in-ca")
CERT, KEY = os.path.join(STATE, "cert.pem"), os.path.join(STATE, "key.pem")
VERSION = re.compile(r"(?<![\d.])\d{1,5}(?:\.\d{1,5}){2,3}(?!\.?\d)")
SPEED_MAX = 1310720


def make_cert():
    """A CA of its own, one a machine (kept in CA_HOME and copied to state/ca.pem, the one to trust, so every
    checkout serves with the CA this machine already trusts; its name is unique, since a trust store keys CAs by
    name), and the server's certificate it signs."""
    os.makedirs(STATE, exist_ok=True)
    os.makedirs(CA_HOME, exist_ok=True)
    ca, ca_key, request = os.path.join(CA_HOME, "ca.pem"), os.path.join(CA_HOME, "ca-key.pem"), os.path.join(STATE, "server.csr")
    run = lambda *args: subprocess.run(["openssl"] + list(args), check=True, capture_output=True)
    if not (os.path.exists(ca) and os.path.exists(ca_key)):
        run("req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "825", "-keyout", ca_key, "-out", ca, "-subj", "/CN=PrilaVia stand-in CA " + os.urandom(4).hex())
    shutil.copyfile(ca, os.path.join(STATE, "ca.pem"))
    run("req", "-newkey", "rsa:2048", "-nodes", "-keyout", KEY, "-out", request, "-subj", "/CN=127.0.0.1")
    with open(os.path.join(STATE, "server.ext"), "w") as f: f.write("subjectAltName=IP:127.0.0.1,DNS:localhost\nextendedKeyUsage=serverAuth\n")
    run("x509", "-req", "-in", request, "-CA", ca, "-CAkey", ca_key, "-CAcreateserial", "-days", "825", "-out", CERT, "-extfile", os.path.join(STATE, "server.ext"))
    print(os.path.join(STATE, "ca.pem"))


def version_key(name):
    m = VERSION.search(name)
    return tuple(int(p) for p in m.group(0).split(".")) if m else None


def newest(folder, pattern):
    """The file of the highest version whose name matches pattern, or None."""
    names = [n for n in os.listdir(folder) if re.search(pattern, n) and version_key(n)] if os.path.isdir(folder) else []
    return max(names, key=version_key) if names else None


def installer(x64):
    return newest(os.path.join(SITE, "files"), r"(?i)x86[_-]64.*\.(msi|exe)$" if x64 else r"(?i)x86(?![_-]64).*\.(msi|exe)$")


def sha256(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def base(self):
        return "https://" + (self.headers.get("Host") or "%s:%d" % self.server.server_address)

    def answer(self, status, body=b"", kind="application/octet-stream", headers=()):
        self.send_response(status)  # BaseHTTPRequestHandler adds Date to every answer
        for k, v in headers: self.send_header(k, v)
        if status != 304: self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        if self.command != "HEAD": self.wfile.write(body)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n) if n > 0 else b""

    def do_HEAD(self): self.do_GET()

    def do_POST(self):
        path, query = urlsplit(self.path).path, parse_qs(urlsplit(self.path).query)
        data = self.body()
        if path == "/api/version":
            try: request = json.loads(data.decode("utf-8"))
            except ValueError: return self.answer(400, b"bad json", "text/plain")
            name = installer(request.get("arch") != "x86")
            if not name: return self.answer(404, b"no release", "text/plain")
            reply = {"version": ".".join(map(str, version_key(name))), "url": self.base() + "/download/files/" + quote(name),
                     "is_force": False, "server_time_unix": int(time.time())}
            return self.answer(200, json.dumps(reply).encode(), "application/json")
        if path == "/speed" and query.get("step") == ["upload"]:
            return self.answer(200, json.dumps({"protocol": 1, "ready": True, "max_bytes": SPEED_MAX, "received": len(data)}).encode(), "application/json")
        self.answer(404, b"not found", "text/plain")

    def do_GET(self):
        path, query = urlsplit(self.path).path, parse_qs(urlsplit(self.path).query)
        if path == "/speed":
            step = (query.get("step") or [""])[0]
            if step == "hello": return self.answer(200, json.dumps({"protocol": 1, "ready": True, "max_bytes": SPEED_MAX}).encode(), "application/json")
            if step == "ping": return self.answer(200, b"pong", "text/plain")
            if step == "download":
                n = int((query.get("bytes") or ["0"])[0])
                if 0 < n <= SPEED_MAX: return self.answer(200, os.urandom(n))
            return self.answer(400, b"bad step", "text/plain")
        m = re.fullmatch(r"/download/desk-windows-(x86_64|x86)\.msi", path)
        if m:  # the site's published link redirects to the current package
            name = installer(m.group(1) == "x86_64")
            if not name: return self.answer(404, b"no release", "text/plain")
            return self.answer(302, b"", "text/plain", [("Location", "/download/files/" + quote(name))])
        if path in ("/download/prilavia/release.txt", "/download/prilavia/latest"):
            name = newest(os.path.join(SITE, "prilavia"), r"(?i)^PrilaVia-.*\.exe$")
            if not name: return self.answer(404, b"no release", "text/plain")
            text = "version=%s\nurl=%s\nsha256=%s\n" % (".".join(map(str, version_key(name))), quote(name), sha256(os.path.join(SITE, "prilavia", name)))
            return self.answer(200, text.encode(), "text/plain")
        m = re.fullmatch(r"/download/(files|prilavia)/([A-Za-z0-9][A-Za-z0-9._-]*)", path)
        if m and os.path.isfile(os.path.join(SITE, m.group(1), m.group(2))):
            return self.file(os.path.join(SITE, m.group(1), m.group(2)))
        self.answer(200 if path == "/" else 404, b"" if path == "/" else b"not found", "text/plain")

    def file(self, full):
        with open(full, "rb") as f: data = f.read()
        etag = '"%s"' % hashlib.sha256(data).hexdigest()[:32]
        modified = email.utils.formatdate(os.path.getmtime(full), usegmt=True)
        headers = [("ETag", etag), ("Last-Modified", modified), ("Accept-Ranges", "bytes")]
        if self.headers.get("If-None-Match") == etag: return self.answer(304, b"", headers=headers)
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range") or "")
        if_range = self.headers.get("If-Range")
        if m and (if_range is None or if_range in (etag, modified)) and int(m.group(1)) < len(data):
            start = int(m.group(1)); end = min(int(m.group(2)), len(data) - 1) if m.group(2) else len(data) - 1
            return self.answer(206, data[start:end + 1], headers=headers + [("Content-Range", "bytes %d-%d/%d" % (start, end, len(data)))])
        self.answer(200, data, headers=headers)

    def log_message(self, fmt, *args):
        sys.stderr.write("stand-in: %s %s\n" % (self.address_string(), fmt % args))


def ntp_time(t):
    return struct.pack("!II", int(t) + 2208988800, int((t % 1) * 2 ** 32))


def serve_ntp(port):
    udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    udp.bind(("127.0.0.1", port))
    while True:
        request, peer = udp.recvfrom(512)
        received = time.time()
        if len(request) < 48: continue
        # version 3, server mode (4), stratum 2; originate = the client's transmit time
        reply = bytes([0x1C, 2, 6, 0xEC]) + bytes(8) + b"LOCL" + ntp_time(received) + request[40:48] + ntp_time(received) + ntp_time(time.time())
        udp.sendto(reply, peer)


def serve(port, ntp_port):
    if not os.path.isfile(CERT): make_cert()
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    if ntp_port: threading.Thread(target=serve_ntp, args=(ntp_port,), daemon=True).start()
    print("stand-in: https://127.0.0.1:%d/ ntp udp %s" % (port, ntp_port or "off"), flush=True)
    server.serve_forever()


def product(target):
    """Copies product/ to target; each log line's [stamp] is moved to now, keeping the order."""
    source = os.path.join(HERE, "product")
    shutil.copytree(source, target, dirs_exist_ok=True)
    now = time.time()
    for folder, _, names in os.walk(os.path.join(target, "MilelixDesk", "log")):
        for name in names:
            path = os.path.join(folder, name)
            with open(path, encoding="utf-8") as f: lines = f.read().splitlines()
            out = []
            for i, line in enumerate(lines):
                stamp = time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(now - (len(lines) - i)))
                out.append(re.sub(r"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d", "[" + stamp, line))
            with open(path, "w", encoding="utf-8") as f: f.write("\n".join(out) + "\n")
    print(target)


if __name__ == "__main__":
    command = sys.argv[1] if len(sys.argv) > 1 else ""
    if command == "cert": make_cert()
    elif command == "serve": serve(int(sys.argv[2]) if len(sys.argv) > 2 else 8443, int(sys.argv[3]) if len(sys.argv) > 3 else 123)
    elif command == "product" and len(sys.argv) > 2: product(sys.argv[2])
    else: sys.exit(__doc__)
