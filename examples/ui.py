#!/usr/bin/env python3
"""Plays the UI of `client app`: answers the host's ping, prints every notification, and sends one
request per line typed on standard input, printing its answer.

    python3 examples/ui.py [--port PORT]
    readyAsync [true]
    setProvidedUrlAsync ["https://127.0.0.1:8443/?idp=local&fingerprint=..."]
    loginCredentialsAsync ["alice", "alice-password"]
"""
import json
import socket
import sys
import threading

port = int(sys.argv[2]) if sys.argv[1:2] == ["--port"] else 47111
connection = socket.create_connection(("127.0.0.1", port))
lock = threading.Lock()


def send(message):
    with lock:
        connection.sendall((json.dumps(message) + "\n").encode())


def receive():
    for line in connection.makefile(encoding="utf-8"):
        message = json.loads(line)
        if message.get("method") == "ping":
            send({"jsonrpc": "2.0", "id": message["id"], "result": True})
        elif "method" in message:
            print("<-", message["method"], json.dumps(message.get("params")), flush=True)
        else:
            print("=", message.get("id"), json.dumps(message.get("result", message.get("error"))), flush=True)
    print("connection closed", flush=True)


threading.Thread(target=receive, daemon=True).start()
for number, line in enumerate(sys.stdin, 1):
    method, _, params = line.strip().partition(" ")
    if method:
        send({"jsonrpc": "2.0", "id": number, "method": method, "params": json.loads(params or "[]")})
