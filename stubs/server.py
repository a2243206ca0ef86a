#!/usr/bin/env python3
"""Stand-in for the service's API server (https://entry.service-host.example and the other hosts
of the service that the program calls), which cannot be had here. HTTPS on 127.0.0.1:443 with the
certificate that stubs/setup.sh makes; accounts, sessions, devices, subscriptions and the
published release live in memory and every reply is made from them. It stands in for billing too:
a subscription is unpaid until a test's own call to POST /api/v1/stand-in/subscription makes it
active. The other stand-in/ routes let tests publish a release and get a redirect or an oversized
reply.
It also accepts TCP on the VPN server's probe address 203.0.113.10:22, which stubs/setup.sh puts
on this machine's loopback, so that the server check measures a real connect.

Start: python3 stubs/server.py        Stop: Ctrl+C, or kill its process.
"""
import base64, hashlib, json, os, re, secrets, socket, ssl, threading, time
from urllib.parse import parse_qs, urlsplit
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STATE = os.path.join(os.environ.get("TMPDIR", "/tmp"), "bravaro-stand-in")
LOCK = threading.Lock()
ACCOUNTS, SESSIONS, SPEED = {}, {}, {}
RELEASE = {"version_name": "0.7.6", "download_url": "https://www.tunnel-app.example/#download-windows"}
DEVICE = re.compile(r"^[a-f0-9]{32}$")


class Refused(Exception):
    def __init__(self, status, message):
        self.status, self.message = status, message


def key():
    return base64.b64encode(secrets.token_bytes(32)).decode()


def view(account):
    """An account as "me" returns it: no token."""
    return {"user": {"id": account["id"], "email": account["email"]}, "subscription": dict(account["subscription"]),
            "plan": dict(account["plan"])}


def session(account):
    token = secrets.token_urlsafe(32)
    SESSIONS[token] = {"email": account["email"], "expires": int(time.time()) + 30 * 86400}
    return dict(view(account), token=token, token_expires_at=SESSIONS[token]["expires"])


def active(account):
    return account["subscription"]["active"] and account["subscription"]["expires_at"] > time.time()


def device_rows(account):
    rows = [dict(d) for d in account["devices"].values()]
    return {"devices": rows, "blocked_devices": [d for d in rows if d["blocked"]], "device_count": len(rows),
            "device_limit": account["plan"]["device_limit"]}


