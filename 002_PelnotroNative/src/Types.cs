/*
 * Immutable records for a workflow's project and ordered stages, a chat session that carries those
 * settings, and stage results with their file changes alongside timestamped activity entries
 * tagged by stage index.
 */
#nullable enable
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
namespace Pelnotro.Native{
/// <summary>
/// TokenBudget defaults to 6,000,000, and the source project and worktree branch default to empty
/// strings.
/// </summary>
public sealed record WorkflowSettings(string Project,Stage[]Stages,string SourceProject="",string WorktreeBranch="",long TokenBudget=6_000_000){
/// <summary>
/// Being expression-bodied, each read builds a new settings object and stage array, so editing one
/// result leaves later defaults untouched.
/// </summary>
public static WorkflowSettings Default=>new("",[new("Planning",StageRole.Plan,Agent.Codex),new("Implementation",StageRole.Implementation,Agent.Codex,"","",true),new("Review",StageRole.Review,Agent.Codex,"","",false,false,"",null,true)]);}
/// <summary>
/// Updated starts equal to Created unless an initializer sets it, Draft starts empty and Tracker
/// starts null.
/// </summary>
public sealed record ChatSession(Guid Id,string Title,DateTimeOffset Created,WorkflowSettings Settings){public DateTimeOffset Updated{get;init;}=Created;public string Draft{get;init;}="";public TrackerLink? Tracker{get;init;}}
public sealed record FileChange(string Path,string Kind,int Added=0,int Removed=0,string Base="");
public sealed record StageResult(string Name,Agent Agent,string Report,string Diagnostics,FileChange[]Changes,string Account="Default CLI account",string Model="",string Effort="");
public sealed record RunActivity(DateTimeOffset Time,int StageIndex,string Kind,string Message);
}
