// STAND-IN: WindowsMCP.Net drives the Windows desktop (mouse, keyboard, windows, clipboard), a device
// that cannot be driven here. This plain stand-in moves nothing: it keeps a pointer position, clipboard
// text and window bounds in memory and answers from the arguments and that state alone.
using System.Drawing;

namespace Interface;

public sealed partial class DesktopService
{
    private static readonly string[] Buttons = ["left", "right", "middle"];
    private static readonly string[] Directions = ["up", "down", "left", "right"];

    private readonly Dictionary<string, Rectangle> _windows = new(StringComparer.OrdinalIgnoreCase);
    private Point _pointer;
    private string _clipboard = string.Empty;

    public Task<string> ClickAsync(int x, int y, string button, int clicks)
    {
        Require(button, Buttons, "button");
        _pointer = new Point(x, y);
        return Task.FromResult($"Clicked the {button} button {clicks} time(s) at ({x}, {y}).");
    }

    public Task<string> TypeAsync(int x, int y, string text, bool clear, bool pressEnter)
    {
        _pointer = new Point(x, y);
        return Task.FromResult($"Typed {text.Length} characters at ({x}, {y})"
                               + (clear ? " after clearing the field" : string.Empty)
                               + (pressEnter ? " and pressed Enter." : "."));
    }

    public Task<string> DragAsync(int fromX, int fromY, int toX, int toY)
    {
        _pointer = new Point(toX, toY);
        return Task.FromResult($"Dragged from ({fromX}, {fromY}) to ({toX}, {toY}).");
    }

    public Task<string> MoveAsync(int x, int y)
    {
        _pointer = new Point(x, y);
        return Task.FromResult($"Moved the mouse to ({x}, {y}).");
    }

    public Task<string> ScrollAsync(int? x, int? y, string direction, int amount)
    {
        Require(direction, Directions, "direction");
        _pointer = new Point(x ?? _pointer.X, y ?? _pointer.Y);
        return Task.FromResult($"Scrolled {direction} {amount} notch(es) at ({_pointer.X}, {_pointer.Y}).");
    }

    public Task<string> KeyAsync(string key) => Task.FromResult($"Pressed {key}.");

    public Task<string> ShortcutAsync(string[] keys)
    {
        if (keys.Length == 0)
            throw new ArgumentException("Give at least one key.");
        return Task.FromResult($"Pressed {string.Join("+", keys)}.");
    }

    public Task<string> ClipboardAsync(string mode, string text)
    {
        switch (mode.ToLowerInvariant())
        {
            case "copy":
                _clipboard = text;
                return Task.FromResult($"Copied {text.Length} characters to the clipboard.");
            case "paste":
                return Task.FromResult(_clipboard.Length == 0 ? "The clipboard is empty." : $"Clipboard: {_clipboard}");
            default:
                throw new ArgumentException($"Unknown mode '{mode}'. Use copy or paste.");
        }
    }

    public Task<string> GetWindowInfoAsync(string name) => Task.FromResult(_windows.TryGetValue(name, out var r)
        ? $"'{name}': x={r.X}, y={r.Y}, width={r.Width}, height={r.Height}."
        : $"No window named '{name}' is known.");

    public Task<string> ResizeAppAsync(string name, int? width, int? height, int? x, int? y)
    {
        var r = _windows.GetValueOrDefault(name);
        r = new Rectangle(x ?? r.X, y ?? r.Y, width ?? r.Width, height ?? r.Height);
        _windows[name] = r;
        return Task.FromResult($"'{name}' is now at ({r.X}, {r.Y}), {r.Width}x{r.Height}.");
    }

    public Task<string> SwitchAppAsync(string name) => Task.FromResult($"Switched to '{name}'.");

    private static void Require(string value, string[] allowed, string what)
    {
        if (!allowed.Contains(value, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"Unknown {what} '{value}'. Use {string.Join(", ", allowed)}.");
    }
}
