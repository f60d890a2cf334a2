using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Tools;
using WindowsMCP.Net.Interface;
using Condition = System.Windows.Automation.Condition;

namespace QuareVo.ChatUI.Services;

/// <summary>
/// The on-screen overlay Guide mode works through. Elements are found with UI Automation in other apps' windows —
/// the panel's own windows are never searched, so a highlight never lands on it — and boxed with a caption; step
/// prompts are non-activating windows, so they don't dismiss the Start menu or Search; "Do it for me" clicks the
/// highlighted control, or types the text of a "Type: …" caption into it.
///
/// <para>The main window calls <see cref="CaptureActiveWindow"/> as the panel opens or is activated, so the surface
/// knows which window the user was working in before the panel took focus.</para>
/// </summary>
public sealed class GuidanceSurface : IGuidanceSurface
{
    private const int PollMs = 400;
    private const int FlashMs = 700;
    private static readonly Condition OnScreen = new PropertyCondition(AutomationElement.IsOffscreenProperty, false);

    private readonly IOcrService _ocr;
    private IntPtr _userWindow;
    private volatile Target? _target;
    // UI thread only: the marks on screen and the area they frame.
    private readonly List<Window> _marks = [];
    private PixelRect? _markedArea;

    public GuidanceSurface(IOcrService ocr) => _ocr = ocr;

    /// <summary>
    /// Remembers the window the user is working in. Call it when the panel opens or is activated; when the panel
    /// is already in front, the front-most of the user's windows beneath it is taken.
    /// </summary>
    public void CaptureActiveWindow()
    {
        var hwnd = NativeWindows.GetForegroundWindow();
        if (!NativeWindows.IsUserWindow(hwnd)) hwnd = NativeWindows.FrontUserWindow();
        if (hwnd != IntPtr.Zero) _userWindow = hwnd;
    }

    /// <summary>The window captured when the panel opened (while it exists and isn't minimized), else the user's foreground window; empty when neither.</summary>
    public string GetActiveWindowHandle()
    {
        var hwnd = UserWindow();
        return hwnd == IntPtr.Zero ? string.Empty : hwnd.ToInt64().ToString(CultureInfo.InvariantCulture);
    }

    public async Task<string> HighlightElementAsync(string? elementName, string? automationId, string? caption, CancellationToken cancellationToken = default)
    {
        // The answers below avoid the word the pausing wrapper looks for, so a miss never opens the Done prompt.
        if (IsBlank(elementName) && IsBlank(automationId))
            return "Not found: give the element's visible name (elementName) or its automationId.";

        var found = await Task.Run(() => Find(elementName, automationId, loose: true), cancellationToken);
        if (found is null)
            return $"Not found: no visible element {Named(elementName, automationId)} is on screen (this panel's own window is never searched). " +
                "Nothing was boxed — take a screenshot or read the screen text to locate it.";

        _target = new Target(found.Element, found.Area, $"'{found.Name}' in {found.App}", caption);
        await MarkAsync(found.Area, caption);
        return $"Highlighted '{found.Name}' ({Article(found.Kind)} {found.Kind}) in {found.App}";
    }

    public Task HighlightRegionAsync(double x, double y, double width, double height, string? caption, CancellationToken cancellationToken = default)
    {
        var area = new PixelRect((int)Math.Round(x), (int)Math.Round(y),
            (int)Math.Round(x + Math.Max(width, 1)), (int)Math.Round(y + Math.Max(height, 1)));
        _target = new Target(null, area, "the highlighted area", caption);
        return MarkAsync(area, caption);
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        _target = null;
        return OnUi(RemoveMarks);
    }

