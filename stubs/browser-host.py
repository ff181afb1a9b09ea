#!/usr/bin/env python3
"""Stands in for the browser's part of native messaging, which can't run here.

Starts the relay (bin/invoice_softoken_sign.exe) as the browser starts a native-messaging host,
writes one request as the browser does (4-byte little-endian length, then the UTF-8 JSON) and
prints the reply it reads back the same way.
Usage (a display is needed by softoken_signing.exe):
  xvfb-run -a python3 stubs/browser-host.py '{"action":"getVersion","nonce":"1","typeToken":"GET_VERSION_SIGN"}'
"""
import os, struct, subprocess, sys

bin_dir = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "bin")
request = sys.argv[1].encode("utf-8")
relay = subprocess.run(["mono", "invoice_softoken_sign.exe"], cwd=bin_dir, env=dict(os.environ, MONO_IOMAP="all"),
                       input=struct.pack("<I", len(request)) + request, stdout=subprocess.PIPE, check=True)
length = struct.unpack("<I", relay.stdout[:4])[0]
print(relay.stdout[4:4 + length].decode("utf-8"))
