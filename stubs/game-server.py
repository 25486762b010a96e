#!/usr/bin/env python3
"""Stand-in for the game server (plain stand-in). The login port sends one handoff frame, as
PlayerRelay.PumpLogin and LoginHandoff.Rewrite read it (u16 opcode 32868, u16 length; payload u16
name length, the name 192.168.2.localhost, u16 port 26102, u16 0) and keeps the connection until
the client closes it; the game port echoes what it gets.
Usage: python3 stubs/game-server.py [HOST [LOGIN_PORT GAME_PORT]]   (default 127.0.0.1 23100 26102)"""
import socket, struct, sys, threading

host = sys.argv[1] if len(sys.argv) > 1 else "127.0.0.1"
login, game = (int(sys.argv[2]), int(sys.argv[3])) if len(sys.argv) > 3 else (23100, 26102)
name = b"192.168.2.localhost"
payload = struct.pack("<H", len(name)) + name + struct.pack("<HH", 26102, 0)
frame = struct.pack("<HH", 32868, len(payload)) + payload

def hand_off(client):
    with client:
        client.sendall(frame)
        while client.recv(65536):
            pass

def echo(client):
    with client:
        while data := client.recv(65536):
            client.sendall(data)

def serve(port, handle):
    listener = socket.create_server((host, port))
    while True:
        threading.Thread(target=handle, args=(listener.accept()[0],), daemon=True).start()

threading.Thread(target=serve, args=(login, hand_off), daemon=True).start()
serve(game, echo)
