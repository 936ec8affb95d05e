/*
 * Checks TestDatabases, and its use by WorkflowEngine, with the docker script from stubs/bin on
 * PATH. The theory detects a kind, starts that database, queries the expected server, stops it and
 * expects the query to fail. The second test runs a one-stage workflow that requires Docker.
 * Recorder captures the agent's PELNOTRO_TEST_DB_ variables and prompt, and the database must be
 * gone after the run.
 */
using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

// TestDatabases drives `docker`; stubs/bin/docker stands in for it with Debian's servers.
public sealed class TestDatabaseStandInTests
{
    readonly ICommandRunner runner = new ProcessRunner();

    /// <summary>
    /// The static constructor puts stubs/bin on PATH once, before any test in the class runs a
    /// command.
    /// </summary>
    static TestDatabaseStandInTests() => StandIn.OnPath();

    [Theory]
    [InlineData("Add a PostgreSQL table for invoices", "postgres", "PostgreSQL")]
    [InlineData("Fix the MySQL query on the orders page", "mysql", "MariaDB")]
    public async Task TheTasksEngineStartsLiveWithTheEnvironmentCredentialsAndStops(string task, string kind, string server)
    {
        var project = Directory.CreateTempSubdirectory("pelnotro-db-").FullName;
        // The project folder is empty, so the kind comes from the task text: PostgreSQL gives
        // postgres and MySQL gives mysql.
        Assert.Equal(kind, TestDatabases.Detect(project, task));
        var databases = new TestDatabases(runner);

        var (database, note) = await databases.StartAsync(kind, Guid.NewGuid(), false, null, CancellationToken.None);

        Assert.NotNull(database);
        Assert.Equal(database.PromptNote, note);
        try
        {
            // The query sits inside try, so the database is stopped and the folder deleted even
            // when an assertion fails. The query's error output becomes the failure message.
            var version = await Query(database.Environment);
            Assert.True(version.ExitCode == 0, version.Error);
            Assert.Contains(server, version.Output);
        }
        finally { await databases.StopAsync(database); Directory.Delete(project); }
        Assert.NotEqual(0, (await Query(database.Environment)).ExitCode);
    }

    [Fact]
    public async Task ARunGivesTheDockerStageAgentTheDatabaseEnvironmentAndNoteAndRemovesItAfter()
    {
        var root = Directory.CreateTempSubdirectory("pelnotro-db-run-").FullName;
        var project = Directory.CreateDirectory(Path.Combine(root, "project")).FullName;
        foreach (var args in new[] { new[] { "init", "-q" }, ["-c", "user.name=t", "-c", "user.email=t@t", "commit", "-q", "--allow-empty", "-m", "start"] })
            Assert.Equal(0, (await runner.RunAsync(new Command("git", args), project, TimeSpan.FromSeconds(20))).ExitCode);
        var agent = new Recorder(runner, Query);
        using var store = new RunStore(Path.Combine(root, "data"));
        var engine = new WorkflowEngine(store, agent);
        // The second default stage is marked RequiresDocker, so the engine must start a test
        // database for it.
        var stage = WorkflowSettings.Default.Stages[1] with { RequiresDocker = true };

        try
        {
            var run = await engine.ExecuteAsync(engine.Create(new WorkflowSettings(project, [stage]), "Add a PostgreSQL table for invoices"), "", _ => { }, _ => { }, default);

            Assert.Equal(RunStatus.Completed, run.Status);
            var (environment, prompt, live) = Assert.Single(agent.Agents);
            Assert.Equal(0, live.ExitCode);
            // Rebuilds a TestDatabase from the captured variables. Its PromptNote can then be
            // matched in the prompt, and its Environment queried after the run, when the
            // connection must fail.
            var db = new TestDatabase(environment["PELNOTRO_TEST_DB_KIND"], environment["PELNOTRO_TEST_DB_HOST"], int.Parse(environment["PELNOTRO_TEST_DB_PORT"]),
                environment["PELNOTRO_TEST_DB_NAME"], environment["PELNOTRO_TEST_DB_USER"], environment["PELNOTRO_TEST_DB_PASSWORD"], "");
            Assert.Equal("postgres", db.Kind);
            Assert.Contains(db.PromptNote, prompt);
            Assert.NotEqual(0, (await Query(db.Environment)).ExitCode);
        }
        finally { Directory.Delete(root, recursive: true); }
    }

    // Hands every command to the real runner; for an agent command that carries a test database it
    // keeps the environment and the prompt, and queries the database while the agent runs.
    sealed class Recorder(ICommandRunner inner, Func<IReadOnlyDictionary<string, string>, Task<CommandResult>> query) : ICommandRunner
    {
        public readonly List<(IReadOnlyDictionary<string, string>, string, CommandResult)> Agents = [];

        public async Task<CommandResult> RunAsync(Command command, string project, TimeSpan timeout, string? input = null, Action<string>? line = null, CancellationToken cancellation = default)
        {
            // docker commands pass straight through. Any other command whose environment has
            // PELNOTRO_TEST_DB_PORT is recorded as the agent.
            if (command.Executable != "docker" && command.Environment?.ContainsKey("PELNOTRO_TEST_DB_PORT") == true)
            {
                var environment = command.Environment.Where(pair => pair.Key.StartsWith("PELNOTRO_TEST_DB_")).ToDictionary(pair => pair.Key, pair => pair.Value!);
                // The prompt is the standard input or, when there is none, the arguments joined
                // with spaces. The query is awaited before the command is passed on.
                Agents.Add((environment, input ?? string.Join(" ", command.Arguments), await query(environment)));
            }
            return await inner.RunAsync(command, project, timeout, input, line, cancellation);
        }
    }

    Task<CommandResult> Query(IReadOnlyDictionary<string, string> db)
    {
        // The mysql kind is queried with the mariadb client and MYSQL_PWD, and any other kind with
        // psql and PGPASSWORD, so the password stays off the command line.
        var command = db["PELNOTRO_TEST_DB_KIND"] == "mysql"
            ? new Command("mariadb", ["-h" + db["PELNOTRO_TEST_DB_HOST"], "-P" + db["PELNOTRO_TEST_DB_PORT"], "-u" + db["PELNOTRO_TEST_DB_USER"], db["PELNOTRO_TEST_DB_NAME"], "-e", "SELECT VERSION()"],
                new Dictionary<string, string?> { ["MYSQL_PWD"] = db["PELNOTRO_TEST_DB_PASSWORD"] })
            : new Command("psql", ["-h", db["PELNOTRO_TEST_DB_HOST"], "-p", db["PELNOTRO_TEST_DB_PORT"], "-U", db["PELNOTRO_TEST_DB_USER"], "-d", db["PELNOTRO_TEST_DB_NAME"], "-c", "SELECT version()"],
                new Dictionary<string, string?> { ["PGPASSWORD"] = db["PELNOTRO_TEST_DB_PASSWORD"] });
        // Runs from the temp folder with a 20-second limit; a refused connection shows up as a
        // non-zero exit code.
        return runner.RunAsync(command, Path.GetTempPath(), TimeSpan.FromSeconds(20));
    }
}
