#!/usr/bin/env python3
"""Stand-in for the PELNOTRO cloud account server (sign-in and licence service; not rebuilt).

A plain loopback server for local runs and tests. It answers the /api endpoints that
PelnotroCloudClient calls in the JSON shapes the client reads:

- GET  /api/status: registration open, no maintenance message.
- POST /api/device/code and /api/auth/magic/start: a device pairing is started and the sign-in
  e-mail request is accepted (no e-mail is sent).
- POST /api/device/token and /api/license/refresh: always refused with "license_unavailable";
  this stand-in issues no licence, so the program stays signed out.
- /api/device/account, /api/device/signout, /api/device/account/delete and the tracker sign-in
  broker (/api/integrations/oauth/*): answered as for an unknown device ("device_revoked").
- POST /api/model/decide: answers unpaid ("feature_not_available"). Only a test's own call to
  POST /test/model-decide {"paid": true} (outside /api, which the program never calls) switches
  it to answering with a built-in template id chosen from the request's task and exclusions.

Usage: python3 stubs/cloud-server/server.py [PORT]   (or PELNOTRO_CLOUD_PORT; 0 = any free port)
It prints "PELNOTRO cloud stand-in listening on http://127.0.0.1:PORT" once it is ready.
"""
import json
import os
import re
import secrets
import sys
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PAIRING_SECONDS = 900
POLL_INTERVAL = 2
NO_LICENCE = "This PELNOTRO server issues no licence, so this computer stays signed out."
UNKNOWN_DEVICE = "This device is not signed in to this PELNOTRO server. Sign in again."

# The built-in workflow template ids (WorkflowTemplates.BuiltIn) with the words that pick them;
# the first one whose words appear in the task and that is not excluded wins.
TEMPLATES = [
    ("uiux-implement-design", ("implement the design", "build the screen", "from figma", "from the design")),
    ("uiux-figma-design", ("figma", "design", "mockup", "wireframe")),
    ("developer-bugfix", ("bug", "fix", "crash", "error", "broken")),
    ("developer-refactor", ("refactor", "tech debt", "clean up", "cleanup")),
    ("prototype-mvp", ("prototype", "mvp", "from scratch")),
    ("qa-exploratory", ("exploratory", "explore the site", "click through")),
    ("qa-automation", ("test plan", "automation", "tests", "test ")),
    ("security-audit", ("security", "audit", "vulnerab")),
    ("reviewer-code-review", ("review",)),
    ("docs-writer", ("documentation", "docs", "readme")),
    ("research-spike", ("research", "spike", "investigate", "compare")),
    ("developer-feature", ()),
]

lock = threading.Lock()
pairings = {}  # deviceCode -> {"userCode", "expires", "email"}
decide_paid = False


def choose_workflow(task, exclude):
    text = task.lower()
    allowed = [entry for entry in TEMPLATES if entry[0] not in exclude]
    for template, words in allowed:
        if any(word in text for word in words):
            hit = next(word for word in words if word in text)
            return template, f"The task mentions \u201c{hit.strip()}\u201d."
    if not allowed:
        return None, ""
    return allowed[-1][0], "No more specific workflow matched the task."


