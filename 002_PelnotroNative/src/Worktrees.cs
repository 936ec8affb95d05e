using System.Text.RegularExpressions;
using System.Text.Json;
using System.IO.Compression;

namespace Pelnotro.Native;

public sealed record WorktreeInfo(Guid Id, string SourceProject, string Root, string Project, string Branch, DateTimeOffset Created);

/// <summary>Creates isolated Git worktrees without changing the repository's normal checkout or index.</summary>
public sealed class Worktrees
{
    /// <summary>
    /// Creates a new branch in a separate worktree, leaving the current checkout alone.
    /// </summary>
    private readonly RunStore store;
    private readonly ICommandRunner commands;
    public Worktrees(RunStore store, ICommandRunner commands) { this.store = store; this.commands = commands; }

    public async Task<WorktreeInfo> CreateAsync(string project, string branch, CancellationToken token)
    {
        project = WorkflowEngine.ProjectKey(project);
        branch = branch.Trim();
        // Requires a leading alphanumeric and bans "..". Git's own check-ref-format runs later for
        // the remaining rules.
        if (branch.Length is < 1 or > 100 || !Regex.IsMatch(branch, "^[a-zA-Z0-9][a-zA-Z0-9._/\\-]*$") || branch.Contains("..")) throw new ArgumentException("Use a new branch name with letters, numbers, dashes, dots and slashes.");
        Task<CommandResult> Run(params string[] args) => commands.RunAsync(new("git", args, CaptureLimit: 1_000_000), project, TimeSpan.FromSeconds(45), cancellation: token);
        CommandResult root = await Run("rev-parse", "--show-toplevel");
        if (root.ExitCode != 0) throw new InvalidOperationException("Git worktrees require a Git repository with a commit. This folder can still use normal project chats and stage logs.");
        // The top level is normalized the same way as project so the relative path below is
        // meaningful.
        string rootPath = WorkflowEngine.ProjectKey(root.Output.Trim());
        if ((await Run("rev-parse", "--verify", "HEAD")).ExitCode != 0) throw new InvalidOperationException("This repository needs its first commit before a worktree can be created. PELNOTRO will not commit your files automatically.");
        if ((await Run("check-ref-format", "--branch", branch)).ExitCode != 0) throw new ArgumentException("Git rejected that branch name.");
        // show-ref exits 0 only when the branch exists, and an existing branch is refused so none
        // is reused or overwritten.
        if ((await Run("show-ref", "--verify", "--quiet", "refs/heads/" + branch)).ExitCode == 0) throw new ArgumentException("That branch already exists. Choose a new branch name.");
        // The project may be a subfolder of the repository. The same subfolder is located inside
        // the new worktree.
        string relative = Path.GetRelativePath(rootPath, project);
        if (relative.StartsWith("..") || Path.IsPathRooted(relative)) throw new InvalidOperationException("The selected project is outside its Git root.");
        Guid id = Guid.NewGuid();
        // A fresh GUID in "N" form gives a 32-character hex folder that cannot collide with
        // earlier worktrees.
        string destination = Path.Combine(store.WorktreeDirectory, id.ToString("N"));
        // The new branch starts from HEAD, and the source checkout's index and files are not
        // touched.
        CommandResult add = await Run("worktree", "add", "-b", branch, destination, "HEAD");
        if (add.ExitCode != 0) throw new InvalidOperationException("Git could not create the worktree: " + AgentActivityParser.Safe(add.Error));
        string worktreeProject = relative == "." ? destination : Path.Combine(destination, relative);
        var info = new WorktreeInfo(id, project, destination, worktreeProject, branch, DateTimeOffset.UtcNow);
        store.SaveWorktree(info);
        return info;
    }
}
