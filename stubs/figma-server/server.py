#!/usr/bin/env python3
"""Stand-in for Figma's MCP server, for local runs and tests. Not Figma's service.

Serves on 127.0.0.1:
  POST /signin  {"account": "<name>"} -> {"access_token": ..., "account": ...}: a token for that account
                (the codex stand-in's `codex mcp login <server>` calls it).
  POST /mcp     MCP over HTTP: JSON-RPC POSTs answered with JSON (initialize, notifications/initialized,
                tools/list, tools/call). No or an unknown bearer token -> HTTP 401.
Tools: whoami (the account the token was issued to), get_metadata (a file's or node's frames),
get_screenshot (a PNG drawn from the node's size and fills) and use_figma (adds a frame to the page,
in memory, and returns its https://www.figma.com/design/... link). An unknown file key or node is a
tool error. Design files are seeded from files.json beside this file (or the file given second).
Usage: server.py [port] [files.json]; the port also comes from PELNOTRO_FIGMA_PORT, 0 picks a free one.
The program reaches it with PELNOTRO_FIGMA_MCP_URL=http://127.0.0.1:<port>/mcp.
"""
import base64
import html
import json
import os
import secrets
import struct
import sys
import threading
import zlib
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

LOCK = threading.Lock()
FILES, TOKENS = {}, {}
TOOLS = [
    {"name": "whoami", "description": "The signed-in Figma account.", "inputSchema": {"type": "object", "properties": {}}},
    {"name": "get_metadata", "description": "The frames of a file or node, as XML.",
     "inputSchema": {"type": "object", "properties": {"fileKey": {"type": "string"}, "nodeId": {"type": "string"}}, "required": ["fileKey"]}},
    {"name": "get_screenshot", "description": "A PNG picture of a file's page or node.",
     "inputSchema": {"type": "object", "properties": {"fileKey": {"type": "string"}, "nodeId": {"type": "string"}}, "required": ["fileKey"]}},
    {"name": "use_figma", "description": "Adds a frame, beside the given node, to the page that holds it.",
     "inputSchema": {"type": "object", "properties": {"fileKey": {"type": "string"}, "nodeId": {"type": "string"},
                                                      "name": {"type": "string"}, "fill": {"type": "string"}}, "required": ["fileKey", "name"]}}]


class ToolError(Exception):
    pass


def find(node, node_id, path=()):
    """The node with that id and the chain of its ancestors, or (None, ())."""
    if node["id"] == node_id:
        return node, path
    for child in node.get("children", []):
        found, chain = find(child, node_id, path + (node,))
        if found:
            return found, chain
    return None, ()


def target(args):
    design = FILES.get(args.get("fileKey", ""))
    if design is None:
        raise ToolError(f"File {args.get('fileKey', '')!r} was not found, or this account cannot open it.")
    node_id = (args.get("nodeId") or design["page"]["id"]).replace("-", ":")
    node, chain = find(design["page"], node_id)
    if node is None:
        raise ToolError(f"Node {node_id} was not found in {design['name']}.")
    return design, node, chain


def metadata(node, depth=0):
    pad, kind = "  " * depth, node["type"].lower()
    size = "" if kind == "canvas" else ' x="%d" y="%d" width="%d" height="%d"' % (node["x"], node["y"], node["width"], node["height"])
    head = f'{pad}<{kind} id="{node["id"]}" name="{html.escape(node["name"])}"{size}'
    children = node.get("children", [])
    if not children:
        return head + " />"
    return "\n".join([head + ">", *(metadata(child, depth + 1) for child in children), f"{pad}</{kind}>"])


def bounds(node):
    if node["type"] != "CANVAS":
        return node["width"], node["height"]
    children = node.get("children", [])
    return (max((c["x"] + c["width"] for c in children), default=100), max((c["y"] + c["height"] for c in children), default=100))


def png(node, longest=800):
    """Draws the node's fill and, inside it, each descendant frame's fill at its place, scaled so the
    longer side is at most `longest` pixels."""
    width, height = bounds(node)
    scale = min(1.0, longest / max(width, height))
    w, h = max(1, round(width * scale)), max(1, round(height * scale))
    color = lambda value: bytes.fromhex((value or "#E5E5E5").lstrip("#")[:6])
    rows = [bytearray(color(node.get("fill")) * w) for _ in range(h)]

    def draw(children, ox, oy):
        for child in children:
            x, y = ox + child["x"], oy + child["y"]
            x0, y0 = max(0, round(x * scale)), max(0, round(y * scale))
            x1, y1 = min(w, round((x + child["width"]) * scale)), min(h, round((y + child["height"]) * scale))
            for row in rows[y0:y1]:
                if x1 > x0:
                    row[x0 * 3:x1 * 3] = color(child.get("fill")) * (x1 - x0)
            draw(child.get("children", []), x, y)
    draw(node.get("children", []), 0, 0)
    chunk = lambda kind, data: struct.pack(">I", len(data)) + kind + data + struct.pack(">I", zlib.crc32(kind + data))
    raw = b"".join(b"\0" + bytes(row) for row in rows)
    return b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 2, 0, 0, 0)) + chunk(b"IDAT", zlib.compress(raw)) + chunk(b"IEND", b"")


