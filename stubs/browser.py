#!/usr/bin/env python3
"""Stand-in for the browser (Chrome/Edge) that starts the native messaging host.

Usage: browser.py BRIDGE MESSAGE_JSON...
Starts BRIDGE, sends each message framed as the browser does (4-byte little-endian length, then
UTF-8 JSON), prints each reply in turn, then closes the bridge's stdin and waits for it to exit.
It never reads to the end of the bridge's output: an app the bridge started holds it open.
"""
import struct
import subprocess
import sys


def read_exact(stream, n):
    data = b""
    while len(data) < n:
        chunk = stream.read(n - len(data))
        if not chunk:
            return None
        data += chunk
    return data


def main():
    bridge = subprocess.Popen([sys.argv[1]], stdin=subprocess.PIPE, stdout=subprocess.PIPE)
    for message in sys.argv[2:]:
        body = message.encode("utf-8")
        bridge.stdin.write(struct.pack("<I", len(body)) + body)
        bridge.stdin.flush()
        head = read_exact(bridge.stdout, 4)
        reply = head and read_exact(bridge.stdout, struct.unpack("<I", head)[0])
        if reply is None:
            print("(the bridge ended the session)")
            break
        print(reply.decode("utf-8"), flush=True)
    bridge.stdin.close()
    return bridge.wait()


if __name__ == "__main__":
    sys.exit(main())
