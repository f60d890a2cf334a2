using CommunityToolkit.Mvvm.ComponentModel;
using QuareVo.ChatUI.Core.Mcp;

namespace QuareVo.ChatUI.ViewModels;

/// <summary>One editable MCP server row in Settings; arguments are edited one per line.</summary>
public sealed partial class McpServerRowViewModel : ObservableObject
{
    public McpServerRowViewModel(McpServerSettings server)
    {
        _name = server.Name;
        _enabled = server.Enabled;
        _transport = server.Transport;
        _command = server.Command;
        // Lines are joined with Environment.NewLine here but split on '\n' in ToSettings.
        // TrimEntries removes the leftover '\r' and blank lines are dropped, so "a\r\n\r\nb" comes
        // back as [a, b]. An empty argument or one with outer spaces does not round-trip.
        _arguments = string.Join(Environment.NewLine, server.Arguments);
        _workingDirectory = server.WorkingDirectory;
        _endpoint = server.Endpoint;
        _httpMode = server.HttpMode;
    }

    public IReadOnlyList<McpTransport> Transports { get; } = Enum.GetValues<McpTransport>();

    public IReadOnlyList<McpHttpMode> HttpModes { get; } = Enum.GetValues<McpHttpMode>();

    [ObservableProperty] private string _name;
    [ObservableProperty] private bool _enabled;
    [ObservableProperty] private McpTransport _transport;
    [ObservableProperty] private string _command;
    [ObservableProperty] private string _arguments;
    [ObservableProperty] private string? _workingDirectory;
    [ObservableProperty] private string? _endpoint;
    [ObservableProperty] private McpHttpMode _httpMode;

    /// <summary>
    /// Name and Command are trimmed, but WorkingDirectory and Endpoint are stored exactly as typed.
    /// </summary>
    public McpServerSettings ToSettings() => new()
    {
        Name = Name.Trim(),
        Enabled = Enabled,
        Transport = Transport,
        Command = Command.Trim(),
        Arguments = Arguments.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
        WorkingDirectory = WorkingDirectory,
        Endpoint = Endpoint,
        HttpMode = HttpMode,
    };
}
