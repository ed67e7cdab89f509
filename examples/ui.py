#!/usr/bin/env python3
"""Plays the UI of `client app`: answers the host's ping, prints every notification, and sends one
request per line typed on standard input, printing its answer. With --browser USER:PASSWORD it also
plays the browser of a SAML sign-in: it opens the link of `sendSamlLink` as that user and hands the
client's own URL that the identity provider answers with to `setMimeUrlAsync`.

    python3 examples/ui.py [--port PORT] [--browser USER:PASSWORD]
    readyAsync [true]
    setProvidedUrlAsync ["https://127.0.0.1:8443/?idp=local&fingerprint=..."]
    loginCredentialsAsync ["alice", "alice-password"]
"""
import http.client
import json
import socket
import ssl
import sys
import threading
import urllib.parse

options = dict(zip(sys.argv[1::2], sys.argv[2::2]))
port = int(options.get("--port", 47111))
connection = socket.create_connection(("127.0.0.1", port))
lock = threading.Lock()
requests = iter(range(1_000_000, 2_000_000))


def browse(link):
    """Signs in at the identity provider's page (the stand-in on loopback, its own CA not checked)."""
    user, _, password = options["--browser"].partition(":")
    url = urllib.parse.urlsplit(link)
    page = http.client.HTTPSConnection(url.hostname, url.port, context=ssl._create_unverified_context())
    page.request("GET", url.path + "?" + url.query + "&" + urllib.parse.urlencode({"username": user, "password": password}))
    answer = page.getresponse()
    print("browser:", answer.status, answer.getheader("Location") or answer.read().decode(), flush=True)
    if answer.getheader("Location"):
        send({"jsonrpc": "2.0", "id": next(requests), "method": "setMimeUrlAsync", "params": [answer.getheader("Location"), True]})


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
            if message["method"] == "sendSamlLink" and "--browser" in options:
                threading.Thread(target=browse, args=(message["params"][0],)).start()
        else:
            print("=", message.get("id"), json.dumps(message.get("result", message.get("error"))), flush=True)
    print("connection closed", flush=True)


threading.Thread(target=receive, daemon=True).start()
for number, line in enumerate(sys.stdin, 1):
    method, _, params = line.strip().partition(" ")
    if method:
        send({"jsonrpc": "2.0", "id": number, "method": method, "params": json.loads(params or "[]")})
