#!/usr/bin/env python3
"""Stand-in for the Minecraft server (a game's server, not rebuilt here). It answers only the Server
List Ping: reads the handshake and the status request, sends the status JSON with players.max,
players.online and players.sample built from its arguments, then closes the connection.
Usage: mcserver.py PORT MAX [NAME ...]  (listens on 127.0.0.1)"""
import json, socket, sys


def varint(n):
    out = bytearray()
    while True:
        b, n = n & 0x7F, n >> 7
        out.append(b | (0x80 if n else 0))
        if not n:
            return bytes(out)


def read_varint(f):
    v = 0
    for shift in range(0, 35, 7):
        b = f.read(1)
        if not b:
            raise EOFError
        v |= (b[0] & 0x7F) << shift
        if not b[0] & 0x80:
            return v
    raise EOFError


def main():
    port, most, names = int(sys.argv[1]), int(sys.argv[2]), sys.argv[3:]
    status = json.dumps({"version": {"name": "stand-in", "protocol": -1}, "description": {"text": "stand-in"},
                         "players": {"max": most, "online": len(names),
                                     "sample": [{"name": n, "id": "00000000-0000-0000-0000-%012d" % i} for i, n in enumerate(names)]}}).encode()
    packet = varint(0) + varint(len(status)) + status
    with socket.create_server(("127.0.0.1", port)) as srv:
        while True:
            conn, _ = srv.accept()
            with conn, conn.makefile("rb") as f:
                try:
                    for _ in range(2):  # handshake, then status request
                        f.read(read_varint(f))
                    conn.sendall(varint(len(packet)) + packet)
                except (EOFError, OSError):
                    pass


if __name__ == "__main__":
    main()
