using System.Text.Json;

namespace Pelnotro.Native;

/// <summary>Recognised Figma locators shared by prompt preparation and the ACP MCP-server insert.</summary>
public static class FigmaTools
{
    /// <summary>Figma's MCP server; <c>PELNOTRO_FIGMA_MCP_URL</c> overrides it for local development, as
    /// PELNOTRO_CLOUD_URL does for the cloud.</summary>
    public static string Endpoint => Environment.GetEnvironmentVariable("PELNOTRO_FIGMA_MCP_URL") is { Length: > 0 } url ? url : "https://mcp.figma.com/mcp";

    public static bool ValidUrl(string text)
    {
        Uri? value = null;
        // Only plain https on the default port with no user info and one of the two exact hosts is
        // accepted; longer than 2048 characters is rejected.
        var url = text.Length <= 2048 && Uri.TryCreate(text, UriKind.Absolute, out value)
            && value.Scheme == "https" && value.UserInfo.Length == 0 && value.IsDefaultPort
            && value.Host is "figma.com" or "www.figma.com";
        var parts = url ? value!.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries) : [];
        // Needs a path of at least two segments whose first is one of the listed kinds.
        return url && parts is { Length: >= 2 } && parts[0] is "design" or "file" or "board" or "proto";
    }

    /// <summary>
    /// Each setting becomes a "-c" pair whose value is JSON, so strings are quoted and booleans and
    /// arrays keep their types.
    /// </summary>
    static void Add(List<string> values, string path, object item)
        => values.AddRange(["-c", path + "=" + JsonSerializer.Serialize(item)]);

    /// <summary>Exact Codex config keys: required startup and only the tools needed by the mode.</summary>
    public static string[] Configuration(bool write)
    {
        var values = new List<string>();
        Add(values, "mcp_servers.pelnotro_figma.url", Endpoint);
        Add(values, "mcp_servers.pelnotro_figma.enabled", true);
        Add(values, "mcp_servers.pelnotro_figma.required", true);
        // The write mode alone adds use_figma.
        Add(values, "mcp_servers.pelnotro_figma.enabled_tools", write
            ? new[] { "whoami", "get_design_context", "get_screenshot", "get_metadata", "get_variable_defs", "use_figma" }
            : new[] { "whoami", "get_design_context", "get_screenshot", "get_metadata", "get_variable_defs" });
        return values.ToArray();
    }

    public static string[] Artifacts(string report) => report.Split('\n')
        .Where(line => line.StartsWith("PELNOTRO_FIGMA_ARTIFACT:", StringComparison.Ordinal))
        .Select(line => line["PELNOTRO_FIGMA_ARTIFACT:".Length..].Trim())
        .Where(ValidUrl).Distinct().Take(20).ToArray();
}
