namespace QuareVo.ChatUI.Core.Tools;

/// <summary>
/// Moves image data between the system clipboard and disk.
/// </summary>
public interface IClipboardImageService
{
    /// <summary>
    /// Saves the image currently on the clipboard to <paramref name="savePath"/>
    /// and returns a short human-readable status.
    /// </summary>
    Task<string> GetImageAsync(string savePath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Loads the image at <paramref name="path"/> and places it on the system clipboard,
    /// returning a short human-readable status.
    /// </summary>
    Task<string> SetImageAsync(string path, CancellationToken cancellationToken = default);
}
