/*
 * Docks the window against the left or right edge of the primary screen through the shell's AppBar
 * messages, and can return it to its earlier floating placement. Initialize must run once the
 * window has a handle: it registers the callback message and hooks the window procedure, and every
 * AppBarData carries that handle and message id. Apply sends each mode change to Dock or Undock.
 * Dock saves the placement once, registers with the shell, removes the window's border and sets
 * the mode. SetPosition then negotiates a rectangle with the shell and moves the window into it.
 * WndProc repeats SetPosition whenever the shell reports a position change.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace QuareVo.ChatUI.Services;

/// <summary>Docks a window as a Windows AppBar (any shell) to the left or right edge, reserving that width for
/// other windows and reverting to free-floating when switched off.</summary>
public sealed class AppBarManager
{
    /// <summary>
    /// Message codes sent as dwMessage. AbnPosChanged is never sent; it is the notification code
    /// compared against wParam of the callback message.
    /// </summary>
    private const int AbmNew = 0, AbmRemove = 1, AbmQueryPos = 2, AbmSetPos = 3, AbnPosChanged = 1;
    private const int AbeLeft = 0, AbeRight = 2;
    /// <summary>
    /// Converted to physical pixels in SetPosition. At 150% scaling (scale 1.5) this becomes 660
    /// pixels.
    /// </summary>
    private const double DockedWidthDip = 440;      // AppBar reserved width, in device-independent pixels

    [DllImport("shell32.dll", EntryPoint = "SHAppBarMessage")]
    private static extern uint SHAppBarMessage(uint dwMessage, ref AppBarData pData);
    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage")]
    private static extern int RegisterWindowMessage(string msg);
    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int GetSystemMetrics(int nIndex);
    [DllImport("user32.dll", EntryPoint = "MoveWindow")]
    private static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);

    private readonly Window _window;
    /// <summary>
    /// Stays zero until Initialize runs, so an AppBarData built before then carries 0 as its
    /// callback id.
    /// </summary>
    private uint _callbackMessage;
    /// <summary>
    /// Lets Undock send the remove message only while registered, and lets EnsureRegistered skip a
    /// second registration.
    /// </summary>
    private bool _registered;
    private DockMode _mode = DockMode.Off;

    // Saved unmanaged placement so turning the AppBar off restores the window.
    private double _savedLeft, _savedTop, _savedWidth, _savedHeight;
    private WindowStyle _savedStyle;
    private ResizeMode _savedResize;
    private bool _savedTopmost;
    /// <summary>
    /// Placement is saved only on the first Dock. Switching from Left to Right keeps the original
    /// floating placement rather than the docked one. Undock clears the flag.
    /// </summary>
    private bool _hasSaved;

    public AppBarManager(Window window) => _window = window;

    public DockMode Mode => _mode;

    public void Initialize()
    {
        // WndProc compares incoming messages against this id to recognise the shell's
        // notifications.
        _callbackMessage = (uint)RegisterWindowMessage("QuareVo.AppBar.Callback");
        HwndSource.FromHwnd(Handle)?.AddHook(WndProc);
    }

    public void Apply(DockMode mode)
    {
        // Repeated requests for the current mode do nothing. Left to Right goes straight to Dock
        // and reuses the existing registration and saved placement.
        if (mode == _mode) return;
        if (mode == DockMode.Off) Undock();
        else Dock(mode);
    }

    private IntPtr Handle => new WindowInteropHelper(_window).Handle;

    private void Dock(DockMode mode)
    {
        // Restores the window from maximized or minimized first, so the placement saved next and
        // the later move act on a normal window.
        if (_window.WindowState != WindowState.Normal) _window.WindowState = WindowState.Normal;
        if (!_hasSaved) SavePlacement();

        EnsureRegistered();

        // An AppBar sits borderless and non-resizable along its edge.
        _window.WindowStyle = WindowStyle.None;
        _window.ResizeMode = ResizeMode.NoResize;

        // Set before SetPosition, which reads _mode to choose the edge.
        _mode = mode;
        SetPosition();
    }

    private void Undock()
    {
        if (_registered)
        {
            var data = NewData();
            SHAppBarMessage(AbmRemove, ref data);
            _registered = false;
        }
        _mode = DockMode.Off;

        // Without a saved placement the window keeps its borderless, docked size and position.
        if (_hasSaved)
        {
            _window.WindowStyle = _savedStyle;
            _window.ResizeMode = _savedResize;
            _window.Topmost = _savedTopmost;
            _window.Left = _savedLeft;
            _window.Top = _savedTop;
            _window.Width = _savedWidth;
            _window.Height = _savedHeight;
            _hasSaved = false;
        }
    }

    private void SetPosition()
    {
        // Only the horizontal scale is needed, because the height comes from the rectangle the
        // shell grants.
        var (scaleX, _) = DpiScale();
        var widthPx = (int)Math.Round(DockedWidthDip * scaleX);
        // Indices 0 and 1 give the primary screen's pixel size, so the first proposal is the whole
        // primary screen.
        var screenW = GetSystemMetrics(0);   // SM_CXSCREEN
        var screenH = GetSystemMetrics(1);   // SM_CYSCREEN

        // Let Windows reserve the exact rectangle, then nudge our window into whatever it granted.
        var data = NewData();
        data.uEdge = (uint)(_mode == DockMode.Left ? AbeLeft : AbeRight);
        data.rc = new Rect { Left = 0, Top = 0, Right = screenW, Bottom = screenH };

        // QueryPos lets the shell shrink the proposal around the taskbar and other AppBars. The
        // width is then cut from the granted edge. On a 1920-pixel screen with the right edge and
        // 660 pixels, Left becomes 1920 - 660 = 1260.
        SHAppBarMessage(AbmQueryPos, ref data);
        if (_mode == DockMode.Left) data.rc.Right = data.rc.Left + widthPx;
        else data.rc.Left = data.rc.Right - widthPx;
        // Hand the adjusted rectangle back before moving the window.
        SHAppBarMessage(AbmSetPos, ref data);

        // MoveWindow is in physical pixels, matching the reserved rectangle.
        MoveWindow(Handle, data.rc.Left, data.rc.Top, data.rc.Right - data.rc.Left, data.rc.Bottom - data.rc.Top, true);
    }

    private void EnsureRegistered()
    {
        if (_registered) return;
        var data = NewData();
        // Registers the handle and callback id with the shell; position messages depend on this.
        SHAppBarMessage(AbmNew, ref data);
        _registered = true;
    }

    /// <summary>
    /// The API requires cbSize. Each call reads Handle and the callback id again at the moment it
    /// is made.
    /// </summary>
    private AppBarData NewData() => new()
    {
        cbSize = Marshal.SizeOf<AppBarData>(),
        hWnd = Handle,
        uCallbackMessage = _callbackMessage,
    };

    private void SavePlacement()
    {
        _savedLeft = _window.Left; _savedTop = _window.Top;
        _savedWidth = _window.Width; _savedHeight = _window.Height;
        _savedStyle = _window.WindowStyle; _savedResize = _window.ResizeMode; _savedTopmost = _window.Topmost;
        _hasSaved = true;
    }

    private (double X, double Y) DpiScale()
    {
        // The scale is relative to 96 DPI, so it is 1.0 at 100% scaling.
        var dpi = VisualTreeHelper.GetDpi(_window);   // device pixels per DIP
        return (dpi.DpiScaleX, dpi.DpiScaleY);
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Windows asks us to reposition when the taskbar or resolution changes.
        if (_mode != DockMode.Off && msg == _callbackMessage && wParam.ToInt32() == AbnPosChanged)
        {
            SetPosition();
            // Marks the callback as consumed so WPF does not process it further.
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// The field order and types follow the native APPBARDATA layout, which the shell reads through
    /// ref. Reordering the fields would break the call.
    /// </summary>
    private struct AppBarData
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public Rect rc;
        public IntPtr lParam;
    }

    /// <summary>
    /// Nested so that rc holds four int fields like the native RECT, not WPF's double-based Rect.
    /// </summary>
    private struct Rect { public int Left, Top, Right, Bottom; }
}
