#!/usr/bin/env python3
"""Signs files with this project's test signing key (signing-key.xml, the stand-in for the
publisher's key): RSA, SHA-256, PKCS#1 v1.5, as LauncherState.VerifyStartupBytes, PatchCore.Verify
and OnlinePatch.Check check it against resources/trusted-public-key.xml. Writes FILE.sig.
Usage: python3 stubs/sign.py FILE [FILE ...]"""
import base64, hashlib, os, re, sys

key = open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "signing-key.xml")).read()
n, d = (int.from_bytes(base64.b64decode(re.search("<%s>(.*?)</%s>" % (name, name), key).group(1)), "big") for name in ("Modulus", "D"))
size = (n.bit_length() + 7) // 8
for path in sys.argv[1:]:
    # DigestInfo of SHA-256, then the digest, padded as PKCS#1 v1.5 block type 1.
    digest = bytes.fromhex("3031300d060960864801650304020105000420") + hashlib.sha256(open(path, "rb").read()).digest()
    block = b"\x00\x01" + b"\xff" * (size - len(digest) - 3) + b"\x00" + digest
    open(path + ".sig", "wb").write(pow(int.from_bytes(block, "big"), d, n).to_bytes(size, "big"))
