namespace Pelnotro.Native;

/// Connection describing one run's throw-away test database. The values are passed
/// to the stage through its process environment.
public sealed record TestDatabase(
    string Kind, string Host, int Port, string Name, string User, string Password, string Container)
{
    /// Connection settings for the stage's process environment.
    public IReadOnlyDictionary<string, string> Environment => new Dictionary<string, string>
    {
        ["PELNOTRO_TEST_DB_KIND"] = Kind, ["PELNOTRO_TEST_DB_HOST"] = Host,
        ["PELNOTRO_TEST_DB_PORT"] = Port.ToString(), ["PELNOTRO_TEST_DB_NAME"] = Name,
        ["PELNOTRO_TEST_DB_USER"] = User, ["PELNOTRO_TEST_DB_PASSWORD"] = Password
    };

    /// Instruction telling the agent it has a database, where to read the connection,
    /// and what it must never touch.
    public string PromptNote =>
        $"An isolated, disposable {Kind} test database is running for this run: host {Host}, port {Port}, database {Name}, user {User}. " +
        "The password is only in the environment variable PELNOTRO_TEST_DB_PASSWORD; never write it to a file, .env, README or report. " +
        "Use it for migrations and tests (set the project's DB settings through environment variables or test configuration). " +
        "It is deleted when the run ends. Never use, inspect or modify any other database server and never ask the user for database credentials.";
}
