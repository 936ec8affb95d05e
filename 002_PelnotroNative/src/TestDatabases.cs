/*
 * Provisions a throwaway MySQL or Postgres container for one run and hands back its connection
 * details, or a note explaining why none exists. Detect picks the engine from the task text and
 * then from project files. StartAsync checks the Docker daemon, finds or pulls an image, starts a
 * labelled container on a random loopback port and polls it until a query succeeds. StopAsync
 * force-removes the container, and StartAsync calls it itself whenever startup fails after the
 * container exists. Every docker call goes through the injected command runner, run from the temp
 * directory.
 */
using System.Text.RegularExpressions;

namespace Pelnotro.Native;

// Isolated local test databases. The agent gets a short-lived container it fully
// owns (any migrate/seed/fixture), on a loopback-only published port, that exists
// only for the run and is removed when it ends. It never fabricates an
// endpoint and never touches any other database server.
public sealed class TestDatabases
{
    /// <summary>
    /// All docker invocations go through this runner, so the class itself never spawns processes
    /// directly.
    /// </summary>
    private ICommandRunner runner;

    public TestDatabases(ICommandRunner commands)
    {
        runner = commands;
    }

    // Tell the agent exactly why no database exists and what to do with it, so it
    // returns PELNOTRO_UNVERIFIED lines instead of guessing an endpoint.
    public static string UnavailableNote(string kind, string reason)
    {
        // The reason is embedded verbatim, so callers pass a short phrase such as "Docker is not
        // installed or its daemon is not accessible".
        return $"No isolated {kind} database could be provisioned ({reason}). Never use or modify any other database server and never ask for credentials. " + $"Test with an equivalent isolated configuration where possible, and list each {kind}-specific check you could not run as a standalone PELNOTRO_UNVERIFIED: line.";
    }

    // Infer the database engine a task needs. MySQL wins ties: choosing one engine
    // keeps the run to one container.
    private static string Detect(string text)
    {
        // MySQL/MariaDB is tested first, so text naming both engines returns "mysql"; the \b
        // boundaries make "postgresql" match but not a longer word containing "mysql" as a
        // fragment.
        if (!Regex.IsMatch(text, "\\b(mysql|mariadb)\\b", RegexOptions.IgnoreCase))
        {
            if (!Regex.IsMatch(text, "\\b(postgres|postgresql|psql|pgsql)\\b", RegexOptions.IgnoreCase))
            {
                return "";
            }
            return "postgres";
        }
        return "mysql";
    }

    /// <summary>
    /// Returns "mysql", "postgres" or "" when nothing points to either engine.
    /// </summary>
    public static string Detect(string project, string task)
    {
        // The task wording wins; then the project's own database configuration.
        string fromTask = Detect(task);
        if (fromTask != null && fromTask.Length > 0)
        {
            return fromTask;
        }
        // Candidates are checked in this order and the first file yielding an engine wins; missing
        // files and files over 256000 bytes are skipped.
        foreach (string candidate in new[] { ".env.example", "backend/.env.example", "requirements.txt", "backend/requirements.txt", "composer.json", "backend/composer.json" })
        {
            string path = Path.Combine(project, candidate);
            if (File.Exists(path) && new FileInfo(path).Length <= 256000L)
            {
                string text = File.ReadAllText(path);
                if (candidate.EndsWith(".env.example"))
                {
                    // Only a DB_CONNECTION line at the start of a line counts, e.g.
                    // "DB_CONNECTION=pgsql" yields "postgres", while "DB_CONNECTION=sqlite" yields
                    // "" and the loop moves to the next candidate.
                    Match connection = Regex.Match(text, "^DB_CONNECTION\\s*=\\s*(\\w+)", RegexOptions.Multiline);
                    if (connection.Success)
                    {
                        string fromConnection = Detect(connection.Groups[1].Value.Replace("pgsql", "postgres"));
                        if (fromConnection != null && fromConnection.Length > 0)
                        {
                            return fromConnection;
                        }
                    }
                    // Env example files never fall through to the driver-package checks below.
                    continue;
                }
                // MySQL drivers are checked before psycopg, so a file listing both resolves to
                // "mysql".
                if (text.Contains("mysqlclient", StringComparison.OrdinalIgnoreCase) || text.Contains("pymysql", StringComparison.OrdinalIgnoreCase))
                {
                    return "mysql";
                }
                if (text.Contains("psycopg", StringComparison.OrdinalIgnoreCase))
                {
                    return "postgres";
                }
            }
        }
        return "";
    }

