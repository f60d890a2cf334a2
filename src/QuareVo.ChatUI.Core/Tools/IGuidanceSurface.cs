namespace QuareVo.ChatUI.Core.Tools;

/// <summary>
/// Draws guided-task overlay marks over whatever's on screen, plus screen text-reading
/// and UI-state-polling.
/// </summary>
public interface IGuidanceSurface
{
    /// <summary>
    /// Highlights an element matching <paramref name="elementName"/>/<paramref name="automationId"/>
    /// with a caption. Returns the user's response.
    /// </summary>
    Task<string> HighlightElementAsync(
        string? elementName,
        string? automationId,
        string? caption,
        CancellationToken cancellationToken = default);

    /// <summary>Highlights an arbitrary region (screenshot-pixel coordinates) with a caption.</summary>
    Task HighlightRegionAsync(
        double x,
        double y,
        double width,
        double height,
        string? caption,
        CancellationToken cancellationToken = default);

    /// <summary>Clears any active highlight/bubble.</summary>
    Task ClearAsync(CancellationToken cancellationToken = default);

    /// <summary>Reads the active window's visible text.</summary>
    Task<string> ReadScreenTextAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Waits until <paramref name="condition"/> holds for (<paramref name="elementName"/>/<paramref name="automationId"/>)
    /// or <paramref name="timeoutSeconds"/> elapses — the "wait for the user to do X" step.
    /// </summary>
    Task<string> WaitForUiStateAsync(
        string? elementName,
        string? automationId,
        UiStateCondition condition,
        string? expectedValue,
        int timeoutSeconds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Shows <paramref name="instruction"/> in a guidance bubble, without an element highlight,
    /// and returns the user's response.
    /// </summary>
    Task<string> ConfirmStepAsync(
        string instruction,
        bool offerDoItForMe = false,
        CancellationToken cancellationToken = default);

    /// <summary>Clicks the currently-highlighted element.</summary>
    Task<string> PerformHighlightedActionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Waits up to <paramref name="timeoutSeconds"/> for the Windows Start menu to open.
    /// </summary>
    Task<string> WaitForStartMenuAsync(int timeoutSeconds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Waits up to <paramref name="timeoutSeconds"/> for the Start menu's search box.
    /// </summary>
    Task<string> WaitForSearchAsync(int timeoutSeconds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Briefly flashes a frame around the monitor area <paramref name="screen"/> names.
    /// </summary>
    Task FlashActiveScreenAsync(
        Configuration.ScreenshotScreen screen,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Describes which taskbar / Start landmarks exist right now.
    /// </summary>
    Task<string> DescribeShellLandmarksAsync(CancellationToken cancellationToken = default);

    /// <summary>The active window's native handle as a string.</summary>
    string GetActiveWindowHandle();
}

/// <summary>
/// Condition that WaitForUiStateAsync waits on for the element matched by elementName or
/// automationId; the wait ends when it holds or after timeoutSeconds.
/// </summary>
public enum UiStateCondition
{
    /// <summary>
    /// Members get implicit values 0 to 6 in declaration order, so inserting one mid-list renumbers
    /// every member after it.
    /// </summary>
    ElementExists,
    /// <summary>
    /// ElementGone is the inverse of ElementExists, for waiting until the element disappears.
    /// </summary>
    ElementGone,
    WindowOpened,
    /// <summary>
    /// ToggleOn and ToggleOff are a pair, so the same wait can confirm a switch was flipped either
    /// way.
    /// </summary>
    ToggleOn,
    ToggleOff,
    ValueNotEmpty,
    /// <summary>
    /// ValueContains is the only member that names something to compare against, which is what
    /// expectedValue supplies.
    /// </summary>
    ValueContains,
}
