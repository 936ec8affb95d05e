using Pelnotro.Native;
using Xunit;

namespace Pelnotro.Native.Tests;

// TestDatabases drives `docker`; stubs/bin/docker stands in for it with Debian's servers.
public sealed class TestDatabaseStandInTests
{
    static readonly string Stubs = Path.Combine(Root(), "stubs", "bin");
    readonly ICommandRunner runner = new ProcessRunner();

    public TestDatabaseStandInTests()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(Stubs + Path.PathSeparator)) Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + path);
    }

    static string Root()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "stubs", "bin", "docker"))) directory = directory.Parent!;
        return directory.FullName;
    }

    [Theory]
    [InlineData("Add a PostgreSQL table for invoices", "postgres", "PostgreSQL")]
    [InlineData("Fix the MySQL query on the orders page", "mysql", "MariaDB")]
    public async Task TheTasksEngineStartsLiveWithTheEnvironmentCredentialsAndStops(string task, string kind, string server)
    {
        var project = Directory.CreateTempSubdirectory("pelnotro-db-").FullName;
        Assert.Equal(kind, TestDatabases.Detect(project, task));
        var databases = new TestDatabases(runner);

        var (database, note) = await databases.StartAsync(kind, Guid.NewGuid(), false, null, CancellationToken.None);

        Assert.NotNull(database);
        Assert.Equal(database.PromptNote, note);
        try
        {
            var version = await Query(database.Environment);
            Assert.True(version.ExitCode == 0, version.Error);
            Assert.Contains(server, version.Output);
        }
        finally { await databases.StopAsync(database); Directory.Delete(project); }
        Assert.NotEqual(0, (await Query(database.Environment)).ExitCode);
    }

    Task<CommandResult> Query(IReadOnlyDictionary<string, string> db)
    {
        var command = db["PELNOTRO_TEST_DB_KIND"] == "mysql"
            ? new Command("mariadb", ["-h" + db["PELNOTRO_TEST_DB_HOST"], "-P" + db["PELNOTRO_TEST_DB_PORT"], "-u" + db["PELNOTRO_TEST_DB_USER"], db["PELNOTRO_TEST_DB_NAME"], "-e", "SELECT VERSION()"],
                new Dictionary<string, string?> { ["MYSQL_PWD"] = db["PELNOTRO_TEST_DB_PASSWORD"] })
            : new Command("psql", ["-h", db["PELNOTRO_TEST_DB_HOST"], "-p", db["PELNOTRO_TEST_DB_PORT"], "-U", db["PELNOTRO_TEST_DB_USER"], "-d", db["PELNOTRO_TEST_DB_NAME"], "-c", "SELECT version()"],
                new Dictionary<string, string?> { ["PGPASSWORD"] = db["PELNOTRO_TEST_DB_PASSWORD"] });
        return runner.RunAsync(command, Path.GetTempPath(), TimeSpan.FromSeconds(20));
    }
}
