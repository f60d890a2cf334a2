using System.Text.Json;
using QuareVo.ChatUI.Core.Configuration;

namespace QuareVo.ChatUI.Core.Diagnostics;

/// <summary>Appends one JSON line per tool run to the local audit file.</summary>
public sealed class FileAuditLog : IAuditLog
{
    private readonly string _path;
    private readonly object _gate = new();

    public FileAuditLog(string? path = null) => _path = path ?? AppPaths.AuditLogFile;

    public void Record(string toolName, string argumentsPreview, string outcome)
    {
        var line = JsonSerializer.Serialize(new { at = DateTimeOffset.Now, tool = toolName, arguments = argumentsPreview, outcome });
        // The lock keeps whole lines from interleaving within this instance; it does not cover
        // another instance writing the same path.
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.AppendAllText(_path, line + Environment.NewLine);
        }
    }
}