class Handler(BaseHTTPRequestHandler):
    server_version = "PelnotroCloudStandIn/1"

    def log_message(self, format, *args):
        sys.stderr.write("cloud stand-in: " + (format % args) + "\n")

    def reply(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def error(self, status, code, message):
        self.reply(status, {"error": code, "message": message})

    def body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            # .NET's JsonContent sends its body in chunks, without a Content-Length.
            data = b""
            while (size := int(self.rfile.readline().split(b";")[0], 16)) > 0:
                data += self.rfile.read(size)
                self.rfile.readline()
            while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                pass
        else:
            data = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if not data:
            return {}
        try:
            value = json.loads(data)
        except ValueError:
            return None
        return value if isinstance(value, dict) else None

    def do_GET(self):
        if self.path == "/api/status":
            return self.reply(200, {"registrationOpen": True, "maintenanceMessage": ""})
        if self.path == "/api/device/account":
            return self.unknown_device()
        if self.path == "/api/integrations/providers":
            return self.reply(200, [])
        self.error(404, "not_found", "No such request on this PELNOTRO server.")

    def do_POST(self):
        global decide_paid
        body = self.body()
        if body is None:
            return self.error(400, "invalid_request", "The request body must be a JSON object.")
        path = self.path
        if path == "/api/device/code":
            return self.device_code(body)
        if path == "/api/auth/magic/start":
            return self.magic_start(body)
        if path == "/api/device/token":
            return self.device_token(body)
        if path == "/api/license/refresh":
            if not self.bearer():
                return self.unknown_device()
            return self.error(403, "license_unavailable", NO_LICENCE)
        if path in ("/api/device/account/delete", "/api/device/signout") or path.startswith("/api/integrations/oauth/"):
            return self.unknown_device()
        if path == "/api/model/decide":
            return self.decide(body)
        if path == "/test/model-decide":
            with lock:
                decide_paid = body.get("paid") is True
            return self.reply(200, {"paid": decide_paid})
        self.error(404, "not_found", "No such request on this PELNOTRO server.")

    def bearer(self):
        header = self.headers.get("Authorization") or ""
        return header[7:].strip() if header.startswith("Bearer ") else ""

    def unknown_device(self):
        self.error(401, "device_revoked", UNKNOWN_DEVICE)

    def device_code(self, body):
        if not isinstance(body.get("deviceName"), str) or body.get("os") not in ("windows", "macos", "linux"):
            return self.error(400, "invalid_request", "deviceName and os are required.")
        device_code = secrets.token_urlsafe(24)
        letters = "BCDFGHJKLMNPQRSTVWXZ"
        user_code = "".join(secrets.choice(letters) for _ in range(4)) + "-" + "".join(
            secrets.choice(letters) for _ in range(4))
        with lock:
            now = time.time()
            for code in [code for code, item in pairings.items() if item["expires"] < now]:
                del pairings[code]
            pairings[device_code] = {"userCode": user_code, "expires": now + PAIRING_SECONDS, "email": None}
        self.reply(200, {"deviceCode": device_code, "userCode": user_code,
                         "interval": POLL_INTERVAL, "expiresIn": PAIRING_SECONDS})

    def pairing(self, body):
        with lock:
            item = pairings.get(body.get("deviceCode"))
            return item if item and item["expires"] >= time.time() else None

    def magic_start(self, body):
        email = body.get("email")
        if not isinstance(email, str) or not re.fullmatch(r"[^@\s]+@[^@\s]+", email.strip()):
            return self.error(400, "invalid_email", "Enter a valid e-mail address.")
        if "name" in body and body.get("acceptTerms") is not True:
            return self.error(400, "terms_required", "Accept the terms to create an account.")
        item = self.pairing(body)
        if item is None:
            return self.error(400, "expired_token", "The sign-in expired. Start again.")
        with lock:
            item["email"] = email.strip()
        self.reply(200, {"sent": True})

    def device_token(self, body):
        item = self.pairing(body)
        if item is None:
            return self.error(400, "expired_token", "The sign-in expired. Start again.")
        if item["email"] is None:
            return self.error(400, "authorization_pending", "Waiting for the sign-in e-mail to be confirmed.")
        self.error(403, "license_unavailable", NO_LICENCE)

    def decide(self, body):
        if not self.bearer():
            return self.unknown_device()
        with lock:
            paid = decide_paid
        if not paid:
            return self.error(403, "feature_not_available", "PELNOTRO suggestions are not in your plan.")
        task = body.get("task")
        if body.get("kind") != "choose_workflow" or not isinstance(task, str) or not task.strip():
            return self.error(400, "invalid_request", "kind \"choose_workflow\" and a task are required.")
        exclude = body.get("exclude") or []
        workflow, reason = choose_workflow(task, set(item for item in exclude if isinstance(item, str)))
        if workflow is None:
            return self.error(422, "no_workflow", "Every workflow was excluded.")
        self.reply(200, {"workflow": workflow, "reason": reason})


def main():
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("PELNOTRO_CLOUD_PORT", "8787"))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"PELNOTRO cloud stand-in listening on http://127.0.0.1:{server.server_address[1]}", flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
