namespace QuareVo.ChatUI.Core.Tools;

/// <summary>
/// Seam over the image-downscaling step used when capturing screenshots.
/// </summary>
public interface IImageDownscaler
{
    /// <summary>
    /// Downscales the image so neither edge exceeds <paramref name="maxEdge"/>.
    /// </summary>
    byte[] Downscale(ReadOnlyMemory<byte> imageData, string mediaType, int maxEdge);
}
