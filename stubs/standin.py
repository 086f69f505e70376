#!/usr/bin/env python3
"""Stand-in for the hosts the launcher calls, none of which can be had here.

It is one local HTTP proxy (HTTPS_PROXY / HTTP_PROXY point at it): CONNECT tunnels to the https hosts end in TLS here,
with a self-signed certificate made at start (openssl; the hosts as subject alternative names; SSL_CERT_FILE points at
it); plain proxy requests (http) are answered too, and the log names each request's scheme. Every answer is computed
from the data file (re-read on each request, so a tester can edit it while it runs) and from the request:

  game-portal.example  /api/server.php, /api/summary.php, /api/voice_status.php   (server panel, players, voice)
  discord.com          /api/guilds/<id>/widget.json                              (Discord members online)
  game-server.example  /api/event_weekend.php, /api/get_events.php               (events window)
  portal.example       /api/login.php, whoami.php, logout.php, character_list.php, character_viewer.php
                       (answered after the character's delay_seconds), send_chat_message.php, command.php,
                       bank_swap.php                                              (player portal)
  updates.example      /update/launcher/, /update/client/, .../files/<path>, /update/changelog.txt

Portal sessions and what the portal was told live in <state>/portal.json, so they outlive a restart of either side.
Usage: standin.py [--port N (0: any free port)] [--data FILE] [--cert FILE] [--state DIR]
"""
import argparse
import hashlib
import http.server
import json
import os
import secrets
import socketserver
import ssl
import subprocess
import sys
import threading
import time
import urllib.parse
from datetime import datetime, timezone

HOSTS = ["game-portal.example", "portal.example", "game-server.example", "discord.com", "updates.example"]
HERE = os.path.dirname(os.path.abspath(__file__))
STARTED = time.time()
LOCK = threading.Lock()
ARGS = None


def log(message):
    print(f"[{datetime.now():%Y-%m-%d %H:%M:%S}] {message}", flush=True)


def load_data():
    with open(ARGS.data, encoding="utf-8") as f:
        return json.load(f)


def load_state():
    try:
        with open(os.path.join(ARGS.state, "portal.json"), encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return {"sessions": {}, "characters": {}}


def save_state(state):
    path = os.path.join(ARGS.state, "portal.json")
    with open(path + ".tmp", "w", encoding="utf-8") as f:
        json.dump(state, f, ensure_ascii=False, indent=1)
    os.replace(path + ".tmp", path)


def make_certificate(cert):
    key = os.path.splitext(cert)[0] + ".key"
    os.makedirs(os.path.dirname(os.path.abspath(cert)), exist_ok=True)
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "30", "-keyout", key,
                    "-out", cert, "-subj", "/CN=Qualarex stand-in",
                    "-addext", "subjectAltName=" + ",".join("DNS:" + h for h in HOSTS)],
                   check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    context.load_cert_chain(cert, key)
    return context


class Reply(Exception):
    def __init__(self, status, body, headers=None):
        super().__init__(status)
        self.status, self.body, self.headers = status, body, headers or {}


# ---------- game portal, Discord, events ----------

def uptime_text():
    seconds = int(time.time() - STARTED)
    return f"{seconds // 86400}:{seconds // 3600 % 24:02}:{seconds // 60 % 60:02}:{seconds % 60:02}"


def server_php(data, query):
    server, players = data["server"], data["players"]
    online = server.get("online", True)
    return {
        "ServerName": server["name"] if online else "Offline",
        "Uptime": uptime_text() if online else "Offline",
        "UptimeUsecs": int((time.time() - STARTED) * 1_000_000) if online else 0,
        "ClientCount": len(players) if online else 0,
        "GameCount": server.get("games", 0) if online else 0,
        "LobbyCount": server.get("lobbies", 0) if online else 0,
        "BBGlobalEXPMultiplier": server.get("exp", 1),
        "ServerGlobalDropRateMultiplier": server.get("drop", 1),
        "EXP": f"{server.get('exp', 1):g}x",
        "Drop": f"{server.get('drop', 1):g}x",
        "ServerTimeUnixMs": int(time.time() * 1000),
    }


def summary_php(data, query):
    online = data["server"].get("online", True)
    clients = [{"Name": p["name"], "Level": p["level"], "Class": p["class"], "SectionID": p["section_id"]}
               for p in data["players"]] if online else []
    return {"Server": {"ServerName": data["server"]["name"] if online else "Offline"}, "Clients": clients}


def voice_status_php(data, query):
    if data["voice"].get("online", True):
        return {"status": "online"}
    raise Reply(503, {"status": "offline"})


def widget_json(data, guild):
    discord = data["discord"]
    return {"id": guild, "name": discord["name"], "instant_invite": discord.get("invite"),
            "presence_count": discord.get("members_online", 0)}


# ---------- player portal ----------

def find_account(data, username):
    return next((a for a in data["portal"]["accounts"] if a["username"].lower() == (username or "").lower()), None)


