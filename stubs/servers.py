#!/usr/bin/env python3
"""Stand-ins for Thumbtile's three servers, on 127.0.0.1 only (python3 standard library).

  /trial    stands in for the trial server TrialServer asks (TrialServer.Url)
  /license  stands in for the license server License asks (License.Url): it refuses every key
  /update   stands in for the update server Updates asks (Updates.Url), serving a signed installer

  python3 stubs/servers.py --state DIR [--port 0] [--version 9.9.9] [--seen DEVICE=2026-11-30T12:00:00Z ...]

Prints "listening on 127.0.0.1:PORT". DIR keeps trial.json and, with --version, the installer
Thumbtile-Setup-VERSION.exe (built with mcs, signed with osslsigncode by a code-signing certificate
"CN=Example Software, O=Example Software" made with openssl for the run). The file is read on each
download, so a test may change it to see it refused. Thumbtile takes it only from a signer this PC
trusts, as Windows trusts the vendor's: under Mono, `certmgr -add -c Trust DIR/signer.cer`.
"""
import argparse, datetime, json, os, subprocess, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

FMT = "%Y-%m-%dT%H:%M:%SZ"   # the form TrialServer.Date reads


def now():
    return datetime.datetime.now(datetime.timezone.utc).replace(microsecond=0)


def date(s):
    t = datetime.datetime.fromisoformat(s.replace("Z", "+00:00"))
    return (t if t.tzinfo else t.replace(tzinfo=datetime.timezone.utc)).astimezone(datetime.timezone.utc)


# ---- the trial server: per device, the first localFirst sent and when the device was first seen
class Trial:
    def __init__(self, state, seen):
        self.path, self.lock = os.path.join(state, "trial.json"), threading.Lock()
        self.devices = json.load(open(self.path)) if os.path.exists(self.path) else {}
        for dev, when in seen:
            self.devices.setdefault(dev.lower(), {})["seen"] = date(when).strftime(FMT)
        self.save()

    def save(self):
        with open(self.path, "w") as f:
            json.dump(self.devices, f, indent=1)

    def answer(self, req):
        dev = str(req.get("device") or "").lower()
        if not dev:
            return 400, {"error": "no device"}
        with self.lock:
            d = self.devices.setdefault(dev, {})
            d.setdefault("seen", now().strftime(FMT))
            try:
                d.setdefault("localFirst", date(req["localFirst"]).strftime(FMT))
            except (KeyError, TypeError, ValueError):
                pass
            self.save()
            first = min(date(v) for k, v in d.items() if k in ("seen", "localFirst"))
        return 200, {"first": first.strftime(FMT), "now": now().strftime(FMT)}


# ---- the license server: it never activates
def license_answer(req):
    if req.get("action") == "deactivate":
        return 200, {"ok": False, "revoked": False, "error": "This PC has no activation on the license server."}
    return 200, {"ok": False, "revoked": False,
                 "error": "This key is not valid. Check it against your receipt email, or contact support."}


# ---- the update server: the newest version it holds, and that version's signed installer
def build_installer(state, version):
    exe = os.path.join(state, "Thumbtile-Setup-%s.exe" % version)
    src, plain = os.path.join(state, "setup.cs"), os.path.join(state, "setup-unsigned.exe")
    key, cert, der = (os.path.join(state, "signer." + x) for x in ("key", "pem", "cer"))
    with open(src, "w") as f:
        f.write('class Setup { static void Main(string[] a) { System.Console.WriteLine("Thumbtile %s setup " + string.Join(" ", a)); } }\n' % version)
    for cmd in (["mcs", "-out:" + plain, src],
                ["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-keyout", key, "-out", cert,
                 "-subj", "/CN=Example Software/O=Example Software",
                 "-addext", "keyUsage=digitalSignature", "-addext", "extendedKeyUsage=codeSigning"],
                ["openssl", "x509", "-in", cert, "-outform", "der", "-out", der],
                ["osslsigncode", "sign", "-certs", cert, "-key", key, "-h", "sha256", "-n", "Thumbtile",
                 "-in", plain, "-out", exe + ".new"]):
        subprocess.run(cmd, check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    os.replace(exe + ".new", exe)
    return exe


class Handler(BaseHTTPRequestHandler):
    def send(self, code, body, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(code)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        try:
            req = json.loads(self.rfile.read(int(self.headers.get("Content-Length") or 0)) or b"{}")
        except ValueError:
            return self.send(400, {"error": "not JSON"})
        if self.path == "/trial":
            return self.send(*self.server.trial.answer(req))
        if self.path == "/license":
            return self.send(*license_answer(req))
        self.send(404, {"error": "no such place"})

    def do_GET(self):
        exe, version = self.server.installer, self.server.version
        if self.path.split("?")[0] == "/update":
            if not exe:
                return self.send(404, {"error": "no version held"})
            return self.send(200, {"version": version, "url": "/update/" + os.path.basename(exe)})
        if exe and self.path == "/update/" + os.path.basename(exe):
            with open(exe, "rb") as f:
                return self.send(200, f.read(), "application/octet-stream")
        self.send(404, {"error": "no such place"})

    def log_message(self, fmt, *args):
        print("%s %s" % (now().strftime(FMT), fmt % args), flush=True)


def main():
    p = argparse.ArgumentParser(description="Thumbtile's trial, license and update server stand-ins")
    p.add_argument("--port", type=int, default=0, help="0 picks a free one")
    p.add_argument("--state", required=True, help="folder for trial.json and the installer")
    p.add_argument("--version", help="the version the update server holds (none: it holds nothing)")
    p.add_argument("--seen", action="append", default=[], metavar="DEVICE=ISODATE",
                   help="the trial server first saw DEVICE at ISODATE")
    a = p.parse_args()
    os.makedirs(a.state, exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", a.port), Handler)
    server.trial = Trial(a.state, [s.split("=", 1) for s in a.seen])
    server.version = a.version
    server.installer = build_installer(a.state, a.version) if a.version else None
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
