// REPLACEMENT: WindowsMCP.Net's desktop tool classes. Each forwards to IDesktopService and turns a
// failure into one readable line; wait pauses for real. What the service behind them does is said in
// DesktopService.cs (working: launch, browser, scrape, PowerShell) and DesktopService.Input.cs
// (working on Windows: mouse, keyboard, windows, clipboard).
using System.ComponentModel;
using Interface;
using Microsoft.Extensions.Logging;
using WindowsMCP.Net;

namespace Tools.Desktop;

public sealed class ClickTool(IDesktopService desktop, ILogger<ClickTool> logger)
{
    public Task<string> ClickAsync(
        [Description("X screen coordinate in pixels.")] int x,
        [Description("Y screen coordinate in pixels.")] int y,
        [Description("Mouse button: left, right, or middle.")] string button = "left",
        [Description("Number of clicks: 1 for a click, 2 for a double-click.")] int clicks = 1)
        => ToolCall.RunAsync(logger, "click", () => desktop.ClickAsync(x, y, button, clicks));
}

public sealed class ClipboardTool(IDesktopService desktop, ILogger<ClipboardTool> logger)
{
    public Task<string> ClipboardAsync(
        [Description("'copy' to put text on the clipboard, 'paste' to read the clipboard.")] string mode,
        [Description("The text to copy; ignored for paste.")] string text = "")
        => ToolCall.RunAsync(logger, "use the clipboard", () => desktop.ClipboardAsync(mode, text));
}

public sealed class DragTool(IDesktopService desktop, ILogger<DragTool> logger)
{
    public Task<string> DragAsync(
        [Description("X coordinate to drag from.")] int fromX,
        [Description("Y coordinate to drag from.")] int fromY,
        [Description("X coordinate to drop at.")] int toX,
        [Description("Y coordinate to drop at.")] int toY)
        => ToolCall.RunAsync(logger, "drag", () => desktop.DragAsync(fromX, fromY, toX, toY));
}

public sealed class GetWindowInfoTool(IDesktopService desktop, ILogger<GetWindowInfoTool> logger)
{
    public Task<string> GetWindowInfoAsync([Description("The application or window name, e.g. 'Notepad'.")] string name)
        => ToolCall.RunAsync(logger, "read the window information", () => desktop.GetWindowInfoAsync(name));
}

public sealed class KeyTool(IDesktopService desktop, ILogger<KeyTool> logger)
{
    public Task<string> KeyAsync([Description("The key to press, e.g. 'enter', 'tab', 'escape', 'f5', 'a'.")] string key)
        => ToolCall.RunAsync(logger, "press the key", () => desktop.KeyAsync(key));
}

public sealed class LaunchTool(IDesktopService desktop, ILogger<LaunchTool> logger)
{
    public Task<string> LaunchAppAsync([Description("The application's Start Menu name or program name, e.g. 'Notepad'.")] string name)
        => ToolCall.RunAsync(logger, "launch the app", () => desktop.LaunchAppAsync(name));
}

public sealed class MoveTool(IDesktopService desktop, ILogger<MoveTool> logger)
{
    public Task<string> MoveAsync(
        [Description("X screen coordinate in pixels.")] int x,
        [Description("Y screen coordinate in pixels.")] int y)
        => ToolCall.RunAsync(logger, "move the mouse", () => desktop.MoveAsync(x, y));
}

public sealed class OpenBrowserTool(IDesktopService desktop, ILogger<OpenBrowserTool> logger)
{
    public Task<string> OpenBrowserAsync(
        [Description("The URL to open; empty to run a web search instead.")] string url = "",
        [Description("Text to search the web for when no URL is given.")] string search = "")
        => ToolCall.RunAsync(logger, "open the browser", () => desktop.OpenBrowserAsync(url, search));
}

