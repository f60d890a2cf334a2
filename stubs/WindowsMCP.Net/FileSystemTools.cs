// REPLACEMENT (working): WindowsMCP.Net's file-system tool classes. Each forwards to IFileSystemService,
// which does the real work on disk, and turns a failure into one readable line.
using System.ComponentModel;
using Interface;
using Microsoft.Extensions.Logging;
using WindowsMCP.Net;

namespace Tools.FileSystem;

public sealed class CopyFileTool(IFileSystemService fs, ILogger<CopyFileTool> logger)
{
    public Task<string> CopyFileAsync(
        [Description("Full path of the file to copy.")] string source,
        [Description("Full path of the copy; missing folders are created.")] string destination,
        [Description("Replace the destination if it already exists.")] bool overwrite = false)
        => ToolCall.RunAsync(logger, "copy the file", () => fs.CopyFileAsync(source, destination, overwrite));
}

public sealed class CreateDirectoryTool(IFileSystemService fs, ILogger<CreateDirectoryTool> logger)
{
    public Task<string> CreateDirectoryAsync([Description("Full path of the directory to create (parents too).")] string path)
        => ToolCall.RunAsync(logger, "create the directory", () => fs.CreateDirectoryAsync(path));
}

public sealed class CreateFileTool(IFileSystemService fs, ILogger<CreateFileTool> logger)
{
    public Task<string> CreateFileAsync(
        [Description("Full path of the new file; it must not exist yet.")] string path,
        [Description("Text content of the file; empty for an empty file.")] string content = "")
        => ToolCall.RunAsync(logger, "create the file", () => fs.CreateFileAsync(path, content));
}

public sealed class DeleteDirectoryTool(IFileSystemService fs, ILogger<DeleteDirectoryTool> logger)
{
    public Task<string> DeleteDirectoryAsync(
        [Description("Full path of the directory to delete.")] string path,
        [Description("Also delete everything inside it; without this the directory must be empty.")] bool recursive = false)
        => ToolCall.RunAsync(logger, "delete the directory", () => fs.DeleteDirectoryAsync(path, recursive));
}

public sealed class DeleteFileTool(IFileSystemService fs, ILogger<DeleteFileTool> logger)
{
    public Task<string> DeleteFileAsync([Description("Full path of the file to delete.")] string path)
        => ToolCall.RunAsync(logger, "delete the file", () => fs.DeleteFileAsync(path));
}

public sealed class GetFileInfoTool(IFileSystemService fs, ILogger<GetFileInfoTool> logger)
{
    public Task<string> GetFileInfoAsync([Description("Full path of a file or directory.")] string path)
        => ToolCall.RunAsync(logger, "read the file information", () => fs.GetFileInfoAsync(path));
}

public sealed class ListDirectoryTool(IFileSystemService fs, ILogger<ListDirectoryTool> logger)
{
    public Task<string> ListDirectoryAsync([Description("Full path of the directory to list.")] string path)
        => ToolCall.RunAsync(logger, "list the directory", () => fs.ListDirectoryAsync(path));
}

public sealed class MoveFileTool(IFileSystemService fs, ILogger<MoveFileTool> logger)
{
    public Task<string> MoveFileAsync(
        [Description("Full path of the file to move.")] string source,
        [Description("Full path of the new location; missing folders are created.")] string destination,
        [Description("Replace the destination if it already exists.")] bool overwrite = false)
        => ToolCall.RunAsync(logger, "move the file", () => fs.MoveFileAsync(source, destination, overwrite));
}

public sealed class ReadFileTool(IFileSystemService fs, ILogger<ReadFileTool> logger)
{
    public Task<string> ReadFileAsync([Description("Full path of the text file to read.")] string path)
        => ToolCall.RunAsync(logger, "read the file", () => fs.ReadFileAsync(path));
}

public sealed class SearchFilesTool(IFileSystemService fs, ILogger<SearchFilesTool> logger)
{
    public Task<string> SearchFilesByNameAsync(
        [Description("Directory to search in.")] string directory,
        [Description("Part of the file name, or a wildcard pattern such as 'report*.txt'.")] string pattern,
        [Description("Also search the subdirectories.")] bool recursive = true)
    {
        // A plain name part matches anywhere in the file name.
        var wildcard = pattern.IndexOfAny(['*', '?']) >= 0 ? pattern : $"*{pattern}*";
        return ToolCall.RunAsync(logger, "search files", () => fs.SearchFilesAsync(directory, wildcard, recursive));
    }

    public Task<string> SearchFilesByExtensionAsync(
        [Description("Directory to search in.")] string directory,
        [Description("File extension, with or without the dot, e.g. 'pdf'.")] string extension,
        [Description("Also search the subdirectories.")] bool recursive = true)
        => ToolCall.RunAsync(logger, "search files", () => fs.SearchFilesAsync(directory, "*." + extension.TrimStart('*', '.'), recursive));
}

public sealed class WriteFileTool(IFileSystemService fs, ILogger<WriteFileTool> logger)
{
    public Task<string> WriteFileAsync(
        [Description("Full path of the file; it is created if missing.")] string path,
        [Description("Text to write.")] string content,
        [Description("Add to the end of the file instead of replacing its content.")] bool append = false)
        => ToolCall.RunAsync(logger, "write the file", () => fs.WriteFileAsync(path, content, append));
}
