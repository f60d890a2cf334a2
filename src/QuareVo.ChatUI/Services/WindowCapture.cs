using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuareVo.ChatUI.Core.Tools;

namespace QuareVo.ChatUI.Services;

/// <summary>
/// Captures one window's own content with PrintWindow (PW_RENDERFULLCONTENT, so GPU-drawn apps come out too),
/// without bringing it forward: it may be covered or behind other windows. The target is the front-most window
/// whose title contains the given text and/or whose process has the given name; the result is a PNG.
/// </summary>
public sealed class WindowCapture : IWindowCapture
{
    private const uint PwRenderFullContent = 2;

    [DllImport("user32.dll")] private static extern bool PrintWindow(IntPtr hWnd, IntPtr hdc, uint flags);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateDIBSection(IntPtr hdc, ref BitmapInfoHeader info, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hdc);
    [DllImport("gdi32.dll")] private static extern bool GdiFlush();

    /// <summary>The cancellation token only stops a capture that hasn't started.</summary>
    public Task<WindowCaptureResult> CaptureAsync(string? windowTitle, string? processName, CancellationToken cancellationToken = default) =>
        Task.Run(() => Capture(windowTitle?.Trim(), processName?.Trim()), cancellationToken);

    private static WindowCaptureResult Capture(string? title, string? processName)
    {
        if (string.IsNullOrEmpty(title) && string.IsNullOrEmpty(processName))
            return new WindowCaptureResult(false, null, "Give part of the window's title or its process name (e.g. 'notepad') to capture it.");

        // "notepad.exe" and "notepad" name the same process.
        if (processName is not null && processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            processName = processName[..^4];

        var windows = NativeWindows.VisibleWindows()
            .Select(hwnd => (Handle: hwnd, Title: NativeWindows.TitleOf(hwnd)))
            .Where(w => w.Title.Length > 0)
            .ToList();
        // Front-most first; an exact process name beats one that merely contains the text ("notepad" vs "notepad++").
        var candidates = windows
            .Where(w => string.IsNullOrEmpty(title) || w.Title.Contains(title, StringComparison.OrdinalIgnoreCase))
            .Select(w => (w.Handle, w.Title, Process: NativeWindows.ProcessName(NativeWindows.ProcessIdOf(w.Handle))))
            .Where(w => string.IsNullOrEmpty(processName) || w.Process.Contains(processName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (candidates.Count == 0)
        {
            var open = string.Join(", ", windows.Select(w => $"'{w.Title}'").Distinct().Take(12));
            return new WindowCaptureResult(false, null,
                $"No open window matches {Target(title, processName)}. Open windows: {(open.Length == 0 ? "none" : open)}.");
        }
        var match = candidates.FirstOrDefault(c => string.Equals(c.Process, processName, StringComparison.OrdinalIgnoreCase));
        if (match.Handle == IntPtr.Zero) match = candidates[0];

        if (NativeWindows.IsIconic(match.Handle))
            return new WindowCaptureResult(false, null,
                $"'{match.Title}' is minimized, so it has nothing to capture. Ask the user to restore it (it doesn't need to be in front).", match.Title);

        NativeWindows.GetWindowRect(match.Handle, out var rect);
        var pixels = rect.IsEmpty ? null : Print(match.Handle, rect.Width, rect.Height);
        if (pixels is null)
            return new WindowCaptureResult(false, null, $"Windows couldn't capture '{match.Title}'.", match.Title);

        var image = BitmapSource.Create(rect.Width, rect.Height, 96, 96, PixelFormats.Bgr32, null, pixels, rect.Width * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var png = new MemoryStream();
        encoder.Save(png);
        return new WindowCaptureResult(true, png.ToArray(), $"Captured '{match.Title}' ({match.Process}).", match.Title, rect.Width, rect.Height);
    }

    private static string Target(string? title, string? processName) =>
        (string.IsNullOrEmpty(title), string.IsNullOrEmpty(processName)) switch
        {
            (false, false) => $"title '{title}' in process '{processName}'",
            (false, true) => $"title '{title}'",
            _ => $"process '{processName}'",
        };

    /// <summary>Has the window paint itself into a top-down 32-bit bitmap; null when PrintWindow fails.</summary>
    private static byte[]? Print(IntPtr hwnd, int width, int height)
    {
        var dc = CreateCompatibleDC(IntPtr.Zero);
        var header = new BitmapInfoHeader
        {
            Size = Marshal.SizeOf<BitmapInfoHeader>(),
            Width = width,
            Height = -height, // negative: rows run top to bottom
            Planes = 1,
            BitCount = 32,
        };
        var bitmap = CreateDIBSection(dc, ref header, 0, out var bits, IntPtr.Zero, 0);
        if (bitmap == IntPtr.Zero)
        {
            DeleteDC(dc);
            return null;
        }
        var previous = SelectObject(dc, bitmap);
        try
        {
            if (!PrintWindow(hwnd, dc, PwRenderFullContent)) return null;
            // Finish any batched drawing before the bits are read.
            GdiFlush();
            var pixels = new byte[width * height * 4];
            Marshal.Copy(bits, pixels, 0, pixels.Length);
            return pixels;
        }
        finally
        {
            SelectObject(dc, previous);
            DeleteObject(bitmap);
            DeleteDC(dc);
        }
    }

    private struct BitmapInfoHeader
    {
        public int Size;
        public int Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }
}
