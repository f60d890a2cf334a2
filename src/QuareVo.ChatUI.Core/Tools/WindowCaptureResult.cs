namespace QuareVo.ChatUI.Core.Tools;

/// <summary>The outcome of a window capture: the PNG on success, otherwise a message the model can act on.</summary>
public sealed record WindowCaptureResult(
    bool Success,
    byte[]? PngBytes,
    string Message,
    string? MatchedTitle = null,
    int Width = 0,
    int Height = 0);
