#!/usr/bin/env python3
"""Sends one JSON-RPC request line to the service (or the app) on loopback and prints the answer.

    python3 examples/rpc.py [--port PORT] METHOD [JSON-PARAMS]
"""
import json
import socket
import sys

args = sys.argv[1:]
port = 47110
if args[:1] == ["--port"]:
    port, args = int(args[1]), args[2:]
request = {"jsonrpc": "2.0", "id": 1, "method": args[0]}
if len(args) > 1:
    request["params"] = json.loads(args[1])

with socket.create_connection(("127.0.0.1", port)) as connection:
    connection.sendall((json.dumps(request) + "\n").encode())
    answer = b""
    while not answer.endswith(b"\n"):
        chunk = connection.recv(65536)
        if not chunk:
            break
        answer += chunk
print(json.dumps(json.loads(answer), indent=2))