def link(key, design, node):
    slug = "-".join(design["name"].split())
    return f"https://www.figma.com/design/{key}/{slug}?node-id={node['id'].replace(':', '-')}"


def call(account, name, args):
    """A tool's MCP result."""
    text = lambda value: {"content": [{"type": "text", "text": value}]}
    if name == "whoami":
        return text(json.dumps({"handle": account, "email": f"{account}@example.test"}))
    design, node, chain = target(args)
    if name == "get_metadata":
        return text(metadata(node))
    if name == "get_screenshot":
        return {"content": [{"type": "image", "mimeType": "image/png", "data": base64.b64encode(png(node)).decode()}]}
    if name == "use_figma":
        if not str(args.get("name", "")).strip():
            raise ToolError("use_figma needs the new frame's name.")
        page = design["page"]
        width, height = (390, 844) if node is page else (node["width"], node["height"])
        design["next"] = design.get("next", 100) + 1
        frame = {"id": f"2:{design['next']}", "name": args["name"].strip(), "type": "FRAME", "fill": args.get("fill") or "#FFFFFF",
                 "x": max((c["x"] + c["width"] + 40 for c in page.get("children", [])), default=0), "y": 0, "width": width, "height": height}
        page.setdefault("children", []).append(frame)
        return text(f"Added frame \"{frame['name']}\" ({frame['id']}) to {page['name']} of {design['name']}.\n{link(args['fileKey'], design, frame)}")
    raise ToolError(f"Unknown tool {name}.")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, format, *args):
        pass

    def send(self, status, body=None, headers=()):
        raw = json.dumps(body).encode() if body is not None else b""
        self.send_response(status)
        for header in headers:
            self.send_header(*header)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def do_GET(self):
        self.send(405, {"error": "POST JSON-RPC messages to /mcp."})

    def do_POST(self):
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            return self.send(400, {"error": "The body is not JSON."})
        path = self.path.split("?")[0].rstrip("/")
        if path == "/signin":
            account = str(body.get("account", "")).strip() if isinstance(body, dict) else ""
            if not account:
                return self.send(400, {"error": "Give the account name to sign in."})
            token = "figma-standin-" + secrets.token_hex(16)
            with LOCK:
                TOKENS[token] = account
            return self.send(200, {"access_token": token, "token_type": "Bearer", "account": account})
        if path != "/mcp":
            return self.send(404, {"error": "Not found."})
        auth = self.headers.get("Authorization", "")
        account = TOKENS.get(auth[7:]) if auth.startswith("Bearer ") else None
        if account is None:
            return self.send(401, {"error": "Sign in to Figma first."}, [("WWW-Authenticate", 'Bearer realm="figma-stand-in"')])
        if not isinstance(body, dict) or "id" not in body:
            return self.send(202)
        method, params, rid = body.get("method"), body.get("params") or {}, body["id"]
        if method == "initialize":
            return self.send(200, {"jsonrpc": "2.0", "id": rid, "result": {
                "protocolVersion": params.get("protocolVersion", "2025-06-18"), "capabilities": {"tools": {}},
                "serverInfo": {"name": "figma-stand-in", "version": "1.0.0"}}})
        if method == "tools/list":
            return self.send(200, {"jsonrpc": "2.0", "id": rid, "result": {"tools": TOOLS}})
        if method == "tools/call":
            with LOCK:
                try:
                    result = call(account, params.get("name", ""), params.get("arguments") or {})
                except ToolError as error:
                    result = {"content": [{"type": "text", "text": str(error)}], "isError": True}
            return self.send(200, {"jsonrpc": "2.0", "id": rid, "result": result})
        self.send(200, {"jsonrpc": "2.0", "id": rid, "error": {"code": -32601, "message": f"Method {method} not found."}})


def main():
    port = int(sys.argv[1] if len(sys.argv) > 1 else os.environ.get("PELNOTRO_FIGMA_PORT", "0"))
    path = sys.argv[2] if len(sys.argv) > 2 else os.path.join(os.path.dirname(os.path.abspath(__file__)), "files.json")
    with open(path, encoding="utf-8") as f:
        FILES.update(json.load(f)["files"])
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print("Figma stand-in listening on http://127.0.0.1:%d/mcp" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
