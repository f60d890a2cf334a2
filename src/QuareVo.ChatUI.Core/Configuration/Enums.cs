namespace QuareVo.ChatUI.Core.Configuration;

/// <summary>UI text-size tiers; each maps to a font scale factor via <see cref="UiTextSizeExtensions.Scale"/>.</summary>
public enum UiTextSize
{
    Normal,
    Large,
    Larger,
    Largest
}

/// <summary>
/// Primary follows the foreground window, so it need not be Windows' primary display.
/// </summary>
public enum ScreenshotScreen
{
    /// <summary>The monitor that holds the foreground window.</summary>
    Primary,

    /// <summary>A different monitor than the foreground window's.</summary>
    Secondary,

    /// <summary>The full virtual screen spanning every monitor.</summary>
    AllMonitors
}