def session_of(handler, state):
    cookie = handler.headers.get("Cookie", "")
    for part in cookie.split(";"):
        name, _, value = part.strip().partition("=")
        if name == "PHPSESSID" and value in state["sessions"]:
            return value, state["sessions"][value]
    raise Reply(401, {"success": False, "authenticated": False, "error": "Не авторизован"})


def own_character(data, session, name):
    account = find_account(data, session["username"])
    character = next((c for c in account["characters"] if c["name"] == name), None)
    if character is None:
        raise Reply(404, {"success": False, "error": "Персонаж не найден на этом аккаунте"})
    if not character.get("online"):
        raise Reply(409, {"success": False, "error": "Персонаж не в игре"})
    return character


def portal(handler, data, path, query, body):
    with LOCK:
        state = load_state()
        if path == "/api/login.php" and handler.command == "POST":
            account = find_account(data, body.get("username"))
            if account is None or account["password"] != body.get("password"):
                log(f"PORTAL login refused for {body.get('username')!r}")
                raise Reply(401, {"success": False, "error": "Неверный логин или пароль"})
            sid, csrf = secrets.token_hex(16), secrets.token_hex(16)
            state["sessions"][sid] = {"username": account["username"], "csrf": csrf, "created": time.time()}
            save_state(state)
            log(f"PORTAL login {account['username']} (session {sid[:8]}…)")
            return 200, {"success": True}, {"Set-Cookie": f"PHPSESSID={sid}; path=/; HttpOnly"}

        sid, session = session_of(handler, state)
        account = find_account(data, session["username"])
        if handler.command == "POST" and handler.headers.get("X-CSRF-Token") != session["csrf"]:
            raise Reply(403, {"success": False, "error": "Неверный CSRF-токен"})

        if path == "/api/whoami.php":
            return 200, {"success": True, "authenticated": True, "csrf_token": session["csrf"],
                         "user": {"username": account["username"], "display_name": account.get("display_name", ""),
                                  "account_id": account["account_id"], "is_admin": account.get("is_admin", False),
                                  "language": account.get("language", "ru"),
                                  "total_play_time_hours": sum(c.get("play_time_hours", 0) for c in account["characters"])},
                         "modules": data["portal"].get("modules", {})}, {}
        if path == "/api/logout.php":
            del state["sessions"][sid]
            save_state(state)
            log(f"PORTAL logout {account['username']}")
            return 200, {"success": True}, {}
        if path == "/api/character_list.php":
            return 200, {"success": True, "characters": [
                {k: c.get(k) for k in ("slot", "name", "class", "level", "section_id", "online")}
                for c in account["characters"]]}, {}
        if path == "/api/character_viewer.php":
            slot = int((query.get("slot") or ["-1"])[0])
            character = next((c for c in account["characters"] if c["slot"] == slot), None)
            if character is None:
                raise Reply(404, {"success": False, "error": "Нет персонажа в этом слоте"})
            return 200, {"success": True, "character": character}, {}

        kinds = {"/api/send_chat_message.php": "message", "/api/command.php": "command", "/api/bank_swap.php": "bank"}
        if path not in kinds or handler.command != "POST":
            raise Reply(404, {"success": False, "error": "Not found"})
        kind = kinds[path]
        character = own_character(data, session, body.get("character_name"))
        told = state["characters"].setdefault(character["name"], {"messages": [], "commands": [], "bank": -1, "last": 0})
        interval = data["portal"].get("min_interval_seconds", 1.5)
        if time.time() - told["last"] < interval:
            raise Reply(429, {"success": False, "error": f"Не чаще одного раза в {interval:g} сек."})
        if kind == "message":
            text = str(body.get("message", "")).strip()
            if not text or len(text) > 64:
                raise Reply(400, {"success": False, "error": "Сообщение пустое или длиннее 64 символов"})
            told["messages"].append(text)
            reply = "Сообщение отправлено в игру"
        elif kind == "command":
            text = str(body.get("command", "")).strip()
            if not text.startswith("/"):
                raise Reply(400, {"success": False, "error": "Команда должна начинаться с /"})
            told["commands"].append(text)
            reply = f"Команда {text} выполнена"
        else:
            index = body.get("target_bank_index")
            if not isinstance(index, int) or not -1 <= index < character.get("banks", 4):
                raise Reply(400, {"success": False, "error": "Нет такого банка"})
            told["bank"] = index
            reply = "Открыт общий банк" if index == -1 else f"Открыт банк {index + 1}"
        told["last"] = time.time()
        save_state(state)
        log(f"PORTAL {character['name']}: {kind} {body.get('message') or body.get('command') or body.get('target_bank_index')!r}"
            f" -> messages={told['messages']} commands={told['commands']} bank={told['bank']}")
        return 200, {"success": True, "message": reply}, {}


# ---------- update server ----------

def update_folder(data, kind):
    return os.path.join(os.path.dirname(os.path.abspath(ARGS.data)), data["updates"]["folder"], kind)


