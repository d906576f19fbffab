#!/usr/bin/env python3
"""Stand-in for the website's API: accounts, device tokens, device sync and the cab's command queue.
Python 3 standard library only; state is kept in memory, accounts come from accounts.json beside this file.
Usage: python3 stubs/server.py [port]   (binds 127.0.0.1, port 8787 by default)"""
import json
import os
import secrets
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "accounts.json"), encoding="utf-8") as f:
    ACCOUNTS = {a["email"].lower(): a for a in json.load(f)}
SESSIONS = {}       # account token -> email
DEVICE_TOKENS = {}  # email -> device token
QUEUES = {}         # email -> commands not yet handed to the agent
LAST_STATUS = {}    # email -> the agent's last sync body
LOCK = threading.Lock()


def user(email):
    return {"name": ACCOUNTS[email]["name"], "email": ACCOUNTS[email]["email"]}


def login(token, body):
    account = ACCOUNTS.get(str(body.get("email", "")).strip().lower())
    if account is None or account["password"] != body.get("password"):
        return 401, {"error": "邮箱或密码错误"}
    token = secrets.token_hex(16)
    SESSIONS[token] = account["email"].lower()
    return 200, {"token": token, "user": user(SESSIONS[token])}


def me(token, body):
    return 200, {"user": user(SESSIONS[token])}


def logout(token, body):
    del SESSIONS[token]
    return 200, {}


def device_token(token, body):
    return 200, {"token": DEVICE_TOKENS.setdefault(SESSIONS[token], secrets.token_hex(16))}


def command(token, body):
    name = str(body.get("command", "")).strip()
    if not name:
        return 400, {"error": "缺少指令"}
    QUEUES.setdefault(SESSIONS[token], []).append(name)
    return 200, {}


def sync(token, body):
    email = next((e for e, t in DEVICE_TOKENS.items() if t == token), None)
    if email is None:
        return 401, {"error": "设备令牌无效，请重新登录"}
    LAST_STATUS[email] = body
    return 200, {"commands": QUEUES.pop(email, [])}


# (method, path) -> (handler, needs an account token)
ROUTES = {
    ("POST", "/api/account/login"): (login, False),
    ("GET", "/api/account/me"): (me, True),
    ("POST", "/api/account/logout"): (logout, True),
    ("GET", "/api/cab/device/token"): (device_token, True),
    ("POST", "/api/cab/command"): (command, True),
    ("POST", "/api/cab/device/sync"): (sync, False),
}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.handle_api("GET")

    def do_POST(self):
        self.handle_api("POST")

    def handle_api(self, method):
        route = ROUTES.get((method, self.path.split("?")[0]))
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            body = json.loads(raw.decode("utf-8-sig")) if raw.strip() else {}
        except ValueError:
            return self.reply(400, {"error": "请求格式不正确"})
        auth = self.headers.get("Authorization", "")
        token = auth[7:].strip() if auth.startswith("Bearer ") else ""
        with LOCK:
            if route is None:
                code, obj = 404, {"error": "接口不存在"}
            elif route[1] and token not in SESSIONS:
                code, obj = 401, {"error": "登录已失效，请重新登录"}
            else:
                code, obj = route[0](token, body if isinstance(body, dict) else {})
        self.reply(code, obj)

    def reply(self, code, obj):
        data = json.dumps(obj, ensure_ascii=False).encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, fmt, *args):
        sys.stderr.write("[server] " + (fmt % args) + "\n")


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8787
    print("website stand-in on http://127.0.0.1:%d" % port, flush=True)
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
