namespace QuareVo.ChatUI.Core.Configuration;

// FluentDark-styled, user-pickable. System = follow the Windows app theme (Light/Dark);
// Light/Dark = hard override; HighContrast = the WCAG-AAA pair regardless of the Windows setting.
public enum AppTheme
{
    /// <summary>
    /// System follows the Windows app theme; the other values override it regardless of the Windows
    /// setting.
    /// </summary>
    System,
    Light,
    Dark,
    HighContrast,
}
