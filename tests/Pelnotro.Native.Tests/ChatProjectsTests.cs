/*
 * Checks ChatProjects.Group and ChatProjects.Root on chats made by the Chat helper. The expected
 * group roots, display names and session order show how chats are grouped and sorted.
 */
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

public sealed class ChatProjectsTests
{
    /// <summary>
    /// The creation time is the Unix epoch plus the given minutes, so a larger number means a newer
    /// chat. With an empty source, Root returns the chat's own Project, as the last assertion
    /// shows.
    /// </summary>
    static ChatSession Chat(string project, int minutes, string source = "") =>
        new(Guid.NewGuid(), "Chat", DateTimeOffset.UnixEpoch.AddMinutes(minutes),
            WorkflowSettings.Default with { Project = project, SourceProject = source });

    [Fact]
    public void ChatsGroupUnderTheirProjectRootNewestFirst()
    {
        var old = Chat("/work/app/", 1);
        var worktree = Chat("/data/worktrees/app-feature", 5, source: "/work/app/");
        var loose = Chat("", 3);
        var other = Chat("/work/site", 2);

        var groups = ChatProjects.Group([old, other, loose, worktree]);

        // A worktree chat belongs to the project it was made from; names come from the last folder.
        Assert.Equal(["/work/app/", "", "/work/site"], groups.Select(group => group.Root));
        Assert.Equal(["app", "Unassigned chats", "site"], groups.Select(group => group.Name));
        // The worktree chat (minute 5) comes before the plain app chat (minute 1).
        Assert.Equal([worktree.Id, old.Id], groups[0].Sessions.Select(chat => chat.Id));
        Assert.Equal("/work/app/", ChatProjects.Root(worktree.Settings));
        Assert.Equal("/work/site", ChatProjects.Root(other.Settings));
    }
}
