"""Builds the bundled rhino_mcp wheel from src/rhino_mcp at build time (no download, no pip).

python3 make_wheel.py --version V --out DIR  ->  DIR/rhino_mcp-V-py3-none-any.whl
"""

import argparse
import base64
import hashlib
import os
import re
import zipfile


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("--version", required=True)
    parser.add_argument("--out", required=True)
    args = parser.parse_args()
    source = os.path.join(os.path.dirname(os.path.abspath(__file__)), "rhino_mcp")
    info = "rhino_mcp-%s.dist-info" % args.version
    files = {}
    for name in sorted(os.listdir(source)):
        if name.endswith(".py"):
            with open(os.path.join(source, name), "rb") as f:
                data = f.read()
            if name == "__init__.py":
                data = re.sub(rb'__version__ = "[^"]*"', b'__version__ = "%s"' % args.version.encode(), data)
            files["rhino_mcp/" + name] = data
    files[info + "/METADATA"] = ("Metadata-Version: 2.1\nName: rhino_mcp\nVersion: %s\n"
                                 "Summary: Rhino Elnerio MCP stdio server\n" % args.version).encode()
    files[info + "/WHEEL"] = b"Wheel-Version: 1.0\nGenerator: make_wheel\nRoot-Is-Purelib: true\nTag: py3-none-any\n"
    record = ""
    for name, data in files.items():
        digest = base64.urlsafe_b64encode(hashlib.sha256(data).digest()).rstrip(b"=").decode()
        record += "%s,sha256=%s,%d\n" % (name, digest, len(data))
    files[info + "/RECORD"] = (record + info + "/RECORD,,\n").encode()
    os.makedirs(args.out, exist_ok=True)
    for old in os.listdir(args.out):
        if old.endswith(".whl"):
            os.remove(os.path.join(args.out, old))
    with zipfile.ZipFile(os.path.join(args.out, "rhino_mcp-%s-py3-none-any.whl" % args.version), "w", zipfile.ZIP_DEFLATED) as wheel:
        for name, data in files.items():
            wheel.writestr(zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0)), data, zipfile.ZIP_DEFLATED)


if __name__ == "__main__":
    main()
