namespace QuareVo.ChatUI.Core.Tools;

/// <summary>
/// Captures a running window's own content.
/// </summary>
public interface IWindowCapture
{
    /// <summary>
    /// Either windowTitle or processName may identify the target; both are nullable.
    /// </summary>
    Task<WindowCaptureResult> CaptureAsync(
        string? windowTitle,
        string? processName,
        CancellationToken cancellationToken = default);
}