def manifest(data, kind):
    root = update_folder(data, kind)
    files = []
    for folder, dirs, names in os.walk(root):
        dirs[:] = sorted(d for d in dirs if not d.startswith("."))
        for name in sorted(n for n in names if not n.startswith(".")):
            full = os.path.join(folder, name)
            with open(full, "rb") as f:
                digest = hashlib.sha256(f.read()).hexdigest()
            files.append({"path": os.path.relpath(full, root).replace(os.sep, "/"), "sha256": digest,
                          "size": os.path.getsize(full)})
    return {"version": data["updates"][kind + "_version"],
            "published": datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%SZ"),
            "baseUrl": f"https://updates.example/update/{kind}/files/", "files": files}


def update_file(data, kind, relative):
    root = os.path.realpath(update_folder(data, kind))
    full = os.path.realpath(os.path.join(root, urllib.parse.unquote(relative)))
    if not full.startswith(root + os.sep) or not os.path.isfile(full):
        raise Reply(404, {"error": "Not found"})
    with open(full, "rb") as f:
        return f.read()


# ---------- the proxy ----------

class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    tunnel_host = None

    def log_message(self, format, *args):
        pass

    def do_CONNECT(self):
        self.tunnel_host = self.path.split(":")[0]
        self.send_response(200, "Connection Established")
        self.end_headers()
        self.connection = CONTEXT.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = socketserver._SocketWriter(self.connection)
        self.close_connection = False

    def do_GET(self):
        self.answer()

    def do_POST(self):
        self.answer()

    def answer(self):
        url = urllib.parse.urlsplit(self.path)
        host = (url.hostname or self.tunnel_host or self.headers.get("Host", "")).split(":")[0]
        path, query = url.path, urllib.parse.parse_qs(url.query)
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        status, body, headers = 404, {"error": "Not found"}, {}
        try:
            data = load_data()
            body_json = json.loads(raw or b"{}") if self.command == "POST" else {}
            if host == "game-portal.example" and path in GAME_PORTAL:
                status, body = 200, GAME_PORTAL[path](data, query)
            elif host == "game-server.example" and path == "/api/event_weekend.php":
                status, body = 200, data["weekend_event"]
            elif host == "game-server.example" and path == "/api/get_events.php":
                status, body = 200, data["events"]
            elif host == "discord.com" and path.startswith("/api/guilds/") and path.endswith("/widget.json"):
                status, body = 200, widget_json(data, path.split("/")[3])
            elif host == "portal.example" and path.startswith("/api/"):
                status, body, headers = portal(self, data, path, query, body_json)
                time.sleep(body.get("character", {}).get("delay_seconds", 0))  # a slow answer, outside the portal's lock
            elif host == "updates.example" and path == "/update/changelog.txt" and data["updates"].get("changelog"):
                status, body = 200, data["updates"]["changelog"]
            elif host == "updates.example" and path in ("/update/launcher/", "/update/client/"):
                status, body = 200, manifest(data, path.split("/")[2])
            elif host == "updates.example" and path.startswith(("/update/launcher/files/", "/update/client/files/")):
                kind = path.split("/")[2]
                status, body = 200, update_file(data, kind, path[len(f"/update/{kind}/files/"):])
        except Reply as reply:
            status, body, headers = reply.status, reply.body, reply.headers
        except (ValueError, KeyError, TypeError) as error:
            status, body = 400, {"success": False, "error": f"Некорректный запрос: {error}"}
        log(f"{self.command} {'https' if self.tunnel_host else 'http'}://{host}{path}{'?' + url.query if url.query else ''} -> {status}")
        if isinstance(body, bytes):
            content, kind = body, "application/octet-stream"
        elif isinstance(body, str):
            content, kind = body.encode("utf-8"), "text/plain; charset=utf-8"
        else:
            content, kind = json.dumps(body, ensure_ascii=False).encode("utf-8"), "application/json; charset=utf-8"
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(content)))
        for name, value in headers.items():
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(content)


GAME_PORTAL = {"/api/server.php": server_php, "/api/summary.php": summary_php, "/api/voice_status.php": voice_status_php}


def main():
    global ARGS, CONTEXT
    parser = argparse.ArgumentParser(description="Stand-in for the launcher's servers (an HTTP proxy).")
    parser.add_argument("--port", type=int, default=8899)
    parser.add_argument("--data", default=os.path.join(HERE, "standin.json"))
    parser.add_argument("--cert", default=os.path.join(HERE, "run", "standin-cert.pem"))
    parser.add_argument("--state", default=os.path.join(HERE, "run"))
    ARGS = parser.parse_args()
    os.makedirs(ARGS.state, exist_ok=True)
    CONTEXT = make_certificate(ARGS.cert)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", ARGS.port), Handler)
    server.daemon_threads = True
    print(f"LISTENING {server.server_address[1]}", flush=True)
    log(f"stand-in on 127.0.0.1:{server.server_address[1]}, data {ARGS.data}, certificate {ARGS.cert}")
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    sys.exit(main())
