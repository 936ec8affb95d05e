#!/usr/bin/env python3
"""Stand-in for the publisher's update download folder (read by UpdateChecker, Updates tab).

Writes release.json ({"version", "sizes": {suffix: bytes}}), SHA256SUMS ("<sha256>  <file>") and a
stand-in installer per platform (a small text file, not a real package) into FOLDER, for a version
newer than the program's. With --serve PORT it then serves FOLDER on loopback with Python's
http.server; type http://127.0.0.1:PORT/ into the Updates tab.

Usage: python3 stubs/update-feed/make_feed.py FOLDER [--version 1.1.0] [--serve PORT]
"""
import argparse
import hashlib
import json
import os
import sys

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
        print(f"Type http://127.0.0.1:{args.serve}/ into the Updates tab.", flush=True)
        os.execvp(sys.executable, [sys.executable, "-m", "http.server", "--bind", "127.0.0.1",
                                   "--directory", args.folder, str(args.serve)])


if __name__ == "__main__":
    main()