    /// <summary>OCR of the primary screen, each item with its position; text inside the panel's own windows is left out.</summary>
    public async Task<string> ReadScreenTextAsync(CancellationToken cancellationToken = default)
    {
        var (regions, errorCode) = await _ocr.ExtractTextRegionsAsync(cancellationToken);
        if (errorCode != 0)
            return $"Couldn't read the screen's text (OCR error {errorCode}). Take a screenshot instead.";

        var own = NativeWindows.OwnWindowRects();
        var items = regions
            .Where(r => !string.IsNullOrWhiteSpace(r.Text) && !own.Any(o => o.Contains(r.X + r.Width / 2, r.Y + r.Height / 2)))
            .ToList();
        if (items.Count == 0)
            return "No text was found on the screen.";

        var text = new StringBuilder($"Text on the primary screen ({items.Count} items; x/y/width/height in screen pixels):");
        foreach (var r in items)
            text.Append('\n').Append($"'{r.Text}' x={r.X}, y={r.Y}, width={r.Width}, height={r.Height}");
        return text.ToString();
    }

    public Task<string> WaitForUiStateAsync(string? elementName, string? automationId, UiStateCondition condition, string? expectedValue, int timeoutSeconds, CancellationToken cancellationToken = default) =>
        WaitAsync(() => Holds(elementName, automationId, condition, expectedValue), timeoutSeconds,
            "Click Done once you've finished this step, or Skip.", cancellationToken);

    /// <summary>Answers "done", "skipped", "do_it" (only when offered) or "cancelled"; the marks go once the user answers.</summary>
    public async Task<string> ConfirmStepAsync(string instruction, bool offerDoItForMe = false, CancellationToken cancellationToken = default)
    {
        (string, string)[] buttons = offerDoItForMe
            ? [("done", "Done"), ("do_it", "Do it for me"), ("skipped", "Skip")]
            : [("done", "Done"), ("skipped", "Skip")];
        var answer = await PromptWindow.AskAsync(() => new PromptWindow(instruction, null, null, buttons), ShowPrompt, cancellationToken);
        await OnUi(RemoveMarks);
        return answer;
    }

    /// <summary>Clicks the last highlight (its element's clickable point, else its centre), then types a "Type: …" caption's text.</summary>
    public async Task<string> PerformHighlightedActionAsync(CancellationToken cancellationToken = default)
    {
        var target = _target;
        if (target is null)
            return "There was nothing highlighted to act on, so nothing was done.";

        await OnUi(RemoveMarks);
        var typed = TextToType(target.Caption);
        return await Task.Run(() =>
        {
            var (x, y) = ClickPoint(target);
            NativeWindows.ClickAt(x, y);
            if (typed is null)
                return $"I clicked {target.Label}.";
            // Give the field a moment to take focus from the click.
            Thread.Sleep(200);
            NativeWindows.TypeText(typed);
            return $"I typed \"{typed}\" into {target.Label}.";
        }, cancellationToken);
    }

    /// <summary>The Start menu is open when its host owns the foreground window (Search opened from Start counts too).</summary>
    public Task<string> WaitForStartMenuAsync(int timeoutSeconds, CancellationToken cancellationToken = default) =>
        WaitAsync(() => ForegroundIs("StartMenuExperienceHost", "SearchHost", "SearchApp", "SearchUI")
                || (ForegroundIs("ShellExperienceHost") && NativeWindows.TitleOf(NativeWindows.GetForegroundWindow()) == "Start"),
            timeoutSeconds, "Click Done once the Start menu is open, or Skip.", cancellationToken);

    /// <summary>Search is open when Windows' search host (by its name on Windows 11, 10 and older 10) owns the foreground window.</summary>
    public Task<string> WaitForSearchAsync(int timeoutSeconds, CancellationToken cancellationToken = default) =>
        WaitAsync(() => ForegroundIs("SearchHost", "SearchApp", "SearchUI"),
            timeoutSeconds, "Click Done once Search is open, or Skip.", cancellationToken);

