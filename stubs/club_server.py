#!/usr/bin/env python3
"""Stand-in for the Atomic Bomberman Internet Club's servers, on 127.0.0.1 only.

Chat server on port 7896 (the protocol that bm95chat's Form1 speaks) and update server on
port 7895 (plain HTTP: ?vcheck=2&md5=X and ?download=2). Sign-in is a plain stand-in: the
accounts are name:password pairs on the command line. The games count belongs to the game's
own servers: here it comes from lines "games N" typed on standard input.

    python3 stubs/club_server.py [--update FILE] name:password [name:password ...]
"""
import argparse, hashlib, http.server, socketserver, struct, sys, threading

lock = threading.Lock()
clients = {}  # name -> socket of those signed in
games = 0


def packet(kind, data=b""):
    return struct.pack("<BBI", 0x01, kind, len(data)) + data


def send_all(data):
    for client in clients.values():
        try:
            client.sendall(data)
        except OSError:
            pass


class Chat(socketserver.BaseRequestHandler):
    def read(self, n):
        data = b""
        while len(data) < n:
            part = self.request.recv(n - len(data))
            if not part:
                raise ConnectionError
            data += part
        return data

    def read_packet(self):
        _, kind, size = struct.unpack("<BBI", self.read(6))
        return kind, self.read(size)

    def handle(self):
        name = None
        try:
            kind, data = self.read_packet()
            user, password = (data.split(b"\0") + [b"", b""])[:2]
            user = user.decode("latin-1")
            with lock:
                if kind != 0x01 or ACCOUNTS.get(user) != password.decode("utf-8", "replace"):
                    code = 0x00
                elif user in clients:
                    code = 0x02
                else:
                    code, name = 0x01, user
                    send_all(packet(0x02, name.encode("latin-1") + b"\0"))
                    clients[name] = self.request
                self.request.sendall(bytes([0x01, 0x01, code, 0, 0, 0]))
                if name:
                    everyone = b"".join(n.encode("latin-1") + b"\0" for n in clients)
                    self.request.sendall(packet(0x02, everyone) + packet(0x05, struct.pack("<I", games)))
            while name:
                kind, data = self.read_packet()
                text = data.split(b"\0")[0]
                if kind == 0x03 and text:
                    with lock:
                        send_all(packet(0x03, name.encode("latin-1") + b"\0" + text + b"\0"))
        except (ConnectionError, OSError, struct.error):
            pass
        finally:
            if name:
                with lock:
                    del clients[name]
                    send_all(packet(0x04, name.encode("latin-1") + b"\0"))


class Update(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = b"0"
        if UPDATE and "download=2" in self.path:
            body = UPDATE
        elif UPDATE and "vcheck=2" in self.path:
            body = b"0" if "md5=" + hashlib.md5(UPDATE).hexdigest() in self.path else b"1"
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


class Server(socketserver.ThreadingTCPServer):
    daemon_threads = allow_reuse_address = True


if __name__ == "__main__":
    args = argparse.ArgumentParser(description="Stand-in for the club's chat and update servers")
    args.add_argument("--update", help="the file served as the update")
    args.add_argument("accounts", nargs="*", help="name:password")
    args = args.parse_args()
    ACCOUNTS = dict(a.split(":", 1) for a in args.accounts)
    UPDATE = open(args.update, "rb").read() if args.update else None
    for port, handler in ((7896, Chat), (7895, Update)):
        threading.Thread(target=Server(("127.0.0.1", port), handler).serve_forever, daemon=True).start()
    print("club stand-in on 127.0.0.1: chat 7896, update 7895", flush=True)
    for line in sys.stdin:
        words = line.split()
        if len(words) == 2 and words[0] == "games" and words[1].isdigit():
            with lock:
                games = int(words[1])
                send_all(packet(0x05, struct.pack("<I", games)))
    threading.Event().wait()
