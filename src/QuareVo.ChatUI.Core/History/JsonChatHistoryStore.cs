using System.Text.Json;
using QuareVo.ChatUI.Core.Configuration;

namespace QuareVo.ChatUI.Core.History;

/// <summary>Keeps each session as a small JSON file named by its id.</summary>
public sealed class JsonChatHistoryStore : IChatHistoryStore
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private readonly string _directory;

    public JsonChatHistoryStore(string? directory = null) => _directory = directory ?? AppPaths.HistoryDirectory;

    public async Task SaveAsync(ChatSession session, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(_directory);
        // File.Create truncates an existing file, so saving again overwrites the session with the
        // same id.
        await using var file = File.Create(PathFor(session.Id));
        await JsonSerializer.SerializeAsync(file, session, Options, cancellationToken);
    }

    /// <summary>Newest first; a file that can't be read is skipped.</summary>
    public async Task<IReadOnlyList<ChatSession>> ListAsync(CancellationToken cancellationToken = default)
    {
        var sessions = new List<ChatSession>();
        if (!Directory.Exists(_directory)) return sessions;
        foreach (var path in Directory.EnumerateFiles(_directory, "*.json"))
        {
            // Only JSON and IO errors are swallowed; other exceptions, such as cancellation, still
            // propagate.
            try
            {
                await using var file = File.OpenRead(path);
                // A file holding JSON null deserializes to null and is skipped.
                if (await JsonSerializer.DeserializeAsync<ChatSession>(file, Options, cancellationToken) is { } session)
                    sessions.Add(session);
            }
            catch (Exception ex) when (ex is JsonException or IOException) { }
        }
        return sessions.OrderByDescending(s => s.UpdatedAt).ToList();
    }

    public Task DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        // File.Delete does not throw for a missing file in an existing folder, so deleting an
        // unknown id does nothing.
        File.Delete(PathFor(id));
        return Task.CompletedTask;
    }

    private string PathFor(string id) => Path.Combine(_directory, id + ".json");
}
