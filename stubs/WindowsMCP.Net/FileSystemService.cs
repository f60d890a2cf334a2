// REPLACEMENT (working): WindowsMCP.Net's file-system service. Every call does the real work on the
// local disk through System.IO; listings and file details are answered as JSON.
using System.Text.Json;

namespace Interface;

public sealed class FileSystemService : IFileSystemService
{
    /// <summary>The most entries a listing or search returns.</summary>
    private const int MaxEntries = 500;

    public Task<string> CopyFileAsync(string source, string destination, bool overwrite)
    {
        EnsureParent(destination);
        File.Copy(source, destination, overwrite);
        return Task.FromResult($"Copied '{source}' to '{destination}'.");
    }

    public Task<string> MoveFileAsync(string source, string destination, bool overwrite)
    {
        EnsureParent(destination);
        File.Move(source, destination, overwrite);
        return Task.FromResult($"Moved '{source}' to '{destination}'.");
    }

    public Task<string> CreateDirectoryAsync(string path)
    {
        var existed = Directory.Exists(path);
        Directory.CreateDirectory(path);
        return Task.FromResult(existed ? $"'{path}' already exists." : $"Created directory '{path}'.");
    }

    public Task<string> DeleteDirectoryAsync(string path, bool recursive)
    {
        Directory.Delete(path, recursive);
        return Task.FromResult($"Deleted directory '{path}'.");
    }

    public async Task<string> CreateFileAsync(string path, string content)
    {
        if (File.Exists(path))
            throw new IOException($"'{path}' already exists; use write_file to change it.");
        EnsureParent(path);
        await File.WriteAllTextAsync(path, content);
        return $"Created '{path}' ({content.Length} characters).";
    }

    public async Task<string> WriteFileAsync(string path, string content, bool append)
    {
        EnsureParent(path);
        if (append)
            await File.AppendAllTextAsync(path, content);
        else
            await File.WriteAllTextAsync(path, content);
        return $"{(append ? "Appended" : "Wrote")} {content.Length} characters to '{path}'.";
    }

    public Task<string> ReadFileAsync(string path) => File.ReadAllTextAsync(path);

    public Task<string> DeleteFileAsync(string path)
    {
        // File.Delete is silent about a missing file, so the miss is reported here.
        if (!File.Exists(path))
            throw new FileNotFoundException($"'{path}' does not exist.");
        File.Delete(path);
        return Task.FromResult($"Deleted '{path}'.");
    }

    public Task<string> GetFileInfoAsync(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (!info.Exists)
            throw new FileNotFoundException($"'{path}' does not exist.");
        return Task.FromResult(JsonSerializer.Serialize(new
        {
            ok = true,
            path = info.FullName,
            type = info is FileInfo ? "file" : "directory",
            size = (info as FileInfo)?.Length,
            created = info.CreationTime,
            modified = info.LastWriteTime,
            attributes = info.Attributes.ToString()
        }));
    }

    public Task<string> ListDirectoryAsync(string path)
    {
        var entries = new DirectoryInfo(path).EnumerateFileSystemInfos()
            .OrderBy(e => e is FileInfo).ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxEntries)
            .Select(e => new { name = e.Name, type = e is FileInfo ? "file" : "directory", size = (e as FileInfo)?.Length })
            .ToList();
        return Task.FromResult(JsonSerializer.Serialize(new { ok = true, path, count = entries.Count, entries }));
    }

    public Task<string> SearchFilesAsync(string directory, string pattern, bool recursive)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive
        };
        var files = Directory.EnumerateFiles(directory, pattern, options).Take(MaxEntries).ToList();
        return Task.FromResult(JsonSerializer.Serialize(new { ok = true, directory, pattern, count = files.Count, files }));
    }

    private static void EnsureParent(string path)
    {
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(parent))
            Directory.CreateDirectory(parent);
    }
}
