#!/usr/bin/env python3
"""Stand-in for the game's update server, which is not here.

Makes a release from a folder of game files and serves it on 127.0.0.1 with python's http.server:
  update-server.py GAME_DIR OUT_DIR PORT [--keep PATH]... [--host-ip IP]
OUT_DIR/manifest.txt is the signed list that Manifest.Download reads, and OUT_DIR/files/<sha256>.gz
each file gzipped, as Updater.DownloadOne reads it. The maker's private key is not here, so the list
is signed with a key that this stand-in makes each time, and the launcher refuses it:
"Die Signatur der Dateiliste stimmt nicht"."""
import argparse, base64, datetime, gzip, hashlib, os, subprocess, sys, tempfile

def main():
    a = argparse.ArgumentParser()
    a.add_argument("game_dir")
    a.add_argument("out_dir")
    a.add_argument("port")
    a.add_argument("--keep", action="append", default=[], help="a path, such as Config/Config.json, that the launcher never overwrites")
    a.add_argument("--host-ip", default="")
    args = a.parse_args()
    os.makedirs(os.path.join(args.out_dir, "files"), exist_ok=True)
    now = datetime.datetime.now()
    lines = ["SYRORIO-MANIFEST 1", "version 1", "release_version 1",
             "release_date " + now.strftime("%Y-%m-%d"), "release_time " + now.strftime("%H:%M"),
             "release_notes Stand-in release", "host_ip " + args.host_ip]
    for top, dirs, names in os.walk(args.game_dir):
        dirs.sort()
        for name in sorted(names):
            full = os.path.join(top, name)
            path = os.path.relpath(full, args.game_dir).replace(os.sep, "/")
            with open(full, "rb") as f:
                data = f.read()
            sha = hashlib.sha256(data).hexdigest()
            gz = os.path.join(args.out_dir, "files", sha + ".gz")
            with open(gz, "wb") as f:
                f.write(gzip.compress(data))
            keep = "1" if path in args.keep else "0"
            lines.append("\t".join(["f", sha, str(len(data)), str(os.path.getsize(gz)), keep, path]))
    body = ("\n".join(lines) + "\n").encode("utf-8")
    key = os.path.join(tempfile.mkdtemp(), "key.pem")
    subprocess.run(["openssl", "genpkey", "-algorithm", "RSA", "-pkeyopt", "rsa_keygen_bits:3072", "-out", key],
                   check=True, capture_output=True)
    sig = subprocess.run(["openssl", "dgst", "-sha256", "-sign", key], input=body, check=True, capture_output=True).stdout
    with open(os.path.join(args.out_dir, "manifest.txt"), "wb") as f:
        f.write(b"sig " + base64.b64encode(sig) + b"\n" + body)
    os.execvp(sys.executable, [sys.executable, "-m", "http.server", "--bind", "127.0.0.1", "--directory", args.out_dir, args.port])

main()
