// REPLACEMENT (working on Windows): WindowsMCP.Net's pointer, keyboard,
// window and clipboard members. The mouse and keys go through user32 SetCursorPos and SendInput, windows
// are found by title through EnumWindows and moved, restored and raised through user32, and the clipboard
// is TextCopy's. Off Windows, or where Windows refuses the call, the member throws, so the tool answers
// with that failure.
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using TextCopy;

namespace Interface;

public sealed partial class DesktopService
{
    private static readonly string[] Buttons = ["left", "right", "middle"];
    private static readonly string[] Directions = ["up", "down", "left", "right"];

    /// <summary>Virtual-key codes of the named keys; a single character is looked up with VkKeyScan.</summary>
    private static readonly Dictionary<string, ushort> NamedKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["enter"] = 0x0D, ["return"] = 0x0D, ["tab"] = 0x09, ["escape"] = 0x1B, ["esc"] = 0x1B,
        ["backspace"] = 0x08, ["delete"] = 0x2E, ["del"] = 0x2E, ["insert"] = 0x2D, ["space"] = 0x20,
        ["home"] = 0x24, ["end"] = 0x23, ["pageup"] = 0x21, ["pagedown"] = 0x22,
        ["up"] = 0x26, ["down"] = 0x28, ["left"] = 0x25, ["right"] = 0x27,
        ["ctrl"] = 0x11, ["control"] = 0x11, ["shift"] = 0x10, ["alt"] = 0x12, ["win"] = 0x5B, ["windows"] = 0x5B,
        ["capslock"] = 0x14, ["printscreen"] = 0x2C, ["menu"] = 0x5D
    };

    private const uint InputMouse = 0, InputKeyboard = 1, KeyUp = 0x2, KeyUnicode = 0x4;
    private const uint MouseLeftDown = 0x2, MouseLeftUp = 0x4, MouseWheel = 0x800, MouseHWheel = 0x1000;
    private const int WheelDelta = 120, ShowNoActivate = 4, ShowRestore = 9;

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetCursorPos(out CursorPoint point);
    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern short VkKeyScan(char ch);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetWindowRect(IntPtr hWnd, out WindowRect rect);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int command);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);

    public Task<string> ClickAsync(int x, int y, string button, int clicks)
    {
        Require(button, Buttons, "button");
        MoveTo(x, y);
        // Each button's up flag is the bit after its down flag.
        var down = button.ToLowerInvariant() switch { "left" => MouseLeftDown, "right" => 0x8u, _ => 0x20u };
        Send(Enumerable.Range(0, clicks).SelectMany(_ => new[] { Mouse(down), Mouse(down << 1) }));
        return Task.FromResult($"Clicked the {button} button {clicks} time(s) at ({x}, {y}).");
    }

    public async Task<string> TypeAsync(int x, int y, string text, bool clear, bool pressEnter)
    {
        await ClickAsync(x, y, "left", 1);
        await Task.Delay(100); // lets the clicked field take the keyboard focus
        if (clear)
        {
            Press(["ctrl", "a"]);
            Press(["delete"]);
        }
        Send(text.SelectMany(ch => new[] { Key(0, ch, KeyUnicode), Key(0, ch, KeyUnicode | KeyUp) }));
        if (pressEnter)
            Press(["enter"]);
        return $"Typed {text.Length} characters at ({x}, {y})"
               + (clear ? " after clearing the field" : string.Empty)
               + (pressEnter ? " and pressed Enter." : ".");
    }

    public async Task<string> DragAsync(int fromX, int fromY, int toX, int toY)
    {
        MoveTo(fromX, fromY);
        Send([Mouse(MouseLeftDown)]);
        try
        {
            // The pointer moves in steps, so the app under it sees a drag rather than a jump.
            for (var step = 1; step <= 10; step++)
            {
                await Task.Delay(20);
                MoveTo(fromX + (toX - fromX) * step / 10, fromY + (toY - fromY) * step / 10);
            }
        }
        finally
        {
            Send([Mouse(MouseLeftUp)]);
        }
        return $"Dragged from ({fromX}, {fromY}) to ({toX}, {toY}).";
    }

    public Task<string> MoveAsync(int x, int y)
    {
        MoveTo(x, y);
        return Task.FromResult($"Moved the mouse to ({x}, {y}).");
    }

    public Task<string> ScrollAsync(int? x, int? y, string direction, int amount)
    {
        Require(direction, Directions, "direction");
        var at = Cursor();
        (at.X, at.Y) = (x ?? at.X, y ?? at.Y);
        MoveTo(at.X, at.Y);
        var d = direction.ToLowerInvariant();
        var delta = amount * WheelDelta * (d is "up" or "right" ? 1 : -1);
        Send([Mouse(d is "up" or "down" ? MouseWheel : MouseHWheel, delta)]);
        return Task.FromResult($"Scrolled {direction} {amount} notch(es) at ({at.X}, {at.Y}).");
    }

    public Task<string> KeyAsync(string key)
    {
        Press(key.Length > 1 ? key.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : [key]);
        return Task.FromResult($"Pressed {key}.");
    }

    public Task<string> ShortcutAsync(string[] keys)
    {
        if (keys.Length == 0)
            throw new ArgumentException("Give at least one key.");
        Press(keys);
        return Task.FromResult($"Pressed {string.Join("+", keys)}.");
    }

    public async Task<string> ClipboardAsync(string mode, string text)
    {
        RequireWindows();
        switch (mode.ToLowerInvariant())
        {
            case "copy":
                await ClipboardService.SetTextAsync(text);
                return $"Copied {text.Length} characters to the clipboard.";
            case "paste":
                var pasted = await ClipboardService.GetTextAsync();
                return string.IsNullOrEmpty(pasted) ? "The clipboard is empty." : $"Clipboard: {pasted}";
            default:
                throw new ArgumentException($"Unknown mode '{mode}'. Use copy or paste.");
        }
    }

    public Task<string> GetWindowInfoAsync(string name)
    {
        var r = BoundsOf(FindWindow(name));
        return Task.FromResult($"'{name}': x={r.Left}, y={r.Top}, width={r.Width}, height={r.Height}.");
    }

    public Task<string> ResizeAppAsync(string name, int? width, int? height, int? x, int? y)
    {
        var window = FindWindow(name);
        ShowWindow(window, ShowNoActivate); // out of minimized or maximized, so the new bounds hold
        var r = BoundsOf(window);
        if (!MoveWindow(window, x ?? r.Left, y ?? r.Top, width ?? r.Width, height ?? r.Height, true))
            throw new Win32Exception();
        r = BoundsOf(window);
        return Task.FromResult($"'{name}' is now at ({r.Left}, {r.Top}), {r.Width}x{r.Height}.");
    }

    public Task<string> SwitchAppAsync(string name)
    {
        var window = FindWindow(name);
        if (IsIconic(window))
            ShowWindow(window, ShowRestore);
        if (!SetForegroundWindow(window))
            throw new InvalidOperationException($"Windows did not let '{name}' come to the front.");
        return Task.FromResult($"Switched to '{name}'.");
    }

    private static void Require(string value, string[] allowed, string what)
    {
        if (!allowed.Contains(value, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException($"Unknown {what} '{value}'. Use {string.Join(", ", allowed)}.");
    }

    private static void RequireWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("This works only on Windows.");
    }

    /// <summary>The first visible top-level window whose title contains <paramref name="name"/>.</summary>
    private static IntPtr FindWindow(string name)
    {
        RequireWindows();
        var found = IntPtr.Zero;
        var title = new StringBuilder(512);
        EnumWindows((hwnd, _) =>
        {
            if (IsWindowVisible(hwnd) && GetWindowText(hwnd, title, title.Capacity) > 0
                && title.ToString().Contains(name, StringComparison.OrdinalIgnoreCase))
                found = hwnd;
            return found == IntPtr.Zero;
        }, IntPtr.Zero);
        return found != IntPtr.Zero ? found : throw new ArgumentException($"No open window's title contains '{name}'.");
    }

    private static WindowRect BoundsOf(IntPtr window) =>
        GetWindowRect(window, out var rect) ? rect : throw new Win32Exception();

    private static CursorPoint Cursor()
    {
        RequireWindows();
        return GetCursorPos(out var point) ? point : throw new Win32Exception();
    }

    private static void MoveTo(int x, int y)
    {
        RequireWindows();
        if (!SetCursorPos(x, y))
            throw new Win32Exception();
    }

    /// <summary>Presses the keys down in order and lets them go in reverse, as a combination.</summary>
    private static void Press(string[] keys)
    {
        RequireWindows();
        var codes = keys.Select(VirtualKey).ToList();
        Send(codes.Select(vk => Key(vk, 0, 0)).Concat(codes.AsEnumerable().Reverse().Select(vk => Key(vk, 0, KeyUp))));
    }

    private static ushort VirtualKey(string key)
    {
        if (NamedKeys.TryGetValue(key, out var vk))
            return vk;
        if (key.Length == 1 && VkKeyScan(key[0]) is var scan && scan != -1)
            return (ushort)(scan & 0xFF);
        if (key.Length > 1 && key[0] is 'f' or 'F' && int.TryParse(key[1..], out var n) && n is >= 1 and <= 24)
            return (ushort)(0x6F + n); // F1 is 0x70
        throw new ArgumentException($"Unknown key '{key}'.");
    }

    private static void Send(IEnumerable<Input> inputs)
    {
        RequireWindows();
        var all = inputs.ToArray();
        if (SendInput((uint)all.Length, all, Marshal.SizeOf<Input>()) != all.Length)
            throw new InvalidOperationException("Windows blocked the input (an app running as administrator or a secure screen refuses it).");
    }

    private static Input Mouse(uint flags, int data = 0) =>
        new() { Type = InputMouse, Union = new InputUnion { Mouse = new MouseInput { Flags = flags, MouseData = unchecked((uint)data) } } };

    private static Input Key(ushort vk, ushort scan, uint flags) =>
        new() { Type = InputKeyboard, Union = new InputUnion { Keyboard = new KeyboardInput { Vk = vk, Scan = scan, Flags = flags } } };

    // Win32 layouts; the fields left unset are meant to be zero.
#pragma warning disable CS0649
    private struct CursorPoint
    {
        public int X, Y;
    }

    private struct WindowRect
    {
        public int Left, Top, Right, Bottom;

        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    private struct Input
    {
        public uint Type;
        public InputUnion Union;
    }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    private struct MouseInput
    {
        public int Dx, Dy;
        public uint MouseData, Flags, Time;
        public IntPtr ExtraInfo;
    }

    private struct KeyboardInput
    {
        public ushort Vk, Scan;
        public uint Flags, Time;
        public IntPtr ExtraInfo;
    }
#pragma warning restore CS0649
}