public sealed class ResizeTool(IDesktopService desktop, ILogger<ResizeTool> logger)
{
    public Task<string> ResizeAppAsync(
        [Description("The application or window name.")] string name,
        [Description("New width in pixels; omit to keep it.")] int? width = null,
        [Description("New height in pixels; omit to keep it.")] int? height = null,
        [Description("New left edge in pixels; omit to keep it.")] int? x = null,
        [Description("New top edge in pixels; omit to keep it.")] int? y = null)
        => ToolCall.RunAsync(logger, "resize the window", () => desktop.ResizeAppAsync(name, width, height, x, y));
}

public sealed class ScrapeTool(IDesktopService desktop, ILogger<ScrapeTool> logger)
{
    public Task<string> ScrapeAsync(
        [Description("The full URL of the page, e.g. 'https://example.com/page'.")] string url,
        CancellationToken cancellationToken = default)
        => ToolCall.RunAsync(logger, "fetch the page", () => desktop.ScrapeAsync(url, cancellationToken));
}

public sealed class ScrollTool(IDesktopService desktop, ILogger<ScrollTool> logger)
{
    public Task<string> ScrollAsync(
        [Description("X coordinate to scroll at; omit for the current mouse position.")] int? x = null,
        [Description("Y coordinate to scroll at; omit for the current mouse position.")] int? y = null,
        [Description("Direction: up, down, left, or right.")] string direction = "down",
        [Description("How many wheel notches to scroll.")] int amount = 3)
        => ToolCall.RunAsync(logger, "scroll", () => desktop.ScrollAsync(x, y, direction, amount));
}

public sealed class ShortcutTool(IDesktopService desktop, ILogger<ShortcutTool> logger)
{
    public Task<string> ShortcutAsync([Description("The keys pressed together, in order, e.g. [\"ctrl\", \"shift\", \"s\"].")] string[] keys)
        => ToolCall.RunAsync(logger, "press the shortcut", () => desktop.ShortcutAsync(keys));
}

public sealed class SwitchTool(IDesktopService desktop, ILogger<SwitchTool> logger)
{
    public Task<string> SwitchAppAsync([Description("The application or window name to bring to the front.")] string name)
        => ToolCall.RunAsync(logger, "switch to the app", () => desktop.SwitchAppAsync(name));
}

public sealed class TypeTool(IDesktopService desktop, ILogger<TypeTool> logger)
{
    public Task<string> TypeAsync(
        [Description("X coordinate of the input field.")] int x,
        [Description("Y coordinate of the input field.")] int y,
        [Description("The text to type.")] string text,
        [Description("Clear the field's existing text first.")] bool clear = false,
        [Description("Press Enter after typing.")] bool pressEnter = false)
        => ToolCall.RunAsync(logger, "type the text", () => desktop.TypeAsync(x, y, text, clear, pressEnter));
}

public sealed class WaitTool
{
    private readonly ILogger<WaitTool> _logger;

    /// <summary>The desktop service is taken like the other tools' but not needed: waiting touches nothing.</summary>
    public WaitTool(IDesktopService desktop, ILogger<WaitTool> logger) => _logger = logger;

    public Task<string> WaitAsync(
        [Description("Seconds to wait, 1 to 60.")] int seconds,
        CancellationToken cancellationToken = default)
        => ToolCall.RunAsync(_logger, "wait", async () =>
        {
            var clamped = Math.Clamp(seconds, 1, 60);
            await Task.Delay(TimeSpan.FromSeconds(clamped), cancellationToken);
            return $"Waited {clamped} second(s).";
        });
}

public sealed class PowershellTool(IDesktopService desktop, ILogger<PowershellTool> logger)
{
    public Task<string> ExecuteCommandAsync(
        [Description("The PowerShell command or script to run.")] string command,
        CancellationToken cancellationToken = default)
        => ToolCall.RunAsync(logger, "run the PowerShell command", async () =>
        {
            var (output, exitCode) = await desktop.ExecuteCommandAsync(command, cancellationToken);
            return $"{(output.Length == 0 ? "(no output)" : output)}\n(exit code {exitCode})";
        });
}