def server_load():
    """This machine's own load stands in for the VPN server's."""
    memory = dict(line.split(":", 1) for line in open("/proc/meminfo"))
    total, free = (int(memory[k].split()[0]) for k in ("MemTotal", "MemAvailable"))
    return {"id": "nl", "available": True, "probe_host": "203.0.113.10", "probe_port": 22,
            "cpu_percent": round(min(100.0, os.getloadavg()[0] * 100 / os.cpu_count()), 1),
            "memory_percent": round(100.0 * (total - free) / total, 1)}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def reply(self, status, body=None, kind="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body or {}).encode()
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        if data and self.command != "HEAD":
            self.wfile.write(data)

    def account(self):
        token = self.headers.get("Authorization", "")[len("Bearer "):]
        found = SESSIONS.get(token)
        if not found or found["expires"] <= time.time():
            raise Refused(401, "Сессия истекла.")
        return ACCOUNTS[found["email"]], token

    def do_GET(self):
        self.handle_route(None)

    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        try:
            body = json.loads(self.rfile.read(length) or b"{}")
        except ValueError:
            return self.reply(400, {"error": {"message": "Неверный запрос."}})
        self.handle_route(body if isinstance(body, dict) else {})

    def handle_route(self, body):
        route, query = urlsplit(self.path).path, parse_qs(urlsplit(self.path).query)
        if route == "/api/v1/stand-in/reply":
            if "location" in query:
                self.send_response(302)
                self.send_header("Location", query["location"][0])
                self.send_header("Content-Length", "0")
                return self.end_headers()
            return self.reply(200, {"padding": "x" * int(query.get("size", ["0"])[0])})
        try:
            with LOCK:
                if route == "/api/v1/health":
                    return self.reply(204, b"")
                if route == "/api/v1/vpn/speed-test":
                    account, _ = self.account()
                    recent = [t for t in SPEED.get(account["email"], []) if t > time.time() - 60]
                    if len(recent) >= 2 or not active(account):
                        raise Refused(429 if active(account) else 403, "Тест недоступен.")
                    SPEED[account["email"]] = recent + [time.time()]
                    return self.reply(200, secrets.token_bytes(2097152), "application/octet-stream")
                result = self.route(route, body)
            self.reply(200, result)
        except Refused as refused:
            self.reply(refused.status, {"error": {"message": refused.message}})

    def route(self, route, body):
        name = route[len("/api/v1/"):] if route.startswith("/api/v1/") else ""
        post = body is not None
        if name in ("login", "register") and post:
            email, password = str(body.get("email", "")).strip().lower(), str(body.get("password", ""))
            if name == "register":
                if "@" not in email or not 6 <= len(password) <= 256:
                    raise Refused(422, "Укажи почту и пароль от 6 до 256 символов.")
                if email in ACCOUNTS:
                    raise Refused(409, "Аккаунт с этой почтой уже есть. Войди в него.")
                ACCOUNTS[email] = {"id": secrets.token_hex(8), "email": email, "devices": {}, "plan": {"id": "", "device_limit": 0},
                                   "password": hashlib.sha256(password.encode()).hexdigest(),
                                   "subscription": {"active": False, "expires_at": 0}}
            account = ACCOUNTS.get(email)
            if not account or account["password"] != hashlib.sha256(password.encode()).hexdigest():
                raise Refused(403, "Неверная почта или пароль.")
            return session(account)
        if name == "stand-in/subscription" and post:
            account = ACCOUNTS.get(str(body.get("email", "")).lower())
            if not account:
                raise Refused(404, "No such account.")
            days = int(body.get("days", 30))
            account["subscription"] = {"active": days > 0, "expires_at": int(time.time()) + days * 86400}
            account["plan"] = {"id": "two", "device_limit": int(body.get("device_limit", 2))}
            return view(account)
        if name == "stand-in/release" and post:
            RELEASE.clear()
            RELEASE.update(body)
            return {"release": RELEASE}
        if name == "app/windows" and not post:
            return {"release": RELEASE}
        account, token = self.account()
        if name == "me" and not post:
            return view(account)
        if name == "logout" and post:
            SESSIONS.pop(token, None)
            return {}
        if name == "vpn/servers" and not post:
            return {"servers": [server_load()]}
        if name == "vpn/devices" and not post:
            return device_rows(account)
        device_id = str(body.get("device_id", "")) if post else ""
        if name == "vpn/config" and post:
            if not DEVICE.match(device_id):
                raise Refused(422, "Неверное устройство.")
            if not active(account):
                raise Refused(403, "Нет активной подписки.")
            device = account["devices"].get(device_id)
            if device and device["blocked"]:
                raise Refused(403, "Доступ устройства отозван.")
            if not device:
                if len(account["devices"]) >= account["plan"]["device_limit"]:
                    raise Refused(403, "Все места тарифа заняты. Освободи место в списке устройств.")
                device = account["devices"][device_id] = {"device_id": device_id, "name": "", "os": "Windows", "blocked": False,
                                                          "last_login_at": int(time.time()), "address": len(account["devices"]) + 2}
            device["last_used_at"] = int(time.time())
            config = "\n".join(["[Interface]", "PrivateKey = " + key(), "Address = 10.8.0.%d/32" % device["address"], "DNS = 10.8.0.1",
                                "Jc = 4", "Jmin = 40", "Jmax = 70", "[Peer]", "PublicKey = " + key(), "PresharedKey = " + key(),
                                "AllowedIPs = 0.0.0.0/0, ::/0", "Endpoint = 203.0.113.10:51820", "PersistentKeepalive = 25", ""])
            return {"country": "nl", "device_id": device_id, "expires_at": account["subscription"]["expires_at"], "config": config}
        if name in ("vpn/device-name", "vpn/remove-device") and post:
            device = account["devices"].get(device_id)
            if not device:
                raise Refused(404, "Устройство не найдено.")
            if name == "vpn/device-name":
                device["name"] = str(body.get("name", ""))[:40]
            elif device["blocked"]:
                del account["devices"][device_id]   # restored: the place frees and the next sign-in adds it anew
            else:
                device["blocked"] = True
            return device_rows(account)
        raise Refused(404, "Неизвестный запрос.")


def probe_listener():
    """Accepts and closes TCP connections on the VPN server's probe port."""
    listener = socket.create_server(("203.0.113.10", 22))
    while True:
        listener.accept()[0].close()


if __name__ == "__main__":
    threading.Thread(target=probe_listener, daemon=True).start()
    httpd = ThreadingHTTPServer(("127.0.0.1", 443), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(os.path.join(STATE, "cert.pem"), os.path.join(STATE, "key.pem"))
    httpd.socket = context.wrap_socket(httpd.socket, server_side=True)
    print("API stand-in on https://127.0.0.1:443", flush=True)
    httpd.serve_forever()