    private static string[] Images(string kind)
    {
        // Prefer a local image so a run never silently downloads. We pull one
        // official, pinned tag only when none is cached and the stage allows it.
        if (!(kind == "mysql"))
        {
            // Any kind other than "mysql" gets the Postgres list; the first entry of each list is
            // the one pulled when nothing is cached.
            return new[] { "postgres:16", "postgres:16-alpine", "postgres:17", "postgres:15" };
        }
        return new[] { "mysql:8.4", "mysql:8.0" };
    }

    private Task<CommandResult> Docker(string[] arguments, IReadOnlyDictionary<string, string>? environment, TimeSpan timeout, CancellationToken token)
    {
        return runner.RunAsync(new Command("docker", arguments, environment, 1000000), Path.GetTempPath(), timeout, null, null, token);
    }

    public async Task<(TestDatabase? Database, string Note)> StartAsync(string kind, Guid runId, bool allowPull, Action<string>? log, CancellationToken token)
    {
        // Check the daemon BEFORE worrying about images so a Docker-less VM gets an
        // accurate reason rather than a misleading dependency-setup one.
        CommandResult daemon = await Docker(new[] { "info", "--format", "{{.ServerVersion}}" }, null, TimeSpan.FromSeconds(10L), token);
        if (daemon.ExitCode != 0)
        {
            return (null, UnavailableNote(kind, "Docker is not installed or its daemon is not accessible"));
        }
        string? image = null;
        foreach (string candidate in Images(kind))
        {
            // A zero exit from image inspect means the tag is already local; list order decides
            // which cached tag is used.
            if ((await Docker(new[] { "image", "inspect", candidate, "--format", "{{.Id}}" }, null, TimeSpan.FromSeconds(10L), token)).ExitCode == 0)
            {
                image = candidate;
                break;
            }
        }
        if (image == null)
        {
            if (!allowPull)
            {
                return (null, UnavailableNote(kind, "no local " + kind + " image and dependency setup is disabled for this stage"));
            }
            // Only the first tag is pulled, with a ten-minute timeout.
            image = Images(kind)[0];
            log?.Invoke($"Pulling the official {image} image once for an isolated test database…");
            CommandResult pull = await Docker(new[] { "pull", image }, null, TimeSpan.FromMinutes(10L), token);
            if (pull.ExitCode != 0)
            {
                return (null, UnavailableNote(kind, "pulling " + image + " failed: " + AgentCli.Excerpt(pull.Error.Trim(), 200)));
            }
        }
        bool mysql = kind == "mysql";
        int port = mysql ? 3306 : 5432;
        // Four random bytes give eight lowercase hex characters, e.g. "pelnotro-testdb-" followed
        // by something like "3fa09c1e", so parallel runs get distinct container names.
        string name = "pelnotro-testdb-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        string user = "pelnotro";
        string database = "pelnotro_test";
        // Sixteen random bytes give a 32-character hex password, unique per container.
        string password = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var environment = mysql ? new Dictionary<string, string>
        {
            ["MYSQL_ROOT_PASSWORD"] = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16)),
            ["MYSQL_DATABASE"] = database,
            ["MYSQL_USER"] = user,
            ["MYSQL_PASSWORD"] = password
        } : new Dictionary<string, string>
        {
            ["POSTGRES_PASSWORD"] = password,
            ["POSTGRES_DB"] = database,
            ["POSTGRES_USER"] = user
        };
        // Publish on loopback only, with credentials passed through -e so the
        // password never appears in an argument.
        var arguments = new List<string>
        {
            "run", "-d", "--rm",
            "--name", name,
            "--label", "pelnotro.testdb=" + runId.ToString("N")
        };
        arguments.AddRange(environment.Keys.SelectMany(key => new[] { "-e", key }));
        arguments.Add("-p");
        arguments.Add($"127.0.0.1::{port}");
        arguments.Add(image);
        CommandResult started = await Docker(arguments.ToArray(), environment, TimeSpan.FromMinutes(2L), token);
        if (started.ExitCode != 0)
        {
            return (null, UnavailableNote(kind, "the container could not start: " + AgentCli.Excerpt(started.Error.Trim(), 200)));
        }
        // Built before the try with port 0 so the catch can remove the container by name even if
        // the port lookup fails.
        TestDatabase db = new TestDatabase(kind, "127.0.0.1", 0, database, user, password, name);
        try
        {
            CommandResult mapped = await Docker(new[] { "port", name, $"{port}/tcp" }, null, TimeSpan.FromSeconds(10L), token);
            Match match = Regex.Match(mapped.Output, "127\\.0\\.0\\.1:(\\d+)");
            if (mapped.ExitCode != 0 || !match.Success)
            {
                throw new InvalidOperationException("the mapped loopback port could not be read");
            }
            db = db with { Port = int.Parse(match.Groups[1].Value) };
            // The readiness probe runs the engine's own client inside the container, with the
            // password forwarded the same bare "-e" way.
            string[] ready = mysql ? new[] { "exec", "-e", "MYSQL_PWD", name, "mysql", "-h127.0.0.1", "-u" + user, database, "-e", "SELECT 1" } : new[] { "exec", "-e", "PGPASSWORD", name, "psql", "-h", "127.0.0.1", "-U", user, "-d", database, "-c", "SELECT 1" };
            IReadOnlyDictionary<string, string> secret = new Dictionary<string, string> { [mysql ? "MYSQL_PWD" : "PGPASSWORD"] = password };
            // 45 attempts two seconds apart give roughly 90 seconds of waiting, plus the time each
            // probe takes.
            for (int attempt = 0; attempt < 45; attempt++)
            {
                token.ThrowIfCancellationRequested();
                if ((await Docker(ready, secret, TimeSpan.FromSeconds(10L), token)).ExitCode == 0)
                {
                    log?.Invoke($"Isolated {kind} test database ready on 127.0.0.1:{db.Port} (container {name}, removed at the end of the run).");
                    // Success returns the database together with its prompt note for the agent.
                    return (db, db.PromptNote);
                }
                await Task.Delay(TimeSpan.FromSeconds(2L), token);
            }
            throw new InvalidOperationException("it did not become ready within 90 seconds");
        }
        catch (Exception error) when (error is InvalidOperationException || error is OperationCanceledException)
        {
            // Cleanup happens before rethrowing, so a cancelled or failed start does not leave the
            // container running.
            await StopAsync(db);
            if (error is OperationCanceledException)
            {
                // Cancellation propagates to the caller; every other caught failure becomes an
                // unavailable note instead.
                throw;
            }
            return (null, UnavailableNote(kind, error.Message));
        }
    }

    public async Task StopAsync(TestDatabase database)
    {
        try
        {
            // Uses CancellationToken.None so removal still runs when the run's own token has
            // already been cancelled.
            await Docker(new[] { "rm", "-f", database.Container }, null, TimeSpan.FromSeconds(30L), CancellationToken.None);
        }
        catch (Exception error) when (error is IOException || error is InvalidOperationException || error is System.ComponentModel.Win32Exception)
        {
        }
    }
}
