"""Stand-in for the agent command-line tools (codex, claude, agy, gemini, opencode, kilo, freebuff).

Not any vendor's program: the real CLIs need their online model services, so each executable next to
this file runs main(<name>) here and speaks only what PELNOTRO's core calls (AgentCli.For,
AgentCli.Report.Read, AgentActivityParser, ProcessRunner.ReadCatalogAsync / RunInteractiveAsync,
ModelCatalog, WorkflowEngine.InspectConnectionAsync / AuthStatusAsync / VerifyConnectionAsync,
AccountProfiles.SignInCommand). Put this folder first on PATH.

- `--version` answers with the pinned version, marked as a stand-in.
- Sign-in (`codex login`, `claude auth login`, `opencode|kilo auth login`, bare `gemini`/`agy`) reads one
  line from the terminal (the account name, or empty for the user name) and records it in the agent's
  home: CODEX_HOME, CLAUDE_CONFIG_DIR, GEMINI_CLI_HOME/.gemini, XDG_DATA_HOME/<agent>, else under the
  user's home. Status commands (`login status`, `auth status --json`, `auth list`, `profile --json`)
  report it. `codex mcp login <server>` signs that MCP server in, recorded in the same home: for a server
  with a `url`, with a token from its sign-in endpoint (POST <origin>/signin {"account"}) for the account
  `login` recorded.
- A stage reads its prompt where AgentCli.For puts it and works in the project folder (the working
  directory): it lists the files and reads NOTES.md; when its sandbox may write it appends the task's
  first line to NOTES.md; a review checks NOTES.md holds that line. It answers "Reply with the single
  word X" with X and no tools. It fails (failure event, exit 1) on an empty prompt, on a model it does
  not list, and on a task naming a path outside the project folder. Codex and Claude keep sessions in
  their home, so `exec resume <id>` / `--resume <id>` continue the recorded task.
- `codex app-server` calls MCP tools on the servers its `-c mcp_servers.<name>.*` options configure: a
  `command` as a stdio server started in the thread's folder, a `url` over HTTP. A stage turn with
  `pelnotro_figma` and a `Figma reference: <link>` reads that file's frames and screenshot (and, where
  `use_figma` is enabled, adds a frame for the task); with `pelnotro_browser` an implementation opens the
  project's index.html (else NOTES.md) and takes a screenshot into the browser server's output folder.
"""
import base64
import getpass
import hashlib
import html
import json
import os
import re
import subprocess
import sys
import urllib.error
import urllib.request
import uuid
from datetime import datetime, timezone
from urllib.parse import parse_qs, urljoin, urlsplit

VERSIONS = {"codex": "codex-cli 0.169.0", "claude": "2.1.323 (Claude Code)", "agy": "agy 0.1.0",
            "gemini": "0.68.0", "opencode": "1.19.5", "kilo": "7.8.27", "freebuff": "0.2.36"}
# Options that take a value, per agent; --allowedTools / --disallowedTools take several.
VALUES = {"codex": {"-c", "--disable", "--sandbox", "--model", "-m", "--add-dir", "--listen"},
          "claude": {"--output-format", "--input-format", "--permission-mode", "--resume", "--setting-sources",
                     "--tools", "--mcp-config", "--model", "--effort"},
          "agy": {"-p", "--output-format", "--mode", "--model", "--effort"},
          "gemini": {"-p", "--output-format", "--approval-mode", "--model"},
          "opencode": {"--format", "--agent", "--model", "--variant"}, "freebuff": set()}
VALUES["kilo"] = VALUES["opencode"]
VARIADIC = {"--allowedTools", "--disallowedTools"}
NOTES = "NOTES.md"

EFFORTS = ["low", "medium", "high"]
CODEX_MODELS = [
    {"id": "gpt-5.1-codex", "model": "gpt-5.1-codex", "displayName": "GPT-5.1 Codex", "description": "Stand-in coding model.",
     "supportedReasoningEfforts": [{"reasoningEffort": e} for e in EFFORTS], "defaultReasoningEffort": "medium", "isDefault": True, "hidden": False},
    {"id": "gpt-5.1-codex-mini", "model": "gpt-5.1-codex-mini", "displayName": "GPT-5.1 Codex Mini", "description": "Smaller stand-in model.",
     "supportedReasoningEfforts": [{"reasoningEffort": e} for e in EFFORTS[:2]], "defaultReasoningEffort": "low", "isDefault": False, "hidden": False},
    {"id": "codex-auto-review", "model": "codex-auto-review", "displayName": "Auto review", "description": "Internal.",
     "supportedReasoningEfforts": [], "isDefault": False, "hidden": True}]
CLAUDE_MODELS = [
    {"value": "default", "displayName": "Default (recommended)", "description": "Stand-in default model.", "supportedEffortLevels": EFFORTS},
    {"value": "opus", "displayName": "Opus", "description": "Stand-in large model.", "supportedEffortLevels": EFFORTS + ["max"]},
    {"value": "haiku", "displayName": "Haiku", "description": "Stand-in fast model."}]
