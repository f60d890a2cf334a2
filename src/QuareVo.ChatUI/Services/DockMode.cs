namespace QuareVo.ChatUI.Services;

/// <summary>Where <see cref="AppBarManager"/> docks the panel.</summary>
public enum DockMode
{
    Off,
    Left,
    Right,
}
