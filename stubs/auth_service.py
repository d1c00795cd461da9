#!/usr/bin/env python3
"""Stand-in for the Valnovan authentication service (a sign-in service that can't be had here).

It serves the /auth/v2 calls that the 004 client makes, over HTTPS on 127.0.0.1, checks each
signed call the way ClientBase signs it, and answers from a small users file:

    {"logo": "logo.png" or null,
     "users": {"alice": {"user_id": "...", "status": "auth" | "bypass" | "deny",
                         "passcodes": ["123456"],
                         "devices": [{"device": "DP1", "name": "Phone", "type": "phone",
                                      "capabilities": ["push", "phone", "sms"], "sms_nextcode": "1",
                                      "answer": "allow" | "deny" | "fraud" | "timeout"}]}}}

Users missing from the file get "enroll" from preauth. A device that answers "timeout" is one
whose user never answers: its final status comes only after UNANSWERED_SECONDS. Start:
    python3 stubs/auth_service.py --port 8443 --cert CERT.pem --key KEY.pem \
        --ikey IKEY --skey SKEY --users stubs/users.json
"""
import argparse
import base64
import hashlib
import hmac
import json
import os
import ssl
import threading
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, quote, urlsplit

UNANSWERED_SECONDS = 5


def canonical_parameters(pairs):
    """The parameter string the client signs: RFC 3986 encoding, sorted as "key=value" text."""
    return "&".join(sorted(quote(k, safe="~") + "=" + quote(v, safe="~") for k, v in pairs))


class Service:
    def __init__(self, ikey, skey, users_file):
        self.ikey, self.skey = ikey, skey
        with open(users_file) as f:
            data = json.load(f)
        self.users = data.get("users", {})
        logo = data.get("logo")
        self.logo = open(os.path.join(os.path.dirname(users_file), logo), "rb").read() if logo else None
        self.enrollments = {}
        self.transactions = {}
        self.lock = threading.Lock()

    def find_user(self, params):
        if "username" in params:
            return self.users.get(params["username"])
        return next((u for u in self.users.values() if u.get("user_id") == params.get("user_id")), None)

    def signed_ok(self, method, host, path, pairs, headers):
        auth = headers.get("Authorization", "")
        if not auth.startswith("Basic "):
            return False
        try:
            ikey, signature = base64.b64decode(auth[6:]).decode().split(":", 1)
        except Exception:
            return False
        canonical = "\n".join([headers.get("X-Valnovan-Date", ""), method.upper(), host.lower(), path,
                               canonical_parameters(pairs)])
        expected = hmac.new(self.skey.encode(), canonical.encode(), hashlib.sha1).hexdigest()
        return ikey == self.ikey and hmac.compare_digest(signature, expected)

    def call(self, method, host, path, pairs, headers):
        """Returns (HTTP status, content type, body bytes)."""
        params = dict(pairs)
        if path == "/auth/v2/ping":
            return ok({"time": int(time.time())})
        if not self.signed_ok(method, host, path, pairs, headers):
            return fail(401, 40103, "Invalid signature in request credentials")
        if path == "/auth/v2/check":
            return ok({"time": int(time.time())})
        if path == "/auth/v2/logo":
            if self.logo is None:
                return fail(404, 40401, "Resource not found")
            return 200, "image/png", self.logo
        if path == "/auth/v2/enroll":
            return self.enroll(params)
        if path == "/auth/v2/enroll_status":
            enrollment = self.enrollments.get(params.get("user_id"))
            if enrollment is None or enrollment["activation_code"] != params.get("activation_code"):
                return ok("invalid")
            return ok("waiting" if time.time() < enrollment["expiration"] else "invalid")
        if path == "/auth/v2/preauth":
            return self.preauth(params)
        if path == "/auth/v2/auth":
            return self.auth(params)
        if path == "/auth/v2/auth_status":
            return self.auth_status(params)
        return fail(404, 40401, "Resource not found")

    def enroll(self, params):
        username = params.get("username") or "user-" + uuid.uuid4().hex[:8]
        user_id = "DU" + uuid.uuid4().hex[:18].upper()
        code = uuid.uuid4().hex
        expiration = int(time.time()) + int(float(params.get("valid_secs", "86400")))
        with self.lock:
            self.enrollments[user_id] = {"activation_code": "valnovan://activate/" + code, "expiration": expiration}
        return ok({"username": username, "user_id": user_id, "activation_code": "valnovan://activate/" + code,
                   "activation_barcode": "https://localhost/frame/qr?value=" + code, "expiration": expiration})

    def preauth(self, params):
        if "username" not in params and "user_id" not in params:
            return fail(400, 40001, "Missing required request parameters")
        user = self.find_user(params)
        if user is None:
            return ok({"result": "enroll", "status_msg": "Enroll an authentication device to proceed",
                       "enroll_portal_url": "https://localhost/portal"})
        status = user.get("status", "auth")
        if status == "bypass":
            return ok({"result": "allow", "status_msg": "Allowing access without two-factor authentication"})
        if status == "deny":
            return ok({"result": "deny", "status_msg": "Access denied"})
        devices = [{k: v for k, v in d.items() if k != "answer"} for d in user.get("devices", [])]
        return ok({"result": "auth", "status_msg": "Account is active", "devices": devices})

    def auth(self, params):
        user = self.find_user(params)
        factor = params.get("factor")
        if user is None or factor is None:
            return fail(400, 40002, "Invalid request parameters")
        if factor == "passcode":
            if params.get("passcode") in user.get("passcodes", []):
                outcome = ("allow", "allow", "Success. Logging you in...")
            else:
                outcome = ("deny", "deny", "Incorrect passcode. Please try again.")
            waiting = "calling"
        else:
            devices = user.get("devices", [])
            device = devices[0] if params.get("device") == "auto" and devices else \
                next((d for d in devices if d["device"] == params.get("device")), None)
            if device is None or (factor == "sms" and "sms" not in device.get("capabilities", [])):
                return fail(400, 40002, "Invalid request parameters")
            if factor == "sms":
                return ok({"result": "deny", "status": "sent", "status_msg": "New SMS passcodes sent."})
            answer = device.get("answer", "allow")
            outcome = ("allow" if answer == "allow" else "deny", answer,
                       "Success. Logging you in..." if answer == "allow" else "Login request " + answer)
            waiting = "calling" if factor == "phone" else "pushed"
        if params.get("async") == "1":
            txid = str(uuid.uuid4())
            with self.lock:
                self.transactions[txid] = {"waiting": waiting, "outcome": outcome, "polled": False}
            return ok({"txid": txid})
        return final_answer(outcome)

    def auth_status(self, params):
        with self.lock:
            transaction = self.transactions.get(params.get("txid"))
            if transaction is None:
                return fail(400, 40002, "Invalid request parameters")
            first = not transaction["polled"]
            transaction["polled"] = True
        if first:
            return ok({"result": "waiting", "status": transaction["waiting"], "status_msg": "Waiting..."})
        return final_answer(transaction["outcome"])