LINE_MODELS = {
    "opencode": {"opencode/big-pickle": ["low", "medium", "high"], "opencode/gpt-5-nano": ["minimal", "low"], "opencode/qwen3-coder": []},
    "kilo": {"kilo/anthropic/claude-sonnet-4.5": ["low", "high"], "kilo/x-ai/grok-code-fast-1": []},
    "agy": {"gemini-3-pro-low": "Gemini 3 Pro (Low)", "gemini-3-pro-high": "Gemini 3 Pro (High)", "gemini-3-flash": "Gemini 3 Flash"},
    "gemini": {"auto": "Auto", "gemini-2.5-pro": "Gemini 2.5 Pro", "gemini-2.5-flash": "Gemini 2.5 Flash"}}


class Cannot(Exception):
    """A request the stand-in cannot carry out; reported as the agent's failure event."""


def emit(value):
    print(json.dumps(value), flush=True)


def parse(agent, argv):
    """Options (last value wins; -c and variadic ones collect lists), flags and positionals."""
    options, flags, words, i = {}, set(), [], 0
    while i < len(argv):
        arg = argv[i]
        if arg in VARIADIC:
            i += 1
            while i < len(argv) and not argv[i].startswith("--"):
                options.setdefault(arg, []).append(argv[i]); i += 1
            continue
        if arg in VALUES[agent] and i + 1 < len(argv):
            if arg == "-c": options.setdefault("-c", []).append(argv[i + 1])
            else: options[arg] = argv[i + 1]
            i += 2; continue
        (flags.add(arg) if arg.startswith("-") and arg != "-" else words.append(arg))
        i += 1
    return options, flags, words


def config(options, key):
    """A `-c key=value` setting, with TOML-style quotes removed."""
    for pair in reversed(options.get("-c", [])):
        name, _, value = pair.partition("=")
        if name == key: return value.strip('"')
    return ""


def home(agent):
    user, env = os.path.expanduser("~"), os.environ
    if agent == "codex": return env.get("CODEX_HOME") or os.path.join(user, ".codex")
    if agent == "claude": return env.get("CLAUDE_CONFIG_DIR") or os.path.join(user, ".claude")
    if agent == "gemini": return os.path.join(env.get("GEMINI_CLI_HOME") or user, ".gemini")
    if agent in ("opencode", "kilo"): return os.path.join(env.get("XDG_DATA_HOME") or os.path.join(user, ".local", "share"), agent)
    return os.path.join(user, "." + agent)


def read_json(path):
    try:
        with open(path, encoding="utf-8") as handle: return json.load(handle)
    except (OSError, ValueError):
        return None


def write_json(path, value):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8") as handle: json.dump(value, handle)


def account(agent):
    state = read_json(os.path.join(home(agent), "auth.json"))
    return state.get("account") if isinstance(state, dict) else None


def sign_in(agent):
    print(f"Sign in to {agent} (stand-in: no browser or account service is used).")
    print("Type the account name and press Enter (empty: your user name): ", end="", flush=True)
    line = sys.stdin.readline()
    if not line:
        print("\nSign-in cancelled.", file=sys.stderr); return 1
    name = line.strip() or getpass.getuser()
    write_json(os.path.join(home(agent), "auth.json"),
               {"account": name, "method": "api" if agent == "opencode" else "oauth", "signedInAt": datetime.now(timezone.utc).isoformat()})
    print(f"Successfully logged in as {name}.")
    return 0


def mcp_login(server, options):
    path = os.path.join(home("codex"), "mcp-auth.json")
    state = read_json(path)
    state = state if isinstance(state, dict) else {}
    entry, url, name = {"signedInAt": datetime.now(timezone.utc).isoformat()}, servers(options).get(server, {}).get("url"), account("codex")
    if url:
        if not name:
            print("Not logged in. Run `codex login` first; the MCP server signs in that account.", file=sys.stderr); return 1
        try:
            with urllib.request.urlopen(urllib.request.Request(urljoin(url, "/signin"), json.dumps({"account": name}).encode(),
                                                               {"Content-Type": "application/json"}), timeout=30) as response:
                entry.update(url=url, account=name, token=json.load(response)["access_token"])
        except (OSError, ValueError, KeyError) as error:
            print(f"Could not sign in to MCP server '{server}' at {url}: {error}", file=sys.stderr); return 1
    state[server] = entry
    write_json(path, state)
    print(f"Successfully logged in to MCP server '{server}' as {name}." if url else
          f"Successfully logged in to MCP server '{server}' (stand-in: no account service is used).")
    return 0


