#!/usr/bin/env python3
"""Stand-in for the publisher's update download folder (read by UpdateChecker, Updates tab).

Writes release.json ({"version", "sizes": {suffix: bytes}}), SHA256SUMS ("<sha256>  <file>") and a
stand-in installer per platform (a small text file, not a real package) into FOLDER, for a version
newer than the program's. With --serve PORT it then serves FOLDER on loopback with Python's
http.server (0 = any free port) and prints the address to type into the Updates tab.

Usage: python3 stubs/update-feed/make_feed.py FOLDER [--version 1.1.0] [--serve PORT]
"""
import argparse
import functools
import hashlib
import json
import os
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

SUFFIXES = ("linux-x64.deb", "win-x64.exe", "osx-arm64.dmg", "osx-x64.dmg")


def make_feed(folder, version):
    os.makedirs(folder, exist_ok=True)
    sizes, sums = {}, []
    for suffix in SUFFIXES:
        name = f"pelnotro-agents-hub-native-{version}-{suffix}"
        data = f"Stand-in PELNOTRO Agents Hub {version} installer ({suffix}); not a real package.\n".encode()
        with open(os.path.join(folder, name), "wb") as file:
            file.write(data)
        sizes[suffix] = len(data)
        sums.append(f"{hashlib.sha256(data).hexdigest()}  {name}\n")
    with open(os.path.join(folder, "release.json"), "w") as file:
        json.dump({"version": version, "sizes": sizes}, file, indent=2)
    with open(os.path.join(folder, "SHA256SUMS"), "w") as file:
        file.writelines(sums)


def main():
    parser = argparse.ArgumentParser(description="Make (and serve) a stand-in update feed.")
    parser.add_argument("folder")
    parser.add_argument("--version", default="1.1.0")
    parser.add_argument("--serve", type=int, metavar="PORT")
    args = parser.parse_args()
    make_feed(args.folder, args.version)
    print(f"Update feed for version {args.version} written to {args.folder}", flush=True)
    if args.serve is not None:
        handler = functools.partial(SimpleHTTPRequestHandler, directory=args.folder)
        server = ThreadingHTTPServer(("127.0.0.1", args.serve), handler)
        # Port 0 takes any free port; the address printed is the one to type into the Updates tab.
        print(f"Update feed serving on http://127.0.0.1:{server.server_address[1]}/", flush=True)
        try:
            server.serve_forever()
        except KeyboardInterrupt:
            pass


if __name__ == "__main__":
    main()