def final_answer(outcome):
    """The outcome (result, status, message) of an authentication, once its user has answered."""
    if outcome[1] == "timeout":
        time.sleep(UNANSWERED_SECONDS)
    return ok({"result": outcome[0], "status": outcome[1], "status_msg": outcome[2]})


def ok(response):
    return 200, "application/json", json.dumps({"stat": "OK", "response": response}).encode()


def fail(http_status, code, message):
    return http_status, "application/json", json.dumps({"stat": "FAIL", "code": code, "message": message}).encode()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"
    service = None

    def handle_call(self, method):
        url = urlsplit(self.path)
        if method == "POST":
            length = int(self.headers.get("Content-Length", "0"))
            raw = self.rfile.read(length).decode()
        else:
            raw = url.query
        pairs = parse_qsl(raw, keep_blank_values=True)
        host = self.headers.get("Host", "").rsplit(":", 1)[0]
        status, content_type, body = self.service.call(method, host, url.path, pairs, self.headers)
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        self.handle_call("GET")

    def do_POST(self):
        self.handle_call("POST")

    def log_message(self, format, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--host", default="127.0.0.1")
    parser.add_argument("--port", type=int, required=True)
    parser.add_argument("--cert", required=True)
    parser.add_argument("--key", required=True)
    parser.add_argument("--ikey", required=True)
    parser.add_argument("--skey", required=True)
    parser.add_argument("--users", required=True)
    args = parser.parse_args()
    Handler.service = Service(args.ikey, args.skey, args.users)
    server = ThreadingHTTPServer((args.host, args.port), Handler)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(args.cert, args.key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("listening on https://%s:%d" % (args.host, args.port), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