def status(agent):
    name = account(agent)
    if agent == "codex":
        print(f"Logged in using ChatGPT ({name})" if name else "Not logged in")
    elif agent == "claude":
        print(json.dumps({"loggedIn": bool(name), "authMethod": "claude.ai" if name else "none", "apiProvider": "firstParty", "email": name}))
    elif agent == "opencode":
        print(f"┌  Credentials {os.path.join(home(agent), 'auth.json')}\n│")
        if name: print("●  OpenCode api\n│")
        print(f"└  {1 if name else 0} credentials")
        return 0
    elif agent == "kilo":
        if not name:
            print("Not logged in. Run kilo auth login.", file=sys.stderr); return 1
        print(json.dumps({"email": name if "@" in name else "", "username": name}))
    return 0 if name else 1


# ---------------------------------------------------------------- the work a stage does

def task_of(prompt):
    """The user task of an AgentCli.Prompt, else the whole prompt; and the role line after `Stage:`."""
    match = re.search(r"^User task:\n(.*?)\n\s*\nStage: [^\n]*\n([^\n]*)", prompt, re.S | re.M)
    return (match.group(1).strip(), match.group(2)) if match else (prompt.strip(), "")


def outside(task, cwd):
    root = os.path.realpath(cwd)
    for token in re.findall(r"(?<![\w.~/])((?:~|\.\.)?/[^\s'\"`),;]+)", task):
        if token.startswith("/") and not os.path.exists(token): continue
        path = os.path.realpath(os.path.join(cwd, os.path.expanduser(token)))
        if path != root and not path.startswith(root + os.sep): return token
    return None


def work(prompt, writable, cwd, task="", approve=None, step=None, use=None):
    """Does the stage's work. Returns (steps, report): steps are ("list"|"read"|"write", path, detail),
    each also passed to step as it happens; use calls the app-server's MCP tools."""
    if not prompt.strip(): raise Cannot("No prompt provided. Pass the prompt on standard input or as an argument.")
    word = re.search(r"Reply with the single word (\w+)", prompt)
    if word: return [], word.group(1)
    found, role = task_of(prompt)
    task = task if task and not prompt.startswith("User task:") else found
    first = next((line.strip() for line in task.splitlines() if line.strip()), "")
    if (path := outside(task, cwd)): raise Cannot(f"Cannot reach {path}: this session may only read and edit files inside the project folder.")
    files = sorted(name for name in os.listdir(cwd) if name != ".git")
    steps = []

    def done(*item):
        steps.append(item)
        if step: step(item)
    done("list", ".", "\n".join(files))
    notes = os.path.join(cwd, NOTES)
    text = ""
    if os.path.isfile(notes):
        with open(notes, encoding="utf-8", errors="replace") as handle: text = handle.read()
        done("read", NOTES, text)
    seen = f"Project files: {', '.join(files[:20]) or '(none)'} ({len(files)} in all)."
    design = figma(prompt, use)
    if design:
        seen += f"\nFigma {design['target']['fileKey']}: " + (f"frames {', '.join(design['frames']) or '(none)'}." if "frames" in design else design["error"])
    recorded = f"- {first}" in text.splitlines()
    if "PELNOTRO_REVIEW_VERDICT" in role and design:
        return steps, (f"The Figma design holds the frames the brief asks for.\n{seen}\nPELNOTRO_REVIEW_VERDICT: PASS" if design.get("frames") else
                       f"1. High: the linked Figma design holds no frames to review.\n{seen}\nPELNOTRO_REVIEW_VERDICT: FIX")
    if "PELNOTRO_REVIEW_VERDICT" in role:
        return steps, (f"{NOTES} records the task line \"{first}\".\n{seen}\nPELNOTRO_REVIEW_VERDICT: PASS" if recorded else
                       f"1. High: {NOTES} does not record the task line \"{first}\".\n{seen}\nPELNOTRO_REVIEW_VERDICT: FIX")
    if "PELNOTRO_FIGMA_ARTIFACT" in role and design:
        error = design.get("error", "")
        if not error and use.allowed("pelnotro_figma", "use_figma"):
            result, error = use("pelnotro_figma", "use_figma", {**design["target"], "name": first, "fill": "#" + hashlib.sha1(first.encode()).hexdigest()[:6]})
            if (link := re.search(r"https://www\.figma\.com/\S+", text_of(result))) and not error:
                return steps, f"Added the frame \"{first}\" beside the linked design.\n{seen}\nPELNOTRO_FIGMA_ARTIFACT: {link.group(0)}\nPELNOTRO_STAGE_STATUS: COMPLETE"
        if error:
            return steps, f"Figma could not open the linked design.\n{seen}\nPELNOTRO_BLOCKER: INPUT: Figma answered: {error} | Check the Figma link and this account's access\nPELNOTRO_STAGE_STATUS: BLOCKED"
        return steps, f"Canvas edits are off for this stage, so the frame \"{first}\" was read about, not drawn.\n{seen}\nPELNOTRO_STAGE_STATUS: PARTIAL"
    if "PELNOTRO_FIGMA_ARTIFACT" in role:
        return steps, ("This stage needs the Figma connection, which the stand-in agent cannot reach.\n"
                       "PELNOTRO_BLOCKER: ENV: Figma is unavailable to the stand-in agent | Run this stage with the real CLI\nPELNOTRO_STAGE_STATUS: BLOCKED")
    if not writable or "Acceptance checklist" in role:
        return steps, (f"Plan for: {first}\n{seen}\n1. Append the task line to {NOTES}.\n2. Check that {NOTES} holds it.\n\n"
                       f"Acceptance checklist:\n1. REQUIRED: {NOTES} contains the line \"- {first}\".")
    if recorded:
        report = f"{NOTES} already records \"{first}\"; nothing to change.\n{seen}"
    else:
        kind = "update" if os.path.exists(notes) else "add"
        if approve is not None and not approve(notes, kind):
            return steps, (f"The change to {NOTES} was declined, so nothing was written.\n"
                           f"PELNOTRO_BLOCKER: INPUT: the change to {NOTES} was declined | Approve the change and retry\nPELNOTRO_STAGE_STATUS: BLOCKED")
        with open(notes, "a", encoding="utf-8") as handle: handle.write(("" if not text or text.endswith("\n") else "\n") + f"- {first}\n")
        done("write", NOTES, kind)
        report = f"Recorded the task in {NOTES}: \"{first}\".\n{seen}\nPELNOTRO_LOG: {NOTES} lists the recorded task lines."
    checked = browse(cwd, use) if use and use.allowed("pelnotro_browser", "browser_navigate") else ""
    return steps, report + (f"\n{checked}" if checked else "") + f"\nPELNOTRO_STAGE_STATUS: {'BLOCKED' if 'PELNOTRO_BLOCKER' in checked else 'COMPLETE'}"