    /// <summary>
    /// Frames the chosen monitor for a moment: Primary is the one holding the user's window, Secondary another one
    /// (the same when there is only one), AllMonitors every one.
    /// </summary>
    public async Task FlashActiveScreenAsync(ScreenshotScreen screen, CancellationToken cancellationToken = default)
    {
        var monitors = NativeWindows.Monitors();
        if (monitors.Count == 0) return;
        var user = UserMonitor();
        var chosen = screen switch
        {
            ScreenshotScreen.AllMonitors => monitors,
            ScreenshotScreen.Secondary => [monitors.FirstOrDefault(m => !m.Bounds.Equals(user.Bounds)) ?? user],
            _ => [user],
        };

        var frames = new List<Window>();
        await OnUi(() =>
        {
            foreach (var monitor in chosen)
            {
                var frame = MarkWindow.Frame(8);
                frame.Show();
                NativeWindows.Place(frame, monitor.Bounds.Left, monitor.Bounds.Top, monitor.Bounds.Width, monitor.Bounds.Height);
                frames.Add(frame);
            }
        });
        // The flash always ends, even when the turn is cancelled meanwhile.
        await Task.Delay(FlashMs, CancellationToken.None);
        await OnUi(() => frames.ForEach(f => f.Close()));
    }

    /// <summary>Where the taskbar's Start button and Search box/button are right now, or that Search is absent.</summary>
    public Task<string> DescribeShellLandmarksAsync(CancellationToken cancellationToken = default) =>
        Task.Run(DescribeShell, cancellationToken);

    // --- finding elements ----------------------------------------------------------------------------------------

    /// <summary>
    /// The first visible element with this name and/or automation id (matched whole, ignoring case), searching the
    /// user's windows first, then every other visible window front to back, the taskbar included. With
    /// <paramref name="loose"/> and no id, a name that merely contains the text is then tried in the user's windows.
    /// </summary>
    private Found? Find(string? name, string? automationId, bool loose)
    {
        var conditions = new List<Condition>();
        if (!IsBlank(name)) conditions.Add(new PropertyCondition(AutomationElement.NameProperty, name!.Trim(), PropertyConditionFlags.IgnoreCase));
        if (!IsBlank(automationId)) conditions.Add(new PropertyCondition(AutomationElement.AutomationIdProperty, automationId!.Trim(), PropertyConditionFlags.IgnoreCase));
        if (conditions.Count == 0) return null;
        var condition = conditions.Count == 1 ? conditions[0] : new AndCondition([.. conditions]);

        var userWindows = new[] { NativeWindows.GetForegroundWindow(), UserWindow() }
            .Where(NativeWindows.IsUserWindow).Distinct().ToList();
        var fallback = automationId ?? name!;
        foreach (var hwnd in userWindows.Concat(NativeWindows.VisibleWindows().Except(userWindows)))
        {
            if (FirstShown(Search(hwnd, condition), fallback, _ => true) is { } found) return found;
        }

        if (!loose || IsBlank(name) || !IsBlank(automationId)) return null;
        var text = name!.Trim();
        foreach (var hwnd in userWindows)
        {
            if (FirstShown(Search(hwnd, OnScreen), fallback, c => c.Name.Contains(text, StringComparison.OrdinalIgnoreCase)) is { } found) return found;
        }
        return null;
    }

    private static IEnumerable<AutomationElement> Search(IntPtr hwnd, Condition condition)
    {
        try
        {
            return AutomationElement.FromHandle(hwnd).FindAll(TreeScope.Subtree, condition).Cast<AutomationElement>();
        }
        catch
        {
            // The window closed or doesn't answer UI Automation.
            return [];
        }
    }

