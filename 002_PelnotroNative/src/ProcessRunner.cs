/*
 * Starts external command-line tools as child processes with redirected UTF-8 streams, and turns
 * what they return into results for the rest of the application. ReadCatalogAsync and
 * RunInteractiveAsync exchange newline-delimited JSON over stdin and stdout with an agent CLI.
 * RunAsync runs a plain command and captures its output up to a limit. Every path builds its
 * process through StartInfo and resolves executables through Find, and both of those use the same
 * ordered list from SearchDirectories. After any failure, each protocol method kills the child,
 * cancels its deadline and waits for the stream readers to finish before it rethrows or returns.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace Pelnotro.Native;

/// <summary>
/// The three interface roles share the static helpers below, and the only instance state is the
/// RequestUserAsync callback.
/// </summary>
public sealed class ProcessRunner : IInteractiveAgentRunner, ICommandRunner, ICliCatalogReader
{
    /// <summary>
    /// This is the default character cap for DrainAsync, which keeps only the last OutputLimit
    /// characters of a stream.
    /// </summary>
    const int OutputLimit = 1_000_000;

    /// <summary>
    /// Performs one handshake with the CLI on stdin and stdout and returns the model list as a
    /// detached JsonElement. If the executable cannot be found, this throws before any process
    /// starts.
    /// </summary>
    public async Task<JsonElement> ReadCatalogAsync(Command command, Agent agent, string project, CancellationToken token)
    {
        var executable = Find(command.Executable) ?? throw new InvalidOperationException($"Install {command.Executable} and sign in from Connections first.");
        // The linked source expires after 30 seconds or when the caller cancels, whichever comes
        // first, and every read and write below observes it.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(30));
        using var process = new Process { StartInfo = StartInfo(executable, command, project) };
        process.Start();
        // Stderr is drained concurrently so that a child writing a lot of diagnostics cannot block
        // on a full pipe while stdout is being read.
        var errors = DrainAsync(process.StandardError, new StringBuilder(), null, deadline.Token, OutputLimit);
        // When the deadline fires, the whole process tree is killed, and this also unblocks any
        // pending ReadLineAsync. Errors from a process that has already exited are swallowed.
        using var cancellation = deadline.Token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } });
        async Task Send(object message)
        {
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(message).AsMemory(), deadline.Token);
            await process.StandardInput.FlushAsync(deadline.Token);
        }
        // Reads stdout line by line until a parsed object satisfies the predicate. Lines that are
        // not JSON are skipped, and the running character total is capped at 2,000,000 across the
        // lines read.
        async Task<JsonElement> Read(Func<JsonElement, bool> match)
        {
            var total = 0;
            while (await process.StandardOutput.ReadLineAsync(deadline.Token) is { } text)
            {
                total += text.Length;
                if (total > 2_000_000) throw new InvalidOperationException("The model catalog response was too large.");
                try
                {
                    // Clone is needed because the JsonDocument is disposed when this block ends,
                    // which would invalidate RootElement.
                    using var document = JsonDocument.Parse(text);
                    if (match(document.RootElement)) return document.RootElement.Clone();
                }
                catch (JsonException) { }
            }
            throw new InvalidOperationException("The CLI closed before returning its model catalog. Check the account in Connections.");
        }
        // The failure is captured rather than thrown so that the cleanup after this block always
        // runs, and it is rethrown later with its original stack trace.
        ExceptionDispatchInfo? failure = null;
        JsonElement result = default;
        try
        {
            // A cancellation caused only by the 30-second deadline becomes a timeout message. A
            // cancellation requested by the caller still propagates as OperationCanceledException.
            try
            {
                // The first branch sends a single control_request and matches its reply by type
                // and request_id. The other branch speaks a JSON-RPC style protocol with numeric
                // ids.
                if (agent == Agent.Claude)
                {
                    await Send(new { type = "control_request", request_id = "pelnotro-models", request = new { subtype = "initialize" } });
                    var response = await Read(e => AgentCli.ReadString(e, "type") == "control_response" && e.TryGetProperty("response", out var value) && AgentCli.ReadString(value, "request_id") == "pelnotro-models");
                    var inner = response.GetProperty("response");
                    if (AgentCli.ReadString(inner, "subtype") == "error") throw new InvalidOperationException("Claude could not load models. Check the selected account in Connections.");
                    // The models array is nested at response.response.models inside the
                    // control_response envelope.
                    result = inner.GetProperty("response").GetProperty("models").Clone();
                }
                else
                {
                    // Id 1 is reserved for initialize, and a response carrying an error property
                    // aborts the handshake.
                    await Send(new { id = 1, method = "initialize", @params = new { clientInfo = new { name = "pelnotro-native", title = "PELNOTRO Agents Hub", version = "0.6.3" } } });
                    var response = await Read(e => e.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.GetInt32() == 1);
                    if (response.TryGetProperty("error", out _)) throw new InvalidOperationException("Codex initialization failed. Check the CLI configuration in Connections.");
                    // The initialized notification has no id, so no reply is awaited before paging
                    // begins.
                    await Send(new { method = "initialized" });
                    var models = new List<JsonElement>();
                    string? cursor = null;
                    // Page requests use ids from 2 upward, so each reply can be matched to the
                    // request that produced it.
                    var requestId = 2;
                    do
                    {
                        await Send(new { id = requestId, method = "model/list", @params = new { limit = 100, includeHidden = false, cursor } });
                        var list = await Read(e => e.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.GetInt32() == requestId);
                        if (list.TryGetProperty("error", out _)) throw new InvalidOperationException("Codex could not load models. Reconnect the selected account and refresh models.");
                        var parsed = list.GetProperty("result");
                        models.AddRange(parsed.GetProperty("data").EnumerateArray().Select(e => e.Clone()));
                        cursor = AgentCli.ReadString(parsed, "nextCursor");
                        requestId++;
                        // Requests use ids 2 through 12, which allows at most 11 pages of 100
                        // models. If a cursor is still pending after id 12 has been read, the
                        // catalog is rejected instead of being fetched forever.
                        if (requestId > 12 && cursor.Length > 0) throw new InvalidOperationException("The CLI model catalog exceeded the supported size.");
                    } while (!string.IsNullOrEmpty(cursor));
                    // The collected pages are re-serialized into a single JSON array, so both
                    // branches return an array of model objects.
                    result = JsonSerializer.SerializeToElement(models);
                }
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new InvalidOperationException("Loading models timed out. Check sign-in or refresh the model list."); }
        }
        catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); }
        // Cleanup runs on success and on failure alike. The CLI is never left running once the
        // catalog has been read.
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        deadline.Cancel();
        // Cancelling the deadline first lets the stderr drain end. Exceptions from the drain are
        // ignored here so that they cannot hide the captured failure.
        try { await process.WaitForExitAsync(); await errors; } catch (OperationCanceledException) { } catch (IOException) { }
        failure?.Throw();
        return result;
    }

    /// <summary>
    /// This callback must be set before RunInteractiveAsync can start a process. It receives each
    /// permission or input request from the agent, and the object it returns is sent back as that
    /// request's JSON-RPC result.
    /// </summary>
    public Func<AgentRequest, CancellationToken, Task<object?>>? RequestUserAsync { get; set; }

    /// <summary>
    /// Drives one agent session: initialize, start a thread, run tool readiness checks, then run
    /// one turn if the prompt is non-empty. The returned CommandResult holds the last agent message
    /// as output and any turn error as the error text.
    /// </summary>
    public async Task<CommandResult> RunInteractiveAsync(Command command, string project, Stage stage, string prompt, Action<string> line, Action<string> log, CancellationToken token)
    {
        // Without an approval callback, nothing is started and exit code 1 is returned.
        if (RequestUserAsync is null) return new(1, "", "Interactive tools require the native approval window. No model request was sent.", false, false);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The session deadline is 30 minutes, and hitting it produces exit code 124 further down.
        deadline.CancelAfter(TimeSpan.FromMinutes(30));
        var ct = deadline.Token;
        using var process = new Process { StartInfo = StartInfo(Find(command.Executable) ?? command.Executable, command, project) };
        process.Start();
        using var cancellation = ct.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } });
        // Stderr is only drained here, with an 8000-character cap. Its text does not appear in the
        // returned result.
        var errors = DrainAsync(process.StandardError, new StringBuilder(), null, ct, 8000);
        var sequence = 0;
        var done = false;
        var failed = "";
        var output = "";
        JsonElement usage = default;
        async Task Send(object value)
        {
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(value).AsMemory(), ct);
            await process.StandardInput.FlushAsync(ct);
        }
        // Reads exactly one protocol line. End of stream becomes an IOException, and malformed
        // JSON throws JsonException, which the outer catch turns into an exit code 1 result.
        async Task<JsonElement> ReadCodex()
        {
            var text = await process.StandardOutput.ReadLineAsync(ct) ?? throw new IOException("Codex closed its tool connection.");
            // The limit is 32,000,000 characters on a single line.
            if (text.Length > 32_000_000) throw new IOException("Codex tool response exceeded the supported limit.");
            using var document = JsonDocument.Parse(text);
            return document.RootElement.Clone();
        }
        // Dispatches one message from the agent. Messages that have both an id and a method are
        // requests from the agent that need an answer. All other messages are notifications that
        // update output, usage, the done flag or the log.
        async Task Handle(JsonElement message)
        {
            var method = AgentCli.ReadString(message, "method");
            var parameters = message.TryGetProperty("params", out var value) ? value : default;
            if (message.TryGetProperty("id", out var id) && method.Length > 0)
            {
                log("Permission / input request: " + method);
                // The chat and account ids come from optional environment entries on the command.
                // A missing or unparsable value becomes null rather than an error.
                Guid? chat = command.Environment?.TryGetValue("PELNOTRO_APPROVAL_CHAT", out var chatText) == true && Guid.TryParse(chatText, out var chatId) ? chatId : null;
                Guid? account = command.Environment?.TryGetValue("PELNOTRO_APPROVAL_ACCOUNT", out var accountText) == true && Guid.TryParse(accountText, out var accountId) ? accountId : null;
                // The agent waits for this reply, so the session stays paused until the user
                // answers or the deadline cancels ct.
                var answer = await RequestUserAsync!(new AgentRequest(method, parameters.Clone(), chat, project, account), ct);
                await Send(new { id = id.Clone(), result = answer });
                log("Permission / input response sent.");
                return;
            }
            // Each completed agent message overwrites output, so the result carries the last
            // message of the turn.
            if (method == "item/completed" && parameters.TryGetProperty("item", out var item))
            {
                var kind = AgentCli.ReadString(item, "type");
                if (kind == "agentMessage")
                {
                    output = AgentCli.ReadString(item, "text");
                    // The message is re-emitted to the line callback in the
                    // item.completed/agent_message shape.
                    line(JsonSerializer.Serialize(new { type = "item.completed", item = new { type = "agent_message", text = output } }));
                }
                else if (kind is "mcpToolCall" or "commandExecution" or "fileChange")
                {
                    // Images are saved only when the item is an mcpToolCall from the
                    // pelnotro_figma server with an object result, and the command supplies a
                    // non-null PELNOTRO_PREVIEW_DIRECTORY.
                    if (kind == "mcpToolCall" && AgentCli.ReadString(item, "server") == "pelnotro_figma" && item.TryGetProperty("result", out var toolResult) && toolResult.ValueKind == JsonValueKind.Object
                        && command.Environment?.TryGetValue("PELNOTRO_PREVIEW_DIRECTORY", out var previews) == true && previews != null)
                    {
                        var saved = PreviewEvidence.SaveMcpImages(previews, toolResult);
                        if (saved > 0) log($"Captured {saved} Figma preview image(s).");
                    }
                    var status = AgentCli.ReadString(item, "status");
                    var tool = AgentCli.ReadString(item, "tool");
                    log($"{kind} {tool} · {status}" + (item.TryGetProperty("error", out var toolError) && toolError.ValueKind != JsonValueKind.Null ? " · " + AgentCli.Excerpt(toolError.ToString(), 1500) : ""));
                }
            }
            if (method == "item/started" && parameters.TryGetProperty("item", out var started))
            {
                var startedKind = AgentCli.ReadString(started, "type");
                if (startedKind is "mcpToolCall" or "commandExecution") log(startedKind + " · " + AgentCli.ReadString(started, "tool") + " " + AgentCli.ReadString(started, "command"));
            }
            // Only the latest cumulative total is kept. Each update replaces the previous
            // snapshot.
            if (method == "thread/tokenUsage/updated" && parameters.TryGetProperty("tokenUsage", out var tokenUsage) && tokenUsage.TryGetProperty("total", out var total)) usage = total.Clone();
            // turn/completed ends the read loop in the main flow. A turn.completed usage line is
            // emitted only if a usage snapshot with input and output token counts has arrived
            // earlier.
            if (method == "turn/completed")
            {
                done = true;
                if (usage.ValueKind == JsonValueKind.Object && usage.TryGetProperty("inputTokens", out var input) && usage.TryGetProperty("outputTokens", out var outputTokens))
                    line(JsonSerializer.Serialize(new { type = "turn.completed", usage = new { input_tokens = input.Clone(), cached_input_tokens = usage.TryGetProperty("cachedInputTokens", out var cached) ? cached.Clone() : (JsonElement?)null, output_tokens = outputTokens.Clone() } }));
                var turn = parameters.GetProperty("turn");
                // Any status other than completed sets failed, using the turn's error excerpt when
                // there is one. A non-empty failed later becomes exit code 1.
                if (AgentCli.ReadString(turn, "status") != "completed") failed = turn.TryGetProperty("error", out var turnError) ? AgentCli.Excerpt(turnError.ToString(), 2000) : "The agent turn did not complete.";
            }
        }
        // Sends a numbered request and blocks until the reply with the same id arrives. Messages
        // that arrive in between, including approval requests, go through Handle so the agent is
        // never left waiting. A reply that carries an error throws InvalidOperationException.
        async Task<JsonElement> Request(string method, object parameters)
        {
            var id = ++sequence;
            await Send(new { id, method, @params = parameters });
            while (true)
            {
                var message = await ReadCodex();
                // A reply is recognised by having no method property and a numeric id equal to
                // this request's id. Messages from the agent that carry both a method and an id
                // are not mistaken for replies.
                if (!message.TryGetProperty("method", out _) && message.TryGetProperty("id", out var value) && value.ValueKind == JsonValueKind.Number && value.GetInt32() == id)
                {
                    if (message.TryGetProperty("error", out var requestError)) throw new InvalidOperationException(AgentCli.Excerpt(requestError.ToString(), 1800));
                    return message.GetProperty("result").Clone();
                }
                await Handle(message);
            }
        }
        ExceptionDispatchInfo? failure = null;
        CommandResult? result = null;
        try
        {
            // The first request always takes id 1, because sequence starts at 0.
            await Request("initialize", new { clientInfo = new { name = "pelnotro-native", version = "0.9.7" }, capabilities = new { experimentalApi = true } });
            await Send(new { method = "initialized" });
            // Only the Implementation role gets a workspace-write sandbox, and every other role is
            // read-only. An empty model or effort is sent as null.
            var thread = await Request("thread/start", new { cwd = project, approvalPolicy = "on-request", sandbox = stage.Role == StageRole.Implementation ? "workspace-write" : "read-only", ephemeral = true, model = stage.Model.Length == 0 ? null : stage.Model });
            var threadId = thread.GetProperty("thread").GetProperty("id").GetString()!;
            // Calls one MCP tool directly through the thread as a readiness probe, before any
            // prompt is sent. The call fails if isError is true in the result or if an error
            // property is present.
            async Task CallTool(string server, string tool, object arguments)
            {
                log($"Checking {server}/{tool} through Codex before any model request.");
                var response = await Request("mcpServer/tool/call", new { threadId, server, tool, arguments });
                // Some responses nest the tool outcome under result and others are the outcome
                // themselves, so both shapes are accepted.
                var outcome = response.TryGetProperty("result", out var inner) ? inner : response;
                if (outcome.TryGetProperty("isError", out var isError) && isError.ValueKind == JsonValueKind.True) throw new InvalidOperationException("Tool readiness failed: " + AgentCli.Excerpt(outcome.ToString(), 2000));
                if (response.TryGetProperty("error", out var toolError) && toolError.ValueKind != JsonValueKind.Null) throw new InvalidOperationException("Tool readiness failed: " + AgentCli.Excerpt(toolError.ToString(), 2000));
            }
            // The probes run only for the features the stage enables. For example, a stage with
            // BrowserTesting set and an empty FigmaUrl makes one call, browser_navigate to
            // about:blank.
            if (stage.BrowserTesting) await CallTool("pelnotro_browser", "browser_navigate", new { url = "about:blank" });
            if (stage.FigmaUrl.Length > 0) await CallTool("pelnotro_figma", "whoami", new { });
            // An empty prompt turns the method into a readiness check only, which returns exit
            // code 0 without starting a turn.
            if (prompt.Length == 0)
            {
                result = new(0, "Tool readiness passed without a model request.", "");
            }
            else
            {
                log("Tool readiness passed. Starting the selected model; permission requests appear in PELNOTRO.");
                // The turn/start reply only acknowledges the turn. The loop that follows then
                // consumes notifications until turn/completed sets done.
                await Request("turn/start", new { threadId, input = new[] { new { type = "text", text = prompt } }, effort = stage.Effort.Length == 0 ? null : stage.Effort });
                while (!done) await Handle(await ReadCodex());
                // Exit code 0 means the turn reported completed, and 1 means failed was set.
                result = new(failed.Length > 0 ? 1 : 0, output, failed);
            }
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or System.Text.Json.JsonException)
        {
            // Protocol, IO and JSON errors all become exit code 1, with the exception message
            // passed through AgentActivityParser.Safe. Output produced before the failure is kept.
            result = new(1, output, $"Agent/tool connection needs attention: {AgentActivityParser.Safe(error.Message)}");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // This filter matches only when the deadline expired and the caller did not cancel. A
            // caller's cancellation falls through to the capture below and is rethrown after
            // cleanup.
            result = new(124, output, "The agent/tool connection timed out.", true);
        }
        catch (Exception error) { failure = ExceptionDispatchInfo.Capture(error); }
        try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { }
        deadline.Cancel();
        try { await process.WaitForExitAsync(); await errors; } catch (OperationCanceledException) { } catch (IOException) { }
        failure?.Throw();
        // Every path that reaches this line has assigned result, because an unassigned result
        // means failure was captured and has already been thrown.
        return result!;
    }

    /// <summary>
    /// Runs a non-interactive command, optionally writing input to stdin. Exit code 127 means the
    /// executable is missing or could not be started, 124 means the timeout was reached, and any
    /// other value is the child's own exit code.
    /// </summary>
    public async Task<CommandResult> RunAsync(Command command, string project, TimeSpan timeout, string? input, Action<string>? line, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Passing the project lets Find prefer the project's .venv for Python tool names.
        var executable = Find(command.Executable, project);
        if (executable is null) return new(127, "", $"{command.Executable} is unavailable on PATH.", false, false);
        using var process = new Process { StartInfo = StartInfo(executable, command, project) };
        try { process.Start(); }
        catch (System.ComponentModel.Win32Exception error) { return new(127, "", error.Message, false, false); }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(timeout);
        using var kill = deadline.Token.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch (InvalidOperationException) { } catch (System.ComponentModel.Win32Exception) { } });
        var output = new StringBuilder();
        var errors = new StringBuilder();
        // Both streams are drained before stdin is written, so a child that fills its output pipes
        // cannot deadlock against the write. Only stdout goes to the line callback and uses the
        // command's own capture limit.
        var stdout = DrainAsync(process.StandardOutput, output, line, deadline.Token, command.CaptureLimit);
        var stderr = DrainAsync(process.StandardError, errors, null, deadline.Token);
        try
        {
            if (input != null) await process.StandardInput.WriteAsync(input.AsMemory(), deadline.Token);
            // Closing stdin signals end of input; a child that exits early makes the write fail
            // with IOException, which is ignored. A write still blocked at the deadline is
            // cancelled; the wait below then reports the timeout or the caller's cancellation.
            await process.StandardInput.DisposeAsync();
        }
        catch (IOException) { }
        catch (OperationCanceledException) { }
        try
        {
            await Task.WhenAll(process.WaitForExitAsync(deadline.Token), stdout, stderr);
            // The last flag is true when the stdout buffer length equals CaptureLimit, which is
            // the length the trim in DrainAsync leaves once earlier text has been dropped.
            return new(process.ExitCode, output.ToString(), errors.ToString(), false, output.Length == command.CaptureLimit);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // The process has already been killed by the deadline registration. Waiting for the
            // drains means that the partial output returned with code 124 includes everything read
            // up to that point.
            await DrainCanceledAsync(stdout, stderr);
            return new(124, output.ToString(), errors.ToString(), true, false);
        }
        catch (OperationCanceledException)
        {
            // A caller's cancellation is rethrown only after the readers have stopped, so they no
            // longer touch the buffers.
            await DrainCanceledAsync(stdout, stderr);
            throw;
        }
    }

    /// <summary>
    /// Waits for both stream readers to finish, ignoring the cancellation and pipe errors that a
    /// killed process produces.
    /// </summary>
    static async Task DrainCanceledAsync(Task stdout, Task stderr)
    {
        try { await Task.WhenAll(stdout, stderr); }
        catch (OperationCanceledException) { }
        catch (IOException) { }
    }

    /// <summary>
    /// Appends each line to the buffer and keeps only the newest limit characters. For example,
    /// with a limit of 10, a one-character newline and a 12-character line abcdefghijkl, the buffer
    /// keeps cdefghijkl plus the newline, which is 11 characters, and then the oldest character is
    /// removed.
    /// </summary>
    static async Task DrainAsync(StreamReader reader, StringBuilder output, Action<string>? line, CancellationToken cancellation, int limit = OutputLimit)
    {
        while (await reader.ReadLineAsync(cancellation) is { } text)
        {
            // A single line longer than the limit is cut to its tail before it is appended.
            var visible = text.Length <= limit ? text : text[^limit..];
            output.AppendLine(visible);
            // The trim drops text from the front, so the oldest output is lost first.
            if (output.Length > limit) output.Remove(0, output.Length - limit);
            line?.Invoke(visible);
        }
    }

    /// <summary>
    /// Builds the start info used by every runner: redirected UTF-8 streams, stdin without a
    /// byte-order mark, no window, the project as working directory, and an environment assembled
    /// here.
    /// </summary>
    static ProcessStartInfo StartInfo(string executable, Command command, string project)
    {
        var arguments = command.Arguments;
        var info = new ProcessStartInfo(executable) { WorkingDirectory = project, UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        if (!OperatingSystem.IsWindows())
        {
            // A physical working directory remains authoritative on macOS.
            // Replace shell-provided PWD after a Dock/AppleScript relaunch.
            info.Environment["PWD"] = project;
        }
        // The cmd.exe path is used only for .cmd executables on Windows. Every other executable
        // gets its arguments one by one through ArgumentList.
        if (OperatingSystem.IsWindows() && executable.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase))
        {
            // Fixed CreateProcess controls the shim argv; cmd.exe '^' escaping is not an argument protocol.
            var argv = new[] { executable }.Concat(arguments).ToArray();
            // Any argument that contains quotes, expansion characters, redirection or pipe
            // characters, a caret or a line break is rejected. Otherwise plain quoting could not
            // keep it a single literal argument.
            if (argv.Any(word => word.IndexOfAny(['"', '%', '!', '&', '|', '<', '>', '^', '\r', '\n']) >= 0)) throw new InvalidOperationException("The Windows CLI shim requires a native executable for these arguments.");
            info.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
            // /d skips AutoRun commands and /v:off disables delayed expansion. /s /c strips only
            // the outer quote pair, so with argv tool.cmd, run and a b the command line becomes /d
            // /v:off /s /c ""tool.cmd" "run" "a b"".
            info.Arguments = "/d /v:off /s /c \"" + string.Join(' ', argv.Select(word => "\"" + word + "\"")) + "\"";
        }
        else foreach (var argument in arguments) info.ArgumentList.Add(argument);
        // This stops git invocations in the child from taking optional locks in the repository.
        info.Environment["GIT_OPTIONAL_LOCKS"] = "0";
        var virtualEnvironment = VirtualEnvironment(project);
        // PATH is replaced rather than extended. The project .venv bin directory comes first,
        // followed by the shared search directories in their order.
        var directories = (virtualEnvironment is null ? [] : new[] { VenvBin(virtualEnvironment) }).Concat(SearchDirectories()).ToArray();
        if (virtualEnvironment is not null) { info.Environment["VIRTUAL_ENV"] = virtualEnvironment; info.Environment["PYTHONNOUSERSITE"] = "1"; }
        info.Environment["PATH"] = string.Join(Path.PathSeparator, directories);
        // Entries from the command are applied last, so they override everything set above, and a
        // null value removes the variable completely.
        if (command.Environment != null) foreach (var (name, value) in command.Environment) { if (value is null) info.Environment.Remove(name); else info.Environment[name] = value; }
        return info;
    }

    /// <summary>
    /// A project counts as having a virtual environment only if .venv contains a python executable
    /// in its platform bin folder. The returned path is the .venv root, not the bin folder.
    /// </summary>
    public static string? VirtualEnvironment(string project) { var root = Path.Combine(project, ".venv"); return File.Exists(Path.Combine(VenvBin(root), OperatingSystem.IsWindows() ? "python.exe" : "python")) ? root : null; }
    static string VenvBin(string path) => Path.Combine(path, OperatingSystem.IsWindows() ? "Scripts" : "bin");

    /// <summary>
    /// Returns the first matching file in search order, or null. The project argument matters only
    /// for the Python tool names listed below.
    /// </summary>
    public static string? Find(string name, string? project = null)
    {
        // Explicit paths cannot depend on the process directory or bundled environment.
        if (Path.IsPathFullyQualified(name)) return File.Exists(name) ? name : null;
        // On Windows, .exe is tried before .cmd in each directory. Elsewhere only the bare name is
        // tried.
        var extensions = OperatingSystem.IsWindows() ? new[] { ".exe", ".cmd" } : new[] { "" };
        var directories = SearchDirectories();
        // For python, python3, pip, pip3 and pytest, the project's .venv bin folder is searched
        // ahead of all other directories.
        if (project is not null && name is "python" or "python3" or "pip" or "pip3" or "pytest" && VirtualEnvironment(project) is { } env) directories = new[] { VenvBin(env) }.Concat(directories);
        foreach (var directory in directories)
        {
            // On Windows, python3 resolves to python.exe in the first directory that has one,
            // before the extension loop runs.
            if (OperatingSystem.IsWindows() && name == "python3" && File.Exists(Path.Combine(directory, "python.exe"))) return Path.Combine(directory, "python.exe");
            foreach (var extension in extensions) { var path = Path.Combine(directory, name + extension); if (File.Exists(path)) return path; }
        }
        return null;
    }

    /// <summary>
    /// This exposes the same search list that StartInfo writes into each child's PATH.
    /// </summary>
    public static string ExecutionPath => string.Join(Path.PathSeparator, SearchDirectories());

    /// <summary>
    /// Builds the ordered search list: the bundled Node directory, then managed bins, then entries
    /// from the current PATH, then fixed per-user candidates, then nvm installs. Duplicates are
    /// removed.
    /// </summary>
    static IEnumerable<string> SearchDirectories()
    {
        // GUI terminals often omit user/package-manager locations that interactive
        // shells expose, so add only common user-owned CLI directories locally.
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // Quotes are trimmed from each PATH entry, and relative entries are discarded, so
        // resolution never depends on the current directory.
        var path = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Select(item => item.Trim('"')).Where(Path.IsPathFullyQualified);
        var candidates = OperatingSystem.IsWindows()
            ? new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm") }
            : new[] { Path.Combine(profile, ".local", "bin"), Path.Combine(profile, "bin"), Path.Combine(profile, ".volta", "bin"), Path.Combine(profile, ".opencode", "bin"), Path.Combine(profile, ".bun", "bin"), Path.Combine(profile, ".pelnotro-agents-hub", "tools", "node_modules", ".bin"), "/opt/homebrew/bin", "/usr/local/bin", "/usr/bin", "/snap/bin" };
        // nvm version folders are ordered newest first by parsing their names without the leading
        // v, so v20.11.0 sorts before v18.19.1. Names that do not parse become version 0.0 and
        // sort last.
        var nvm = Path.Combine(profile, ".nvm", "versions", "node"); var nvmBins = !Directory.Exists(nvm) ? [] : Directory.EnumerateDirectories(nvm).OrderByDescending(directory => Version.TryParse(Path.GetFileName(directory).TrimStart('v'), out var version) ? version : new Version()).Select(directory => Path.Combine(directory, "bin"));
        // Because the bundled Node directory and managed bins are placed first, they win over
        // same-named tools found further down the list.
        var bundledNode = AgentSetup.BundledNodeDirectory; return (bundledNode is null ? [] : new[] { bundledNode }).Concat(AgentSetup.ManagedBins).Concat(path).Concat(candidates).Concat(nvmBins).Distinct();
    }
}
