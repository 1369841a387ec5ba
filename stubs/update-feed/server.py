#!/usr/bin/env python3
"""STAND-IN for the FC Mod Hub update feed, for this machine alone (127.0.0.1 only).

The real feed and the real publisher key are not part of this project. This serves, over HTTPS with a
self-signed certificate for localhost:
  /updates/latest.json               the update manifest for FC Mod Hub 1.0.1, signed as
                                     src/Services/Updates/UpdateRelease.cs checks it
  /updates/FCModHub-1.0.1-Setup.exe  the stand-in installer the manifest names

publisher-key.pem is a TEST key committed for this stand-in only; src/UpdatePublisher.key is its public
half (base64 SubjectPublicKeyInfo), which the build embeds. cert.pem and tls-key.pem are made with the
openssl command on first start. --bad-signature serves the manifest with one signature byte changed.
Python 3 standard library plus the openssl command line. See README.md.
"""
import argparse, base64, hashlib, http.server, json, os, ssl, subprocess

HERE = os.path.dirname(os.path.abspath(__file__))
VERSION = "1.0.1"
INSTALLER = f"FCModHub-{VERSION}-Setup.exe"
CERT, TLS_KEY = os.path.join(HERE, "cert.pem"), os.path.join(HERE, "tls-key.pem")


def der_to_p1363(der):
    """ECDSA-Sig-Value ::= SEQUENCE { r INTEGER, s INTEGER } (DER) to raw r||s, 32 bytes each."""
    assert der[0] == 0x30
    pos = 3 if der[1] & 0x80 else 2  # a P-256 signature is under 128 bytes; allow the long form anyway
    out = b""
    for _ in range(2):
        assert der[pos] == 0x02
        length = der[pos + 1]
        out += der[pos + 2:pos + 2 + length].lstrip(b"\0").rjust(32, b"\0")
        pos += 2 + length
    return out


def manifest(bad_signature):
    with open(os.path.join(HERE, INSTALLER), "rb") as f:
        data = f.read()
    size, sha = len(data), hashlib.sha256(data).hexdigest()
    canonical = f"FC Mod Hub\n{VERSION}\n{INSTALLER}\n{size}\n{sha}\n".encode()
    der = subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(HERE, "publisher-key.pem")],
                         input=canonical, capture_output=True, check=True).stdout
    signature = bytearray(der_to_p1363(der))
    if bad_signature:
        signature[-1] ^= 1
    return json.dumps({"version": VERSION, "file": INSTALLER, "size": size, "sha256": sha,
                       "signature": base64.b64encode(bytes(signature)).decode()}).encode(), data


def ensure_certificate():
    if os.path.exists(CERT) and os.path.exists(TLS_KEY):
        return
    subprocess.run(["openssl", "req", "-x509", "-newkey", "ec", "-pkeyopt", "ec_paramgen_curve:P-256", "-nodes",
                    "-keyout", TLS_KEY, "-out", CERT, "-days", "3650", "-subj", "/CN=localhost",
                    "-addext", "subjectAltName=DNS:localhost,IP:127.0.0.1"], check=True, capture_output=True)
    print(f"made {CERT} (self-signed, CN/SAN localhost)", flush=True)


def main():
    parser = argparse.ArgumentParser(description="FC Mod Hub update feed stand-in (HTTPS on 127.0.0.1).")
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--bad-signature", action="store_true", help="serve a manifest whose signature fails")
    args = parser.parse_args()
    ensure_certificate()
    body, installer = manifest(args.bad_signature)
    files = {"/updates/latest.json": (body, "application/json"),
             f"/updates/{INSTALLER}": (installer, "application/octet-stream")}

    class Handler(http.server.BaseHTTPRequestHandler):
        def do_GET(self):
            content, kind = files.get(self.path.split("?")[0], (None, None))
            if content is None:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(content)))
            self.end_headers()
            self.wfile.write(content)

    server = http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(CERT, TLS_KEY)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"update feed: https://localhost:{args.port}/updates/latest.json"
          f" ({'BAD signature' if args.bad_signature else 'signed'} manifest for {VERSION}); Ctrl+C stops it", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
