/*
 * Derives lightweight project signals by reading manifest files and checking for folders, without
 * running any project code. Read builds a list of stack labels plus flags for tests and a web UI,
 * using Text to read small files and JsonSections to list the property names under top-level JSON
 * objects. Read or parse errors turn into empty text or empty lists. Both flags are null only when
 * the folder is blank or does not exist.
 */
using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>Small, non-executing project signals for stop/verification decisions.</summary>
public sealed record ProjectFacts(string[] Stack, bool? HasTests, bool? HasWebUi)
{
    public static ProjectFacts Read(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return new([], null, null);

        List<string> stack = [];
        // Tests are first inferred from common test folder names; on a case-insensitive file
        // system, "tests" and "Tests" are the same folder.
        bool? tests = Enumerable.Any(new[] { "tests", "test", "spec", "__tests__", "Tests" }, name => Directory.Exists(Path.Combine(folder, name)));
        bool? ui = File.Exists(Path.Combine(folder, "index.html"));

        string package = Text(folder, "package.json");
        if (package.Length > 0)
        {
            stack.Add("node");
            string[] dependencies = JsonSections(package, "dependencies", "devDependencies");
            // Each dependency that matches adds its label, and frontend frameworks set ui to true;
            // |= never turns it back to false.
            foreach ((string id, string label, bool frontend) in new (string, string, bool)[]
                { ("react", "react", true), ("vue", "vue", true), ("@angular/core", "angular", true), ("svelte", "svelte", true), ("next", "next", true), ("express", "express", false), ("@nestjs/core", "nestjs", false), ("react-native", "react-native", false) })
                if (dependencies.Contains(id)) { stack.Add(label); ui |= frontend; }
            // A "test" entry under package.json scripts also counts as having tests.
            tests = (tests ?? false) || JsonSections(package, "scripts").Contains("test");
        }

        if (File.Exists(Path.Combine(folder, "composer.json")))
        {
            stack.Add("php");
            if (JsonSections(Text(folder, "composer.json"), "require").Contains("laravel/framework"))
            {
                stack.Add("laravel");
                // Laravel counts as a web UI only when it has a resources/views folder.
                ui |= Directory.Exists(Path.Combine(folder, "resources", "views"));
            }
        }
        // Both files are joined into one text, and frameworks are found by case-insensitive
        // substring, so any mention counts. A lone manage.py is also enough to mark the project as
        // Python.
        string python = Text(folder, "requirements.txt") + Text(folder, "pyproject.toml");
        if (python.Length > 0 || File.Exists(Path.Combine(folder, "manage.py")))
        {
            stack.Add("python");
            foreach (string framework in new[] { "django", "fastapi", "flask" })
                if (python.Contains(framework, StringComparison.OrdinalIgnoreCase)) stack.Add(framework);
        }
        // "*.sln*" matches both .sln and .slnx. If listing the folder fails, the dotnet label is
        // simply left out.
        try { if (Directory.EnumerateFiles(folder, "*.csproj").Any() || Directory.EnumerateFiles(folder, "*.sln*").Any()) stack.Add("dotnet"); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        if (File.Exists(Path.Combine(folder, "go.mod"))) stack.Add("go");
        if (File.Exists(Path.Combine(folder, "pubspec.yaml"))) stack.Add("flutter");

        // Only the first 10 labels are kept, in the order they were added.
        return new(stack.Take(10).ToArray(), tests, ui);
    }

    private static string Text(string folder, string name)
    {
        string file = Path.Combine(folder, name);
        // Files of 524,288 bytes (512 KiB) or more are treated as empty.
        try { return File.Exists(file) && new FileInfo(file).Length < 524_288 ? File.ReadAllText(file) : ""; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    internal static string[] JsonSections(string json, params string[] sections)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // The root and each section must be JSON objects, and other sections are skipped. For
            // example, {"scripts":{"test":"jest"}} with "scripts" gives ["test"].
            return sections.Where(section => document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(section, out var item) && item.ValueKind == JsonValueKind.Object)
                .SelectMany(section => document.RootElement.GetProperty(section).EnumerateObject().Select(item => item.Name)).ToArray();
        }
        catch (JsonException) { return []; }
    }
}
