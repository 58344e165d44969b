#!/usr/bin/env python3
"""Packs the installer: builds src/ into Setup.exe, then writes [exe][zip of PAYLOAD_DIR][8-byte little-endian zip length].

Usage: python3 pack.py [PAYLOAD_DIR] [OUT_EXE]   (defaults: stubs/payload, out/Setup.exe)
The sample payload's node/node.exe is built from stubs/node.cs (mcs from mono-devel)."""
import io, os, struct, subprocess, sys, zipfile

root = os.path.dirname(os.path.abspath(__file__))
payload = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(root, "stubs", "payload"))
out = os.path.abspath(sys.argv[2] if len(sys.argv) > 2 else os.path.join(root, "out", "Setup.exe"))

subprocess.run(["dotnet", "build", "-c", "Release", "-nologo", "-v", "q", os.path.join(root, "src")], check=True)
exe = os.path.join(root, "src", "bin", "Release", "net48", "Setup.exe")
if payload == os.path.join(root, "stubs", "payload"):
    os.makedirs(os.path.join(payload, "node"), exist_ok=True)
    subprocess.run(["mcs", "-nologo", "-out:" + os.path.join(payload, "node", "node.exe"),
                    os.path.join(root, "stubs", "node.cs")], check=True)

buf = io.BytesIO()
with zipfile.ZipFile(buf, "w", zipfile.ZIP_DEFLATED) as z:
    for folder, dirs, files in os.walk(payload):
        dirs.sort()
        for name in sorted(files):
            full = os.path.join(folder, name)
            z.write(full, os.path.relpath(full, payload).replace(os.sep, "/"))
data = buf.getvalue()
os.makedirs(os.path.dirname(out), exist_ok=True)
with open(out, "wb") as o, open(exe, "rb") as f:
    o.write(f.read())
    o.write(data)
    o.write(struct.pack("<q", len(data)))
print(out)
