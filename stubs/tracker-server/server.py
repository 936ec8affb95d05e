#!/usr/bin/env python3
"""Stand-in for the tracker services (Jira, Trello, GitHub, GitLab) for local runs and tests.

Serves, on 127.0.0.1, the REST calls PELNOTRO's tracker clients make for a self-hosted address:
  Jira    /rest/api/2|3/...  (base URL http://127.0.0.1:<port>)
  GitHub  /api/v3/...        (base URL http://127.0.0.1:<port>)
  GitLab  /api/v4/...        (base URL http://127.0.0.1:<port>)
  Trello  /1/...             (PELNOTRO_TRELLO_API_URL=http://127.0.0.1:<port>)
Items live in memory, seeded from data.json beside this file (or the file given as the second
argument); comments and moves change them. Only the tokens (and Trello API keys) in that file sign in.
Usage: server.py [port] [data.json]; the port also comes from TRACKER_STANDIN_PORT, 0 picks a free one.
"""
import base64
import json
import os
import re
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, unquote, urlsplit

LOCK = threading.Lock()
DATA = {}


def adf_text(node):
    """Plain text of an Atlassian Document Format node (Jira API version 3 bodies)."""
    if isinstance(node, str):
        return node
    if not isinstance(node, dict):
        return ""
    if node.get("type") == "text":
        return node.get("text", "")
    sep = "" if node.get("type") in ("paragraph", "heading") else "\n"
    return sep.join(adf_text(child) for child in node.get("content", []))


