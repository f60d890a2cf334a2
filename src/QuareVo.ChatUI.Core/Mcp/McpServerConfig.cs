namespace QuareVo.ChatUI.Core.Mcp;

/// <summary>One MCP server as <see cref="McpClientManager"/> connects it.</summary>
public sealed record McpServerConfig(
    string Name,
    bool Enabled,
    McpTransport Transport,
    string Command,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory = null,
    string? Endpoint = null,
    McpHttpMode HttpMode = McpHttpMode.AutoDetect);

/// <summary>One MCP server as the settings file stores it and the Settings window edits it.</summary>
public sealed class McpServerSettings
{
    public string Name { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public McpTransport Transport { get; set; }
    public string Command { get; set; } = string.Empty;
    public List<string> Arguments { get; set; } = [];
    public string? WorkingDirectory { get; set; }
    public string? Endpoint { get; set; }
    public McpHttpMode HttpMode { get; set; } = McpHttpMode.AutoDetect;
}
