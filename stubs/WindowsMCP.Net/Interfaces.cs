// REPLACEMENT: the service interfaces of WindowsMCP.Net that QuareVo uses, written from QuareVo's callers
// (WindowsToolProvider and WindowsOcrService). Only the members the tool classes here call are declared.
using System.Drawing;

namespace Interface
{
    /// <summary>Mouse, keyboard, window, clipboard, browser, web and shell work on the desktop.</summary>
    public interface IDesktopService
    {
        Task<string> ClickAsync(int x, int y, string button, int clicks);
        Task<string> TypeAsync(int x, int y, string text, bool clear, bool pressEnter);
        Task<string> DragAsync(int fromX, int fromY, int toX, int toY);
        Task<string> MoveAsync(int x, int y);
        Task<string> ScrollAsync(int? x, int? y, string direction, int amount);
        Task<string> KeyAsync(string key);
        Task<string> ShortcutAsync(string[] keys);
        Task<string> ClipboardAsync(string mode, string text);
        Task<string> GetWindowInfoAsync(string name);
        Task<string> ResizeAppAsync(string name, int? width, int? height, int? x, int? y);
        Task<string> SwitchAppAsync(string name);
        Task<string> LaunchAppAsync(string name);
        Task<string> OpenBrowserAsync(string url, string search);
        Task<string> ScrapeAsync(string url, CancellationToken cancellationToken);
        Task<(string Output, int ExitCode)> ExecuteCommandAsync(string command, CancellationToken cancellationToken);
    }

    /// <summary>Files and folders. Each call returns a short readable answer and throws on failure.</summary>
    public interface IFileSystemService
    {
        Task<string> CopyFileAsync(string source, string destination, bool overwrite);
        Task<string> MoveFileAsync(string source, string destination, bool overwrite);
        Task<string> CreateDirectoryAsync(string path);
        Task<string> DeleteDirectoryAsync(string path, bool recursive);
        Task<string> CreateFileAsync(string path, string content);
        Task<string> WriteFileAsync(string path, string content, bool append);
        Task<string> ReadFileAsync(string path);
        Task<string> DeleteFileAsync(string path);
        Task<string> GetFileInfoAsync(string path);
        Task<string> ListDirectoryAsync(string path);
        Task<string> SearchFilesAsync(string directory, string pattern, bool recursive);
    }

    /// <summary>Volume, screen brightness and resolution.</summary>
    public interface ISystemControlService
    {
        Task<string> SetVolumeAsync(bool up, int step);
        Task<string> SetVolumePercentAsync(int percent);
        Task<string> GetVolumeAsync();
        Task<string> SetMuteAsync(bool mute);
        Task<string> SetBrightnessAsync(bool up, int step);
        Task<string> SetBrightnessPercentAsync(int percent);
        Task<string> GetBrightnessAsync();
        Task<string> SetResolutionAsync(string type);
    }
}

namespace WindowsMCP.Net.Interface
{
    /// <summary>
    /// Text recognition on the screen, a screen region or an image. ErrorCode is 0 on success and
    /// non-zero when recognition could not run.
    /// </summary>
    public interface IOcrService
    {
        Task<(string Text, int ErrorCode)> ExtractTextFromScreenAsync(CancellationToken cancellationToken = default);
        Task<(string Text, int ErrorCode)> ExtractTextFromRegionAsync(int x, int y, int width, int height, CancellationToken cancellationToken = default);
        Task<(bool Found, int ErrorCode)> FindTextOnScreenAsync(string text, CancellationToken cancellationToken = default);
        Task<(Point? Coordinates, int ErrorCode)> GetTextCoordinatesAsync(string text, CancellationToken cancellationToken = default);
        Task<(IReadOnlyList<OcrTextRegion> Regions, int ErrorCode)> ExtractTextRegionsAsync(CancellationToken cancellationToken = default);
        Task<(string Text, int ErrorCode)> ExtractTextFromImageAsync(Stream imageStream, CancellationToken cancellationToken = default);
    }

    /// <summary>One recognised line of text and its box in screen pixels.</summary>
    public sealed record OcrTextRegion(string Text, int X, int Y, int Width, int Height);
}
