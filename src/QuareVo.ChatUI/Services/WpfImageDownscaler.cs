/*
 * Shrinks an encoded image so its longest edge equals maxEdge, keeping the aspect ratio, and
 * re-encodes it as JPEG at quality 70. It returns null when no resize is needed or the data can't
 * be decoded, so callers can fall back to the original bytes.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuareVo.ChatUI.Core.Tools;

namespace QuareVo.ChatUI.Services;

/// <summary>
/// WPF-based image downscaler that produces a smaller JPEG copy of an image.
/// </summary>
public sealed class WpfImageDownscaler : IImageDownscaler
{
    /// <summary>JPEG quality for the downscaled copy.</summary>
    private const int JpegQuality = 70;

    public byte[]? Downscale(ReadOnlyMemory<byte> imageData, string mediaType, int maxEdge)
    {
        // A non-positive maxEdge or empty input yields null before any decoding is attempted.
        if (maxEdge <= 0 || imageData.IsEmpty)
            return null;

        try
        {
            using var input = new MemoryStream(imageData.ToArray());
            var decoder = BitmapDecoder.Create(input, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
                return null;

            // Only the first frame is resized, so later frames of multi-frame images are dropped.
            var frame = decoder.Frames[0];
            var longest = Math.Max(frame.PixelWidth, frame.PixelHeight);
            if (longest <= maxEdge)
                return null; // Already small enough.

            // One scale factor is used for both axes: 4000x3000 with maxEdge 1024 gives scale
            // 0.256, producing 1024x768.
            var scale = maxEdge / (double)longest;
            var resized = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
            resized.Freeze();

            var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
            encoder.Frames.Add(BitmapFrame.Create(resized));

            using var output = new MemoryStream();
            encoder.Save(output);
            return output.ToArray();
        }
        catch
        {
            // Unsupported or corrupt source format.
            return null;
        }
    }
}