    /// <summary>The first element that is on screen, has a size and passes <paramref name="accept"/>.</summary>
    private static Found? FirstShown(IEnumerable<AutomationElement> elements, string fallbackName, Func<AutomationElement.AutomationElementInformation, bool> accept)
    {
        foreach (var element in elements)
        {
            try
            {
                var info = element.Current;
                var bounds = info.BoundingRectangle;
                if (info.IsOffscreen || bounds.IsEmpty || bounds.Width < 1 || bounds.Height < 1 || !accept(info)) continue;
                var kind = info.ControlType.ProgrammaticName;
                return new Found(
                    element,
                    new PixelRect((int)bounds.Left, (int)bounds.Top, (int)Math.Ceiling(bounds.Right), (int)Math.Ceiling(bounds.Bottom)),
                    string.IsNullOrWhiteSpace(info.Name) ? fallbackName : info.Name,
                    kind[(kind.LastIndexOf('.') + 1)..],
                    NativeWindows.ProcessName(info.ProcessId));
            }
            catch
            {
                // The element went away while being read.
            }
        }
        return null;
    }

    private bool Holds(string? name, string? automationId, UiStateCondition condition, string? expected)
    {
        // Nothing named: nothing to observe, so only the Done prompt can end the wait.
        if (IsBlank(name) && IsBlank(automationId)) return false;
        if (condition == UiStateCondition.WindowOpened && !IsBlank(name))
            return NativeWindows.VisibleWindows().Any(h => NativeWindows.TitleOf(h).Contains(name!.Trim(), StringComparison.OrdinalIgnoreCase));

        var found = Find(name, automationId, loose: false);
        if (condition == UiStateCondition.ElementGone) return found is null;
        if (found is null) return false;
        return condition switch
        {
            UiStateCondition.ToggleOn => IsOn(found.Element) == true,
            UiStateCondition.ToggleOff => IsOn(found.Element) == false,
            UiStateCondition.ValueNotEmpty => !string.IsNullOrEmpty(ValueOf(found.Element)),
            UiStateCondition.ValueContains => !IsBlank(expected) && (ValueOf(found.Element) ?? string.Empty).Contains(expected!.Trim(), StringComparison.OrdinalIgnoreCase),
            _ => true,
        };
    }