def adf(text):
    return {"type": "doc", "version": 1,
            "content": [{"type": "paragraph", "content": [{"type": "text", "text": line}]} if line else {"type": "paragraph"}
                        for line in text.split("\n")]}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, format, *args):
        pass

    # --- plumbing -------------------------------------------------------------------------
    def send(self, status, body=None, text=None):
        raw = (json.dumps(body) if body is not None else (text or "")).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json" if body is not None else "text/plain")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def read_body(self):
        # Read in full before routing, so an unused body never lingers on a kept-alive connection.
        if self.headers.get("Transfer-Encoding", "").lower() == "chunked":
            raw = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0], 16)
                if size == 0:
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    break
                raw += self.rfile.read(size)
                self.rfile.readline()
        else:
            raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            return json.loads(raw or b"{}")
        except ValueError:
            return {}

    def body(self):
        return self.payload if isinstance(self.payload, dict) else {}

    def base(self):
        return "http://" + self.headers.get("Host", "127.0.0.1")

    def bearer(self):
        auth = self.headers.get("Authorization", "")
        return auth[7:].strip() if auth.startswith("Bearer ") else None

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def do_PUT(self):
        self.route("PUT")

    def do_PATCH(self):
        self.route("PATCH")

    def route(self, method):
        self.payload = self.read_body()
        url = urlsplit(self.path)
        # Split before decoding, so a GitLab project path sent as acme%2Fapp stays one segment.
        parts = [unquote(p) for p in url.path.split("/") if p]
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        with LOCK:
            if parts[:2] == ["rest", "api"] and len(parts) > 2 and parts[2] in ("2", "3"):
                return self.jira(method, parts[3:], query, parts[2] == "3")
            if parts[:2] == ["api", "v3"]:
                return self.github(method, parts[2:], query)
            if parts[:2] == ["api", "v4"]:
                return self.gitlab(method, parts[2:], query)
            if parts[:1] == ["1"]:
                return self.trello(method, parts[1:], query)
        self.send(404, {"message": "Not Found"})

    # --- Jira -----------------------------------------------------------------------------
    def jira(self, method, parts, query, v3):
        auth = self.headers.get("Authorization", "")
        token = self.bearer()
        if auth.startswith("Basic "):
            email, _, token = base64.b64decode(auth[6:]).decode(errors="replace").partition(":")
            token = token if email == DATA["user"]["email"] else None
        if token not in DATA["tokens"]:
            return self.send(401, {"errorMessages": ["You are not authenticated."]})
        issues = DATA["jira"]["issues"]

        def item(issue, fields=None):
            return {"key": issue["key"], "fields": {
                "summary": issue["summary"], "status": {"name": issue["status"]},
                "issuetype": {"name": issue["type"]}, "project": {"key": issue["key"].split("-")[0], "name": issue["project"]},
                "description": adf(issue["description"]) if v3 else issue["description"],
                "comment": {"total": len(issue.setdefault("comments", [])),
                            "comments": [{"body": adf(c) if v3 else c} for c in issue["comments"]]}}}

        if parts == ["myself"] and method == "GET":
            user = DATA["user"]
            return self.send(200, {"name": user["login"], "emailAddress": user["email"], "displayName": user["name"]})
        if parts in (["search"], ["search", "jql"]) and method == "GET":
            jql = query.get("jql", "")
            text = re.search(r'text ~ "((?:[^"\\]|\\.)*)"', jql)
            needle = re.sub(r"\\(.)", r"\1", text.group(1)).lower() if text else ""
            found = [i for i in issues
                     if ("currentUser()" not in jql or i["assignee"] == DATA["user"]["login"])
                     and ("statusCategory != Done" not in jql or i["status"] != "Done")
                     and needle in (i["summary"] + " " + i["description"]).lower()]
            return self.send(200, {"issues": [item(i) for i in found[:int(query.get("maxResults", 50))]]})
        if len(parts) >= 2 and parts[0] == "issue":
            issue = next((i for i in issues if i["key"] == parts[1].upper()), None)
            if issue is None:
                return self.send(404, {"errorMessages": ["Issue does not exist or you do not have permission to see it."]})
            rest = parts[2:]
            if rest == [] and method == "GET":
                return self.send(200, item(issue))
            if rest == ["comment"] and method == "POST":
                text = adf_text(self.body().get("body", ""))
                issue.setdefault("comments", []).append(text)
                return self.send(201, {"id": str(len(issue["comments"])), "body": adf(text) if v3 else text})
            moves = [t for t in DATA["jira"]["transitions"] if t["to"] != issue["status"]]
            if rest == ["transitions"] and method == "GET":
                return self.send(200, {"transitions": [{"id": t["id"], "name": t["name"], "to": {"name": t["to"]}} for t in moves]})
            if rest == ["transitions"] and method == "POST":
                wanted = str(self.body().get("transition", {}).get("id", ""))
                move = next((t for t in moves if t["id"] == wanted), None)
                if move is None:
                    return self.send(400, {"errorMessages": ["Transition id '%s' is not valid for this issue." % wanted]})
                issue["status"] = move["to"]
                return self.send(204)
        self.send(404, {"errorMessages": ["No such resource."]})

    # --- GitHub ---------------------------------------------------------------------------
    def github(self, method, parts, query):
        if self.bearer() not in DATA["tokens"]:
            return self.send(401, {"message": "Bad credentials"})
        issues = DATA["github"]["issues"]
        api = self.base() + "/api/v3"

        def item(i):
            return {"repository_url": api + "/repos/" + i["repo"], "number": i["number"], "state": i["state"],
                    "title": i["title"], "body": i["body"], "html_url": "%s/%s/issues/%d" % (self.base(), i["repo"], i["number"]),
                    "labels": [{"name": name} for name in i["labels"]], "comments": len(i.setdefault("comments", []))}

        if parts == ["user"] and method == "GET":
            return self.send(200, {"login": DATA["user"]["login"], "name": DATA["user"]["name"]})
        if parts == ["issues"] and method == "GET":
            found = [i for i in issues if i["assignee"] == DATA["user"]["login"] and i["state"] == query.get("state", "open")]
            return self.send(200, [item(i) for i in found])
        if parts == ["search", "issues"] and method == "GET":
            words = query.get("q", "").split()
            state = next((w[3:] for w in words if w in ("is:open", "is:closed")), None)
            needle = " ".join(w for w in words if not w.startswith("is:")).lower()
            found = [i for i in issues if (state is None or i["state"] == state) and needle in (i["title"] + " " + i["body"]).lower()]
            return self.send(200, {"total_count": len(found), "items": [item(i) for i in found]})
        if len(parts) >= 5 and parts[0] == "repos" and parts[3] == "issues":
            issue = next((i for i in issues if i["repo"] == parts[1] + "/" + parts[2] and str(i["number"]) == parts[4]), None)
            if issue is None:
                return self.send(404, {"message": "Not Found"})
            rest = parts[5:]
            if rest == [] and method == "GET":
                return self.send(200, item(issue))
            if rest == ["comments"] and method == "POST":
                issue.setdefault("comments", []).append(self.body().get("body", ""))
                return self.send(201, {"id": len(issue["comments"]), "body": issue["comments"][-1]})
            if rest == [] and method == "PATCH":
                state = self.body().get("state")
                if state not in ("open", "closed"):
                    return self.send(422, {"message": "Validation Failed"})
                issue["state"] = state
                return self.send(200, item(issue))
        self.send(404, {"message": "Not Found"})

    # --- GitLab ---------------------------------------------------------------------------
    def gitlab(self, method, parts, query):
        if self.bearer() not in DATA["tokens"]:
            return self.send(401, {"message": "401 Unauthorized"})
        issues = DATA["gitlab"]["issues"]

        def item(i):
            return {"iid": i["iid"], "title": i["title"], "description": i["description"], "state": i["state"],
                    "references": {"full": "%s#%d" % (i["project"], i["iid"])}, "labels": i["labels"], "issue_type": "issue",
                    "web_url": "%s/%s/-/issues/%d" % (self.base(), i["project"], i["iid"]),
                    "user_notes_count": len(i.setdefault("notes", []))}

        if parts == ["user"] and method == "GET":
            return self.send(200, {"username": DATA["user"]["login"], "name": DATA["user"]["name"]})
        if parts == ["issues"] and method == "GET":
            needle = query.get("search", "").lower()
            found = [i for i in issues
                     if i["state"] == query.get("state", i["state"])
                     and (query.get("scope") != "assigned_to_me" or i["assignee"] == DATA["user"]["login"])
                     and needle in (i["title"] + " " + i["description"]).lower()]
            return self.send(200, [item(i) for i in found])
        if len(parts) >= 4 and parts[0] == "projects" and parts[2] == "issues":
            issue = next((i for i in issues if i["project"] == parts[1] and str(i["iid"]) == parts[3]), None)
            if issue is None:
                return self.send(404, {"message": "404 Not found"})
            rest = parts[4:]
            if rest == [] and method == "GET":
                return self.send(200, item(issue))
            if rest == ["notes"] and method == "POST":
                issue.setdefault("notes", []).append(self.body().get("body", ""))
                return self.send(201, {"id": len(issue["notes"]), "body": issue["notes"][-1]})
            if rest == [] and method == "PUT":
                event = self.body().get("state_event")
                if event in ("close", "reopen"):
                    issue["state"] = "closed" if event == "close" else "opened"
                return self.send(200, item(issue))
        self.send(404, {"message": "404 Not found"})

    # --- Trello ---------------------------------------------------------------------------
    def trello(self, method, parts, query):
        auth = dict(re.findall(r'(\w+)="([^"]*)"', self.headers.get("Authorization", "")))
        key = auth.get("oauth_consumer_key", query.get("key"))
        token = auth.get("oauth_token", query.get("token"))
        if key not in DATA["trelloKeys"] or token not in DATA["tokens"]:
            return self.send(401, text="invalid token")
        boards, cards = DATA["trello"]["boards"], DATA["trello"]["cards"]
        login = DATA["user"]["login"]

        def board_of(card):
            return next(b for b in boards if b["id"] == card["idBoard"])

        def item(card, with_list, with_board):
            out = {k: card[k] for k in ("id", "shortLink", "name", "desc", "idBoard", "idList", "closed")}
            out["url"] = "%s/c/%s" % (self.base(), card["shortLink"])
            out["badges"] = {"comments": len(card.setdefault("comments", []))}
            if with_list:
                out["list"] = next({"id": l["id"], "name": l["name"]} for l in board_of(card)["lists"] if l["id"] == card["idList"])
            if with_board:
                out["board"] = {"id": card["idBoard"], "name": board_of(card)["name"]}
            return out

        if parts == ["members", "me"] and method == "GET":
            return self.send(200, {"id": "5f00000000000000000000a1", "username": login, "fullName": DATA["user"]["name"]})
        if parts == ["search"] and method == "GET":
            words = query.get("query", "").split()
            needle = " ".join(w for w in words if w not in ("@me", "is:open")).lower()
            found = [c for c in cards
                     if ("@me" not in words or login in c["members"]) and ("is:open" not in words or not c["closed"])
                     and needle in (c["name"] + " " + c["desc"]).lower()]
            found = found[:int(query.get("cards_limit", 10))]
            return self.send(200, {"cards": [item(c, query.get("card_list") == "true", query.get("card_board") == "true") for c in found]})
        if len(parts) == 3 and parts[0] == "boards" and parts[2] == "lists" and method == "GET":
            board = next((b for b in boards if b["id"] == parts[1]), None)
            if board is None:
                return self.send(404, text="board not found")
            return self.send(200, [{"id": l["id"], "name": l["name"]} for l in board["lists"]])
        if len(parts) >= 2 and parts[0] == "cards":
            card = next((c for c in cards if parts[1] in (c["id"], c["shortLink"])), None)
            if card is None:
                return self.send(404, text="The requested resource was not found.")
            rest = parts[2:]
            if rest == [] and method == "GET":
                return self.send(200, item(card, query.get("list") == "true", query.get("board") == "true"))
            if rest == ["actions", "comments"] and method == "POST":
                card.setdefault("comments", []).append(self.body().get("text", query.get("text", "")))
                return self.send(200, {"type": "commentCard", "data": {"text": card["comments"][-1]}})
            if rest == [] and method == "PUT":
                target = self.body().get("idList", query.get("idList"))
                if not any(l["id"] == target for l in board_of(card)["lists"]):
                    return self.send(400, text="invalid value for idList")
                card["idList"] = target
                return self.send(200, item(card, False, False))
        self.send(404, text="The requested resource was not found.")


def main():
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("TRACKER_STANDIN_PORT", "0"))
    path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json")
    with open(path, encoding="utf-8") as f:
        DATA.update(json.load(f))
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("Tracker stand-in listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
