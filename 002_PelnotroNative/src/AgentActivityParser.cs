/*
 * Turns one parsed JSON event from an agent command-line tool into zero or more labeled activity
 * records. Read branches on the agent and the event's "type" field, or its "event" field for
 * Antigravity, and each matching branch yields a record tagged Command, File, Output, OutputDelta,
 * Tool or Usage. Command text and tool labels pass through Safe, which shortens them via
 * AgentCli.Excerpt and masks credential-looking values. The numeric helpers fall back to "unknown"
 * or 0 when a field is missing or not a number.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
namespace Pelnotro.Native;
internal static class AgentActivityParser{
/// <summary>
/// The branches are separate ifs, not else-ifs, and the method is an iterator, so records are
/// produced only as the caller enumerates.
/// </summary>
public static IEnumerable<AgentActivity>Read(Agent agent,JsonElement item){
var type=AgentCli.ReadString(item,"type");
if(agent==Agent.Codex&&(type=="item.started"||type=="item.completed")&&item.TryGetProperty("item",out var payload)){
var kind=AgentCli.ReadString(payload,"type");
// The exit code is added only when exit_code is a JSON number, so a completed "ls" with exit_code
// 1 becomes "Finished · exit 1: ls".
if(kind=="command_execution"){var command=Safe(AgentCli.ReadString(payload,"command"));var code=payload.TryGetProperty("exit_code",out var exit)&&exit.ValueKind==JsonValueKind.Number?$" · exit {exit}":"";yield return new AgentActivity("Command",(type=="item.started"?"Started":"Finished")+code+": "+command);}
// Only the first ten entries of the changes array are reported.
if(kind=="file_change" && payload.TryGetProperty("changes",out var changes) && changes.ValueKind==JsonValueKind.Array){foreach(var change in changes.EnumerateArray().Take(10))yield return new AgentActivity("File",AgentCli.ReadString(change,"kind")+" "+AgentCli.ReadString(change,"path"));}
if(kind=="agent_message"&&type=="item.completed")yield return new AgentActivity("Output",AgentCli.ReadString(payload,"text"));
}
// Codex counts are shown as given, without summing; a missing input or output count prints
// "unknown", and a missing cached count prints "0".
if(agent==Agent.Codex&&type=="turn.completed"&&item.TryGetProperty("usage",out var usage)){var cached=usage.TryGetProperty("cached_input_tokens",out var c)&&c.ValueKind==JsonValueKind.Number?c.ToString():"0";yield return new AgentActivity("Usage",$"CLI reported input {ReadNumberText(usage,"input_tokens")} (cached {cached}) / output {ReadNumberText(usage,"output_tokens")} tokens. Independent verification follows.");}
// The reported input adds uncached, cache-creation and cache-read tokens, so 100, 20 and 500 give
// "input 620 (cached 500)".
if(agent==Agent.Claude&&type=="result"&&item.TryGetProperty("usage",out var claude)&&claude.ValueKind==JsonValueKind.Object){var cached=ReadLong(claude,"cache_read_input_tokens");yield return new AgentActivity("Usage",$"CLI reported input {ReadLong(claude,"input_tokens")+ReadLong(claude,"cache_creation_input_tokens")+cached} (cached {cached}) / output {ReadLong(claude,"output_tokens")} tokens.");}
// For tool_use, the input's command wins; if it is empty, file_path is used, and if both are empty
// only the tool name is shown. Text blocks are yielded without Safe.
if(agent==Agent.Claude&&type=="assistant"&&item.TryGetProperty("message",out var msg)&&msg.TryGetProperty("content",out var blocks)&&blocks.ValueKind==JsonValueKind.Array)foreach(var block in blocks.EnumerateArray()){if(AgentCli.ReadString(block,"type")=="tool_use"){var tool=block.TryGetProperty("input",out var input)?AgentCli.ReadString(input,"command"):"";if(tool.Length==0&&block.TryGetProperty("input",out input))tool=AgentCli.ReadString(input,"file_path");yield return new AgentActivity("Tool",AgentCli.ReadString(block,"name")+(tool.Length>0?": "+Safe(tool):""));}if(AgentCli.ReadString(block,"type")=="text")yield return new AgentActivity("Output",AgentCli.ReadString(block,"text"));}
if(agent==Agent.Claude&&type=="stream_event"&&item.TryGetProperty("event",out var delta)&&delta.TryGetProperty("delta",out var d)&&AgentCli.ReadString(d,"type")=="text_delta")yield return new AgentActivity("OutputDelta",AgentCli.ReadString(d,"text"));
// Input adds cache.read to input, so input 40 and read 60 give "input 100 (cached 60)"; a missing
// or non-object cache counts as 0.
if((agent==Agent.OpenCode||agent==Agent.Kilo)&&type=="step_finish"&&item.TryGetProperty("part",out var part)&&part.TryGetProperty("tokens",out var tokens)&&tokens.ValueKind==JsonValueKind.Object){var cache=tokens.TryGetProperty("cache",out var k)&&k.ValueKind==JsonValueKind.Object?ReadTokenCount(k,"read"):0;yield return new AgentActivity("Usage",$"CLI reported input {ReadTokenCount(tokens,"input")+cache} (cached {cache}) / output {ReadTokenCount(tokens,"output")} tokens.");}
if((agent==Agent.OpenCode||agent==Agent.Kilo)&&(type=="tool"||type=="tool_use")&&item.TryGetProperty("part",out var toolPart)){var label=AgentCli.ReadString(toolPart,"tool");if(toolPart.TryGetProperty("state",out var state))label+=" · "+AgentCli.ReadString(state,"status")+" · "+AgentCli.ReadString(state,"title");yield return new AgentActivity("Tool",Safe(label));}
if(agent==Agent.Antigravity&&AgentCli.ReadString(item,"event")=="step_update"&&item.TryGetProperty("step_update",out var update)){var step=AgentCli.ReadString(update,"step_type");if(step=="tool")yield return new AgentActivity("Tool",AgentCli.ReadString(update,"tool_name")+" · "+AgentCli.ReadString(update,"state"));if(step=="message"||step=="assistant")yield return new AgentActivity("OutputDelta",AgentCli.ReadString(update,"text_delta"));}
if(agent==Agent.Gemini&&type=="tool_use")yield return new AgentActivity("Tool",AgentCli.ReadString(item,"tool_name"));
if(agent==Agent.Gemini&&type=="message"&&AgentCli.ReadString(item,"role")=="assistant")yield return new AgentActivity("OutputDelta",AgentCli.ReadString(item,"content"));
}
/// <summary>
/// Excerpt runs first, then a case-insensitive match keeps the key and separator in group 1 and
/// replaces the value up to whitespace or a semicolon, so "password=abc; x" becomes
/// "password=[redacted]; x".
/// </summary>
public static string Safe(string text){return Regex.Replace(AgentCli.Excerpt(text,1600),@"(?i)((?:api[_-]?key|access[_-]?token|auth[_-]?token|password|secret)\s*[=:]\s*)[^\s;]+","$1[redacted]");}
/// <summary>
/// Returns the number's raw JSON text, so no numeric conversion can fail here.
/// </summary>
internal static string ReadNumberText(JsonElement value,string key)=>value.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Number?v.ToString():"unknown";
/// <summary>
/// Yields 0 when the key is absent, not a number, or does not fit an Int64, such as 2.5.
/// </summary>
internal static long ReadLong(JsonElement value,string key)=>value.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt64(out var r)?r:0;
internal static long ReadTokenCount(JsonElement value,string key)=>value.TryGetProperty(key,out var v)&&v.ValueKind==JsonValueKind.Number&&v.TryGetInt64(out var r)?r:0;
}
