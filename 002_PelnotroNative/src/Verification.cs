/*
 * Maps the fixed verification command strings a workflow may name to a program and its separate
 * arguments; lookup is exact and case-sensitive.
 */
namespace Pelnotro.Native;

/// <summary>Stable verification command identifiers.</summary>
public static class Verification
{
    /// <summary>
    /// Each key's first word becomes the program and the remaining words become its arguments, so
    /// "npm run build" gives npm with run and build, and pytest has none.
    /// </summary>
    public static IReadOnlyDictionary<string, Command> Commands { get; } = new Dictionary<string, Command>(StringComparer.Ordinal)
    {
        ["dotnet build"] = new("dotnet", ["build"]),
        ["dotnet test"] = new("dotnet", ["test"]),
        ["npm test"] = new("npm", ["test"]),
        ["npm run build"] = new("npm", ["run", "build"]),
        ["pnpm test"] = new("pnpm", ["test"]),
        ["pnpm build"] = new("pnpm", ["build"]),
        ["pytest"] = new("pytest", []),
        ["python -m pytest"] = new("python", ["-m", "pytest"]),
        ["python manage.py check"] = new("python", ["manage.py", "check"]),
        ["python manage.py test"] = new("python", ["manage.py", "test"]),
        ["php artisan test"] = new("php", ["artisan", "test"]),
        ["composer test"] = new("composer", ["test"]),
    };
}