def check_model(agent, model):
    known = {"codex": [m["model"] for m in CODEX_MODELS], "claude": [m["value"] for m in CLAUDE_MODELS]}.get(agent) or list(LINE_MODELS[agent])
    if model and model not in known: raise Cannot(f"The model '{model}' is not available to this account. Choose one of: {', '.join(known)}.")


def session(agent, sid, value=None):
    path = os.path.join(home(agent), "sessions", sid + ".json")
    if value is not None: write_json(path, value)
    return read_json(path)


def stage(agent, prompt, writable, model, resume=""):
    """Runs one stage and prints it as the agent's JSON-line events; returns the exit code."""
    cwd, failure, steps, report = os.getcwd(), "", [], ""
    sid = resume or (f"ses_{uuid.uuid4().hex[:24]}" if agent in ("opencode", "kilo") else str(uuid.uuid4()))
    try:
        check_model(agent, model)
        record = session(agent, resume) if resume else {"cwd": cwd, "task": "", "turns": 0}
        if record is None: raise Cannot(f"No saved session found with id {resume}.")
        steps, report = work(prompt, writable, cwd, record["task"])
        if agent in ("codex", "claude"):
            session(agent, sid, {"cwd": cwd, "task": record["task"] or task_of(prompt)[0], "turns": record["turns"] + 1})
    except Cannot as error:
        failure = str(error)
    usage = (max(1, len(prompt) // 4), max(1, len(report) // 4))
    RENDER[agent](sid, cwd, steps, report, failure, usage, model)
    return 1 if failure else 0


def render_codex(sid, cwd, steps, report, failure, usage, model):
    emit({"type": "thread.started", "thread_id": sid})
    emit({"type": "turn.started"})
    for n, (kind, path, detail) in enumerate(steps):
        item = {"id": f"item_{n}"}
        if kind == "write":
            emit({"type": "item.completed", "item": {**item, "type": "file_change", "changes": [{"path": os.path.join(cwd, path), "kind": detail}], "status": "completed"}})
            continue
        command = "bash -lc ls" if kind == "list" else f"bash -lc 'cat {path}'"
        emit({"type": "item.started", "item": {**item, "type": "command_execution", "command": command, "aggregated_output": "", "exit_code": None, "status": "in_progress"}})
        emit({"type": "item.completed", "item": {**item, "type": "command_execution", "command": command, "aggregated_output": detail, "exit_code": 0, "status": "completed"}})
    if failure:
        emit({"type": "error", "message": failure})
        emit({"type": "turn.failed", "error": {"message": failure}})
        return
    emit({"type": "item.completed", "item": {"id": f"item_{len(steps)}", "type": "agent_message", "text": report}})
    emit({"type": "turn.completed", "usage": {"input_tokens": usage[0], "cached_input_tokens": 0, "output_tokens": usage[1]}})


def render_claude(sid, cwd, steps, report, failure, usage, model):
    emit({"type": "system", "subtype": "init", "session_id": sid, "cwd": cwd, "model": model or "default"})
    for n, (kind, path, detail) in enumerate(steps):
        tool = {"list": ("Bash", {"command": "ls"}), "read": ("Read", {"file_path": os.path.join(cwd, path)}),
                "write": ("Write", {"file_path": os.path.join(cwd, path)})}[kind]
        emit({"type": "assistant", "session_id": sid, "message": {"role": "assistant", "content": [
            {"type": "tool_use", "id": f"toolu_{n}", "name": tool[0], "input": tool[1]}]}})
        emit({"type": "user", "session_id": sid, "message": {"role": "user", "content": [
            {"type": "tool_result", "tool_use_id": f"toolu_{n}", "content": detail}]}})
    result = {"type": "result", "session_id": sid, "num_turns": len(steps) + 1, "permission_denials": [],
              "usage": {"input_tokens": usage[0], "cache_creation_input_tokens": 0, "cache_read_input_tokens": 0, "output_tokens": usage[1]}}
    if failure:
        emit({**result, "subtype": "error_during_execution", "is_error": True, "result": failure})
        return
    emit({"type": "stream_event", "session_id": sid, "event": {"type": "content_block_delta", "index": 0, "delta": {"type": "text_delta", "text": report}}})
    emit({"type": "assistant", "session_id": sid, "message": {"role": "assistant", "content": [{"type": "text", "text": report}]}})
    emit({**result, "subtype": "success", "is_error": False, "result": report})


def render_agy(sid, cwd, steps, report, failure, usage, model):
    for kind, path, _ in steps:
        emit({"event": "step_update", "step_update": {"step_type": "tool", "tool_name": {"list": "list_dir", "read": "view_file", "write": "write_to_file"}[kind] + " " + path, "state": "done"}})
    if failure:
        emit({"event": "result", "result": {"status": "FAILED", "error": failure, "response": "", "denied_actions": []}})
        return
    emit({"event": "step_update", "step_update": {"step_type": "assistant", "text_delta": report}})
    emit({"event": "result", "result": {"status": "SUCCESS", "response": report, "denied_actions": []}})


def render_gemini(sid, cwd, steps, report, failure, usage, model):
    emit({"type": "init", "session_id": sid, "model": model or "auto"})
    for n, (kind, path, _) in enumerate(steps):
        emit({"type": "tool_use", "tool_name": {"list": "list_directory", "read": "read_file", "write": "write_file"}[kind], "tool_id": f"tool_{n}", "parameters": {"path": path}})
        emit({"type": "tool_result", "tool_id": f"tool_{n}", "status": "success"})
    if failure:
        emit({"type": "error", "severity": "error", "message": failure})
        emit({"type": "result", "status": "error", "stats": {"input_tokens": usage[0], "output_tokens": 0}})
        return
    emit({"type": "message", "role": "assistant", "content": report, "delta": True})
    emit({"type": "result", "status": "success", "stats": {"input_tokens": usage[0], "output_tokens": usage[1]}})


def render_opencode(sid, cwd, steps, report, failure, usage, model):
    base = {"sessionID": sid}
    emit({**base, "type": "step_start", "part": {"type": "step-start"}})
    for kind, path, _ in steps:
        emit({**base, "type": "tool_use", "part": {"type": "tool", "tool": kind, "state": {"status": "completed", "title": path}}})
    if failure:
        emit({**base, "type": "error", "error": {"name": "UnknownError", "message": failure}})
        return
    emit({**base, "type": "text", "part": {"type": "text", "text": report}})
    emit({**base, "type": "step_finish", "part": {"type": "step-finish", "reason": "stop", "tokens": {"input": usage[0], "output": usage[1], "reasoning": 0, "cache": {"read": 0, "write": 0}}}})


RENDER = {"codex": render_codex, "claude": render_claude, "agy": render_agy, "gemini": render_gemini,
          "opencode": render_opencode, "kilo": render_opencode}


# ---------------------------------------------------------------- MCP servers of the codex app-server

def servers(options):
    """The MCP servers that `-c mcp_servers.<name>.<key>=<JSON value>` options configure."""
    found = {}
    for pair in options.get("-c", []):
        key, _, value = pair.partition("=")
        parts = key.split(".")
        if len(parts) < 3 or parts[0] != "mcp_servers": continue
        try: value = json.loads(value)
        except ValueError: pass
        server = found.setdefault(parts[1], {"env": {}})
        if parts[2] == "env" and len(parts) > 3: server["env"][".".join(parts[3:])] = str(value)
        else: server[parts[2]] = value
    return found


class McpServer:
    """One configured server for one thread: a stdio process started in the thread's folder, or HTTP."""

    def __init__(self, name, spec, cwd):
        self.name, self.spec, self.cwd, self.process, self.session, self.ids = name, spec, cwd, None, None, 0

    def send(self, method, params=None):
        """Sends a request (params given) and returns its JSON-RPC answer, or a notification (None)."""
        message = {"jsonrpc": "2.0", "method": method}
        if params is not None:
            self.ids += 1
            message.update(id=self.ids, params=params)
        return self.http(message) if self.spec.get("url") else self.stdio(message)

    def http(self, message):
        url, headers = self.spec["url"], {"Content-Type": "application/json", "Accept": "application/json, text/event-stream"}
        login = (read_json(os.path.join(home("codex"), "mcp-auth.json")) or {}).get(self.name) or {}
        token = os.environ.get(self.spec.get("bearer_token_env_var") or "") or login.get("token")
        if token: headers["Authorization"] = "Bearer " + token
        if self.session: headers["Mcp-Session-Id"] = self.session
        try:
            with urllib.request.urlopen(urllib.request.Request(url, json.dumps(message).encode(), headers), timeout=120) as response:
                self.session = response.headers.get("Mcp-Session-Id") or self.session
                raw = response.read()
        except urllib.error.HTTPError as error:
            if error.code == 401: raise Cannot(f"The MCP server '{self.name}' needs sign-in: run `codex mcp login {self.name}`.")
            raise Cannot(f"The MCP server '{self.name}' answered HTTP {error.code}.")
        except OSError as error:
            raise Cannot(f"The MCP server '{self.name}' at {url} is unreachable: {error}")
        return json.loads(raw) if "id" in message else None

    def stdio(self, message):
        if self.process is None:
            command = [self.spec.get("command", ""), *self.spec.get("args", [])]
            try:
                self.process = subprocess.Popen(command, cwd=self.cwd, env={**os.environ, **self.spec["env"]}, text=True,
                                                stdin=subprocess.PIPE, stdout=subprocess.PIPE, stderr=subprocess.DEVNULL)
            except OSError as error:
                raise Cannot(f"The MCP server '{self.name}' could not start: {error}")
        try:
            self.process.stdin.write(json.dumps(message) + "\n"); self.process.stdin.flush()
            while "id" in message and (line := self.process.stdout.readline()):
                answer = json.loads(line)
                if "method" not in answer and answer.get("id") == message["id"]: return answer
                if "method" in answer and "id" in answer:
                    self.process.stdin.write(json.dumps({"jsonrpc": "2.0", "id": answer["id"], "error": {"code": -32601, "message": "Not supported."}}) + "\n")
                    self.process.stdin.flush()
        except (OSError, ValueError) as error:
            raise Cannot(f"The MCP server '{self.name}' failed: {error}")
        if "id" in message: raise Cannot(f"The MCP server '{self.name}' exited.")
        return None

    def call(self, tool, arguments):
        """The tool's result under `result`, or the server's MCP error under `error`."""
        if self.ids == 0:
            answer = self.send("initialize", {"protocolVersion": "2025-06-18", "capabilities": {},
                                              "clientInfo": {"name": "codex-stand-in", "version": VERSIONS["codex"].split()[-1]}})
            if "error" in answer: raise Cannot(f"The MCP server '{self.name}' refused to start: {answer['error'].get('message')}")
            self.send("notifications/initialized")
        answer = self.send("tools/call", {"name": tool, "arguments": arguments})
        return {"error": answer["error"]} if "error" in answer else {"result": answer.get("result")}

    def close(self):
        if self.process: self.process.kill(); self.process.wait()


class ThreadTools:
    """The MCP servers one app-server thread may call, started on first use."""

    def __init__(self, options, cwd):
        self.specs, self.cwd, self.open = servers(options), cwd, {}

    def refusal(self, server, tool):
        spec = self.specs.get(server)
        if spec is None or spec.get("enabled", True) is not True: return f"The MCP server '{server}' is not configured or not enabled."
        if "enabled_tools" in spec and tool not in spec["enabled_tools"]: return f"The tool {tool} is not enabled on the MCP server '{server}'."
        return None

    def call(self, server, tool, arguments):
        if (refused := self.refusal(server, tool)): raise Cannot(refused)
        if server not in self.open: self.open[server] = McpServer(server, self.specs[server], self.cwd)
        return self.open[server].call(tool, arguments)

    def close(self):
        for server in self.open.values(): server.close()


def text_of(result):
    return "\n".join(part.get("text", "") for part in (result or {}).get("content", []) if part.get("type") == "text")


def figma(prompt, use):
    """With a `Figma reference: <link>` in the prompt: the frame names of that file or node from
    get_metadata, after get_screenshot of it, or an error text; None without the link or the tools."""
    match = re.search(r"Figma reference: (https://\S+?)\.?(?:\s|$)", prompt)
    if not match or not use or not use.allowed("pelnotro_figma", "get_metadata"): return None
    link = urlsplit(match.group(1))
    target = {"fileKey": link.path.split("/")[2]}
    if (node := parse_qs(link.query).get("node-id")): target["nodeId"] = node[0].replace("-", ":")
    result, error = use("pelnotro_figma", "get_metadata", target)
    if error: return {"target": target, "error": error}
    if use.allowed("pelnotro_figma", "get_screenshot"): use("pelnotro_figma", "get_screenshot", target)
    frames = list(dict.fromkeys(html.unescape(name) for name in re.findall(r'<frame id="[^"]*" name="([^"]*)"', text_of(result))))
    return {"target": target, "frames": frames}


def browse(cwd, use):
    """Opens the project's index.html (else NOTES.md as text) in the browser tools as a data: URL and
    takes a screenshot, which the browser server saves in its output folder; the report lines."""
    page = next((name for name in ("index.html", NOTES) if os.path.isfile(os.path.join(cwd, name))), None)
    if page is None: return ""
    with open(os.path.join(cwd, page), "rb") as handle: data = base64.b64encode(handle.read()).decode()
    url = f"data:{'text/html' if page == 'index.html' else 'text/plain;charset=utf-8'};base64,{data}"
    for tool, arguments in (("browser_navigate", {"url": url}), ("browser_take_screenshot", {})):
        result, error = use("pelnotro_browser", tool, arguments)
        if error: return f"PELNOTRO_BLOCKER: ENV: the browser tool {tool} failed: {error} | Check the browser set-up, then retry"
    shot = re.search(r"\[Screenshot[^\]]*\]\(([^)]+)\)", text_of(result))
    return f"Browser: opened {page} in the isolated browser; screenshot {shot.group(1) if shot else 'taken'}."


# ---------------------------------------------------------------- catalogs and the codex app-server

def line_models(agent):
    for model, detail in LINE_MODELS[agent].items():
        if agent == "agy": print(f"{model}\t{detail}"); continue
        print(model)
        print(json.dumps({"id": model.split("/", 1)[1], "status": "active", "capabilities": {"toolcall": True},
                          "variants": {effort: {} for effort in detail}}, indent=2))
    return 0


def claude_stream():
    """`--input-format stream-json`: answers the initialize control request with the model list."""
    for line in sys.stdin:
        try: message = json.loads(line)
        except ValueError: continue
        if isinstance(message, dict) and message.get("type") == "control_request" and message.get("request", {}).get("subtype") == "initialize":
            emit({"type": "control_response", "response": {"subtype": "success", "request_id": message.get("request_id"),
                                                          "response": {"commands": [], "models": CLAUDE_MODELS}}})
    return 0


def app_server(options):
    """JSON-RPC over stdio: initialize, model/list, thread/start, turn/start (with an approval request
    before a write), turn/completed, and mcpServer/tool/call on the servers the options configure."""
    threads, tools, counter = {}, {}, [0]

    def read():
        line = sys.stdin.readline()
        return json.loads(line) if line else None

    def ask(method, params):
        counter[0] += 1
        emit({"id": counter[0], "method": method, "params": params})
        while (message := read()) is not None:
            if "method" not in message and message.get("id") == counter[0]: return message.get("result")
        return None

    while (message := read()) is not None:
        method, params, rid = message.get("method", ""), message.get("params") or {}, message.get("id")
        if rid is None: continue
        if method == "initialize":
            emit({"id": rid, "result": {"userAgent": "codex-stand-in/" + VERSIONS["codex"].split()[-1]}})
        elif method == "model/list":
            visible = [m for m in CODEX_MODELS if params.get("includeHidden") or not m["hidden"]]
            start, limit = int(params.get("cursor") or 0), int(params.get("limit") or 100)
            after = start + limit
            emit({"id": rid, "result": {"data": visible[start:after], "nextCursor": str(after) if after < len(visible) else None}})
        elif method == "thread/start":
            tid = str(uuid.uuid4())
            threads[tid], tools[tid] = params, ThreadTools(options, params.get("cwd") or os.getcwd())
            emit({"id": rid, "result": {"thread": {"id": tid, "cwd": params.get("cwd")}, "model": params.get("model") or CODEX_MODELS[0]["model"]}})
        elif method == "turn/start" and params.get("threadId") in threads:
            tid, turn = params["threadId"], str(uuid.uuid4())
            thread = threads[tid]
            prompt = "\n".join(part.get("text", "") for part in params.get("input", []) if part.get("type") == "text")
            emit({"id": rid, "result": {"turn": {"id": turn, "status": "inProgress", "items": [], "error": None}}})
            emit({"method": "turn/started", "params": {"threadId": tid, "turn": {"id": turn, "status": "inProgress"}}})

            def approve(path, kind):
                item = {"type": "fileChange", "id": "change", "changes": [{"path": path, "kind": {"type": kind}}], "status": "inProgress"}
                emit({"method": "item/started", "params": {"threadId": tid, "turnId": turn, "item": item}})
                answer = ask("item/fileChange/requestApproval", {"threadId": tid, "turnId": turn, "itemId": "change", "reason": f"Write {os.path.basename(path)}"})
                allowed = isinstance(answer, dict) and (answer.get("decision") in ("accept", "acceptForSession") or answer.get("action") == "accept")
                emit({"method": "item/completed", "params": {"threadId": tid, "turnId": turn, "item": {**item, "status": "completed" if allowed else "declined"}}})
                return allowed

            def use(server, tool, arguments):
                item = {"type": "mcpToolCall", "id": "mcp_" + uuid.uuid4().hex[:12], "server": server, "tool": tool, "arguments": arguments, "status": "inProgress"}
                emit({"method": "item/started", "params": {"threadId": tid, "turnId": turn, "item": item}})
                try: answer = tools[tid].call(server, tool, arguments)
                except Cannot as refused: answer = {"error": {"message": str(refused)}}
                result, error = answer.get("result"), answer.get("error")
                problem = str(error.get("message", error)) if error else text_of(result) if (result or {}).get("isError") else ""
                emit({"method": "item/completed", "params": {"threadId": tid, "turnId": turn, "item": {
                    **item, "status": "failed" if problem else "completed", "result": result, "error": {"message": problem} if problem else None}}})
                return result, problem
            use.allowed = lambda server, tool: tools[tid].refusal(server, tool) is None
            error, report = None, ""
            try:
                check_model("codex", thread.get("model") or "")
                os.chdir(thread.get("cwd") or os.getcwd())

                def step(item):
                    kind, path, detail = item
                    if kind != "write":
                        emit({"method": "item/completed", "params": {"threadId": tid, "turnId": turn, "item": {
                            "type": "commandExecution", "id": path, "command": "ls" if kind == "list" else f"cat {path}",
                            "status": "completed", "exitCode": 0, "aggregatedOutput": detail}}})
                report = work(prompt, thread.get("sandbox") == "workspace-write", os.getcwd(), approve=approve, step=step, use=use)[1]
                emit({"method": "item/completed", "params": {"threadId": tid, "turnId": turn, "item": {"type": "agentMessage", "id": "message", "text": report}}})
            except Cannot as failure:
                error = {"message": str(failure)}
            emit({"method": "thread/tokenUsage/updated", "params": {"threadId": tid, "turnId": turn, "tokenUsage": {
                "total": {"inputTokens": max(1, len(prompt) // 4), "cachedInputTokens": 0, "outputTokens": len(report) // 4}}}})
            emit({"method": "turn/completed", "params": {"threadId": tid, "turn": {"id": turn, "items": [], "status": "failed" if error else "completed", "error": error}}})
        elif method == "mcpServer/tool/call" and params.get("threadId") in threads:
            try: emit({"id": rid, "result": tools[params["threadId"]].call(params.get("server", ""), params.get("tool", ""), params.get("arguments") or {})})
            except Cannot as refused: emit({"id": rid, "error": {"code": -32600, "message": str(refused)}})
        else:
            emit({"id": rid, "error": {"code": -32601, "message": f"{method} is not available in the codex stand-in."}})
    for thread in tools.values(): thread.close()
    return 0


# ---------------------------------------------------------------- command lines

def main(agent):
    argv = sys.argv[1:]
    options, flags, words = parse(agent, argv)
    try:
        sys.exit(run(agent, options, flags, words))
    except (BrokenPipeError, KeyboardInterrupt):
        sys.exit(1)


def run(agent, options, flags, words):
    if "--version" in flags:
        print(VERSIONS[agent] + " (stand-in)"); return 0
    if agent == "freebuff":
        print(f"Freebuff stand-in in {os.getcwd()}: no model service is reachable here. Press Enter to exit.", flush=True)
        sys.stdin.readline()
        return 0
    if agent == "codex":
        if words == ["login"]: return sign_in(agent)
        if words == ["login", "status"]: return status(agent)
        if words[:2] == ["mcp", "login"] and len(words) == 3: return mcp_login(words[2], options)
        if words[:1] == ["app-server"]: return app_server(options)
        if words[:2] == ["exec", "resume"] and words[-1:] == ["-"] and len(words) == 4:
            return stage(agent, sys.stdin.read(), config(options, "sandbox_mode") == "workspace-write", options.get("--model", ""), words[2])
        if words == ["exec", "-"]:
            return stage(agent, sys.stdin.read(), options.get("--sandbox") == "workspace-write", options.get("--model", ""))
    elif agent == "claude":
        if words == ["auth", "login"]: return sign_in(agent)
        if words == ["auth", "status"]: return status(agent)
        if "--print" in flags and options.get("--input-format") == "stream-json": return claude_stream()
        if "--print" in flags and not words:
            return stage(agent, sys.stdin.read(), options.get("--permission-mode") in ("acceptEdits", "bypassPermissions"),
                         options.get("--model", ""), options.get("--resume", ""))
    elif agent in ("opencode", "kilo"):
        if words == ["auth", "login"]: return sign_in(agent)
        if agent == "opencode" and words == ["auth", "list"]: return status(agent)
        if agent == "kilo" and words == ["profile"]: return status(agent)
        if words == ["models"]: return line_models(agent)
        if words[:1] == ["run"] and len(words) == 2:
            return stage(agent, words[1], options.get("--agent") == "build", options.get("--model", ""))
    else:
        if agent == "agy" and words == ["models"]: return line_models(agent)
        if "-p" in options:
            mode = options.get("--mode") == "accept-edits" if agent == "agy" else options.get("--approval-mode") in ("auto_edit", "yolo")
            return stage(agent, options["-p"], mode, options.get("--model", ""))
        if not words and not options:
            if (name := account(agent)): print(f"Signed in as {name}. The interactive screen is not part of this stand-in."); return 0
            return sign_in(agent)
    print(f"{agent} (stand-in): unsupported arguments: {' '.join(sys.argv[1:])}", file=sys.stderr)
    return 2