    /// <summary>A toggle's state, or a radio/list item's selection; null when the element has neither.</summary>
    private static bool? IsOn(AutomationElement element)
    {
        if (element.TryGetCurrentPattern(TogglePattern.Pattern, out var toggle))
            return ((TogglePattern)toggle).Current.ToggleState == ToggleState.On;
        if (element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var item))
            return ((SelectionItemPattern)item).Current.IsSelected;
        return null;
    }

    private static string? ValueOf(AutomationElement element) =>
        element.TryGetCurrentPattern(ValuePattern.Pattern, out var value) ? ((ValuePattern)value).Current.Value : null;

    private static string DescribeShell()
    {
        var tray = NativeWindows.FindWindow("Shell_TrayWnd", null);
        if (tray == IntPtr.Zero || !NativeWindows.GetWindowRect(tray, out var bar)) return string.Empty;

        var shown = Search(tray, OnScreen).ToList();
        var start = FirstShown(shown, "Start", c => c.AutomationId == "StartButton" || string.Equals(c.Name, "Start", StringComparison.OrdinalIgnoreCase));
        // An id naming Search is surer than a name containing it (a pinned app may be called "… Search").
        var search = FirstShown(shown, "Search", c => c.AutomationId.Contains("Search", StringComparison.OrdinalIgnoreCase))
            ?? FirstShown(shown, "Search", c => c.Name.Contains("search", StringComparison.OrdinalIgnoreCase));

        var screen = NativeWindows.MonitorFor(bar).Bounds;
        var horizontal = bar.Width >= bar.Height;
        var edge = horizontal
            ? (bar.Top > screen.Top + screen.Height / 2 ? "bottom" : "top")
            : (bar.Left > screen.Left + screen.Width / 2 ? "right" : "left");

        var text = new StringBuilder($"SHELL LANDMARKS (the Windows taskbar right now, along the {edge} of the screen):\n");
        text.Append(start is null
            ? "- Start button: not visible (the taskbar may be hidden).\n"
            : $"- Start button: '{start.Name}' {Along(start.Area, bar, horizontal)} ({start.Area}).\n");
        text.Append(search is null
            ? "- Search: the taskbar has NO Search box or button; open Search from Start (click Start, then type)."
            : $"- Search: the taskbar HAS a Search {(search.Kind is "Edit" or "ComboBox" ? "box" : "button")} named '{search.Name}' " +
              $"{Along(search.Area, bar, horizontal)} ({search.Area}) — guide the user straight to it.");
        return text.ToString();
    }

    /// <summary>Where along the taskbar an element sits, by thirds of its length.</summary>
    private static string Along(PixelRect area, PixelRect bar, bool horizontal)
    {
        var share = horizontal
            ? (area.Left + area.Width / 2.0 - bar.Left) / Math.Max(bar.Width, 1)
            : (area.Top + area.Height / 2.0 - bar.Top) / Math.Max(bar.Height, 1);
        var (first, last) = horizontal ? ("left", "right") : ("top", "bottom");
        return share < 1 / 3.0 ? $"at the {first} end of the taskbar" : share > 2 / 3.0 ? $"at the {last} end of the taskbar" : "in the middle of the taskbar";
    }

    // --- user window, waiting, acting ----------------------------------------------------------------------------

    private IntPtr UserWindow()
    {
        var captured = _userWindow;
        if (captured != IntPtr.Zero && NativeWindows.IsWindow(captured) && !NativeWindows.IsIconic(captured)) return captured;
        var foreground = NativeWindows.GetForegroundWindow();
        return NativeWindows.IsUserWindow(foreground) ? foreground : IntPtr.Zero;
    }

    private MonitorArea UserMonitor()
    {
        var hwnd = UserWindow();
        return hwnd != IntPtr.Zero && NativeWindows.GetWindowRect(hwnd, out var rect) && !NativeWindows.IsIconic(hwnd)
            ? NativeWindows.MonitorFor(rect)
            : NativeWindows.PrimaryMonitor();
    }

    private static bool ForegroundIs(params string[] processNames)
    {
        var hwnd = NativeWindows.GetForegroundWindow();
        return hwnd != IntPtr.Zero && processNames.Contains(NativeWindows.ProcessName(NativeWindows.ProcessIdOf(hwnd)), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Polls <paramref name="happened"/> until it holds ("completed"); after <paramref name="timeoutSeconds"/> a
    /// Done/Skip prompt also shows, and Done answers "completed", Skip "skipped". Cancelling answers "cancelled".
    /// </summary>
    private async Task<string> WaitAsync(Func<bool> happened, int timeoutSeconds, string instruction, CancellationToken cancellationToken)
    {
        using var closePrompt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var promptAt = DateTime.UtcNow.AddSeconds(Math.Max(timeoutSeconds, 0));
        Task<string>? prompt = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (await Task.Run(() => Safely(happened))) return "completed";
                if (prompt is null && DateTime.UtcNow >= promptAt)
                    prompt = PromptWindow.AskAsync(
                        () => new PromptWindow(instruction, "This moves on by itself as soon as the change shows up.", null, ("done", "Done"), ("skipped", "Skip")),
                        ShowPrompt, closePrompt.Token);

                var tick = Task.Delay(PollMs, CancellationToken.None);
                if (prompt is null) await tick;
                else await Task.WhenAny(prompt, tick);
                if (prompt is { IsCompleted: true })
                    return prompt.Result == "done" ? "completed" : prompt.Result;
            }
            return "cancelled";
        }
        finally
        {
            // Detected or cancelled first: take the prompt down.
            closePrompt.Cancel();
        }
    }

    private static bool Safely(Func<bool> check)
    {
        try
        {
            return check();
        }
        catch
        {
            return false;
        }
    }

    private static (int X, int Y) ClickPoint(Target target)
    {
        try
        {
            // The element's own clickable point, where it is now; it may have moved since it was boxed.
            if (target.Element is not null && target.Element.TryGetClickablePoint(out var point))
                return ((int)point.X, (int)point.Y);
        }
        catch
        {
            // Gone: fall back to where it was.
        }
        return (target.Area.Left + target.Area.Width / 2, target.Area.Top + target.Area.Height / 2);
    }

    /// <summary>The text after a caption's "Type:" (to the end of that line, quotes trimmed), or null when there is none.</summary>
    private static string? TextToType(string? caption)
    {
        if (caption is null) return null;
        var at = caption.IndexOf("Type:", StringComparison.OrdinalIgnoreCase);
        // "Prototype:" is not a typing caption.
        if (at < 0 || (at > 0 && char.IsLetter(caption[at - 1]))) return null;
        var text = caption[(at + 5)..].Split('\n')[0].Trim().Trim('\'', '"', '“', '”', '‘', '’').Trim();
        return text.Length == 0 ? null : text;
    }

    // --- marks and prompts (UI thread) ---------------------------------------------------------------------------

    private Task MarkAsync(PixelRect area, string? caption) => OnUi(() =>
    {
        RemoveMarks();
        var framed = area.Inflate(6);
        var box = MarkWindow.Frame(4);
        box.Show();
        NativeWindows.Place(box, framed.Left, framed.Top, framed.Width, framed.Height);
        _marks.Add(box);
        _markedArea = framed;
        if (IsBlank(caption)) return;

        var label = MarkWindow.Label(caption!.Trim());
        label.Show();
        // Onto the box's monitor first, so the label's size is measured at that monitor's DPI.
        NativeWindows.Place(label, framed.Left, framed.Bottom);
        label.UpdateLayout();
        var size = NativeWindows.BoundsOf(label);
        var screen = NativeWindows.MonitorFor(framed).Bounds;
        var x = Math.Clamp(framed.Left, screen.Left, Math.Max(screen.Left, screen.Right - size.Width));
        var y = framed.Bottom + 6;
        if (y + size.Height > screen.Bottom) y = framed.Top - size.Height - 6;
        if (y < screen.Top) y = framed.Bottom - size.Height;
        NativeWindows.Place(label, x, y);
        _marks.Add(label);
    });

    private void RemoveMarks()
    {
        foreach (var mark in _marks) mark.Close();
        _marks.Clear();
        _markedArea = null;
    }

    /// <summary>Shows a step prompt at the bottom centre of the working screen, or the top centre when it would cover the highlight.</summary>
    private void ShowPrompt(PromptWindow prompt)
    {
        prompt.Show();
        var work = (_markedArea is { } marked ? NativeWindows.MonitorFor(marked) : UserMonitor()).WorkArea;
        NativeWindows.Place(prompt, work.Left, work.Top);
        prompt.UpdateLayout();
        var size = NativeWindows.BoundsOf(prompt);
        var x = work.Left + (work.Width - size.Width) / 2;
        var y = work.Bottom - size.Height - 16;
        if (_markedArea is { } area && area.Intersects(new PixelRect(x, y, x + size.Width, y + size.Height)))
            y = work.Top + 16;
        NativeWindows.Place(prompt, x, y);
    }

    private static Task OnUi(Action action) =>
        Application.Current?.Dispatcher.InvokeAsync(action).Task ?? Task.CompletedTask;

    private static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);

    private static string Article(string word) => "AEIOU".Contains(char.ToUpperInvariant(word.FirstOrDefault('x'))) ? "an" : "a";

    private static string Named(string? name, string? automationId) =>
        (IsBlank(name), IsBlank(automationId)) switch
        {
            (false, false) => $"named '{name!.Trim()}' with automation id '{automationId!.Trim()}'",
            (false, true) => $"named '{name!.Trim()}'",
            _ => $"with automation id '{automationId!.Trim()}'",
        };

    /// <summary>What the last highlight pointed at, for "Do it for me".</summary>
    private sealed record Target(AutomationElement? Element, PixelRect Area, string Label, string? Caption);

    private sealed record Found(AutomationElement Element, PixelRect Area, string Name, string Kind, string App);
}
