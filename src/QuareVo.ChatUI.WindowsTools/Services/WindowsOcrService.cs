/*
 * Runs Windows OCR on a capture of the screen or on an image stream, and returns recognized text,
 * a match flag or line boxes, each paired with an error code (0 success, 1 failure). The screen
 * methods all go through RecognizeRegionAsync. It captures pixels with GDI+, shrinks them if they
 * exceed the engine's size limit, then encodes to PNG and decodes to a Bgra8 SoftwareBitmap. It
 * returns the OCR result with a scale factor that LineBox uses to map word rectangles back to
 * captured pixels. Exceptions from capture and recognition are logged and turned into code 1
 * rather than thrown.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.Extensions.Logging;
using WindowsMCP.Net.Interface;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace WindowsMCP.Net.Services;

public sealed class WindowsOcrService : IOcrService
{
    /// <summary>
    /// Optional; every log call is null-conditional, so the service works without a logger.
    /// </summary>
    private readonly ILogger<WindowsOcrService>? _logger;

    public WindowsOcrService(ILogger<WindowsOcrService>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// With SM_CXSCREEN and SM_CYSCREEN this returns the primary screen's width and height in
    /// pixels, used as the capture size from origin (0,0).
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);
    private const int SM_CXSCREEN = 0;
    private const int SM_CYSCREEN = 1;

    /// <summary>
    /// Tries the user profile languages first, then the first installed recognizer language. It
    /// returns null when neither yields an engine, and a new engine is built on each call.
    /// </summary>
    private OcrEngine? CreateEngine()
    {
        OcrEngine? engine = OcrEngine.TryCreateFromUserProfileLanguages();
        if (engine is not null)
        {
            return engine;
        }

        var language = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault();
        if (language is null)
        {
            _logger?.LogWarning("No Windows OCR recognizer language is installed.");
            return null;
        }

        return OcrEngine.TryCreateFromLanguage(language);
    }

    /// <summary>
    /// Code 1 covers a zero-sized screen, no OCR engine and any capture or recognition exception;
    /// the scale factor is discarded because only the text is needed.
    /// </summary>
    public async Task<(string Text, int ErrorCode)> ExtractTextFromScreenAsync(CancellationToken cancellationToken = default)
    {
        var (result, _) = await RecognizeRegionAsync(0, 0, GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
        return result is null ? (string.Empty, 1) : (result.Text, 0);
    }

    public async Task<(string Text, int ErrorCode)> ExtractTextFromRegionAsync(int x, int y, int width, int height, CancellationToken cancellationToken = default)
    {
        var (result, _) = await RecognizeRegionAsync(x, y, width, height);
        return result is null ? (string.Empty, 1) : (result.Text, 0);
    }

    /// <summary>
    /// Matches against the full recognized text with ordinal, case-insensitive comparison, and
    /// passes the extraction error code through on failure.
    /// </summary>
    public async Task<(bool Found, int ErrorCode)> FindTextOnScreenAsync(string text, CancellationToken cancellationToken = default)
    {
        var (screenText, errorCode) = await ExtractTextFromScreenAsync(cancellationToken);
        if (errorCode != 0)
        {
            return (false, errorCode);
        }

        return (screenText.Contains(text, StringComparison.OrdinalIgnoreCase), 0);
    }

    /// <summary>
    /// Returns the centre of the first line containing the text, in captured pixels. A miss gives
    /// null with code 0, so callers can tell not-found from failure. A line box (100,40,60,20)
    /// yields (130,50) through integer division.
    /// </summary>
    public async Task<(Point? Coordinates, int ErrorCode)> GetTextCoordinatesAsync(string text, CancellationToken cancellationToken = default)
    {
        var (result, upScale) = await RecognizeRegionAsync(0, 0, GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
        if (result is null)
        {
            return (null, 1);
        }

        foreach (var line in result.Lines)
        {
            if (line.Text.Contains(text, StringComparison.OrdinalIgnoreCase))
            {
                var (x, y, width, height) = LineBox(line, upScale);
                return (new Point(x + width / 2, y + height / 2), 0);
            }
        }

        return (null, 0);
    }

    /// <summary>
    /// Skips lines that are blank or whitespace and trims the text that is kept; boxes are scaled
    /// back to captured pixels.
    /// </summary>
    public async Task<(IReadOnlyList<OcrTextRegion> Regions, int ErrorCode)> ExtractTextRegionsAsync(CancellationToken cancellationToken = default)
    {
        var (result, upScale) = await RecognizeRegionAsync(0, 0, GetSystemMetrics(SM_CXSCREEN), GetSystemMetrics(SM_CYSCREEN));
        if (result is null)
        {
            return ([], 1);
        }

        List<OcrTextRegion> regions = [];
        foreach (var line in result.Lines)
        {
            if (string.IsNullOrWhiteSpace(line.Text))
            {
                continue;
            }

            var lineBox = LineBox(line, upScale);
            regions.Add(new OcrTextRegion(line.Text.Trim(), lineBox.X, lineBox.Y, lineBox.Width, lineBox.Height));
        }

        return (regions, 0);
    }

    /// <summary>
    /// Unlike the screen path this does no downscaling. Any decode or recognition exception is
    /// logged and reported as code 1.
    /// </summary>
    public async Task<(string Text, int ErrorCode)> ExtractTextFromImageAsync(Stream imageStream, CancellationToken cancellationToken = default)
    {
        try
        {
            var engine = CreateEngine();
            if (engine is null)
            {
                return (string.Empty, 1);
            }

            using var randomAccessStream = await ToRandomAccessStreamAsync(imageStream);
            var decoder = await BitmapDecoder.CreateAsync(randomAccessStream);
            using var softwareBitmap = await decoder.GetSoftwareBitmapAsync();
            using var normalizedBitmap = EnsureBgra8(softwareBitmap);
            var result = await engine.RecognizeAsync(normalizedBitmap);

            return (result.Text, 0);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Windows OCR failed on image stream.");
            return (string.Empty, 1);
        }
    }

    /// <summary>
    /// Requires positive width and height. On every failure path it returns a null result with
    /// scale 1.
    /// </summary>
    private async Task<(OcrResult? Result, double UpScale)> RecognizeRegionAsync(int x, int y, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            return (null, 1);
        }

        try
        {
            var engine = CreateEngine();
            if (engine is null)
            {
                return (null, 1);
            }

            // CopyFromScreen places the screen rectangle at (x,y) at the bitmap's origin, so OCR
            // coordinates are relative to the region's top-left corner, not the screen.
            using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(x, y, 0, 0, new Size(width, height), CopyPixelOperation.SourceCopy);
            }

            var maxDimension = (int)OcrEngine.MaxImageDimension;
            double downScale = 1;
            Bitmap ocrBitmap = bitmap;
            // Example: a 5120x1440 capture with a limit of 2560 gives downScale 0.5 and a 2560x720
            // copy. Math.Max(1, …) keeps a very thin side from rounding to zero pixels.
            if (Math.Max(width, height) > maxDimension && maxDimension > 0)
            {
                downScale = maxDimension / (double)Math.Max(width, height);
                ocrBitmap = new Bitmap(bitmap, Math.Max(1, (int)(width * downScale)), Math.Max(1, (int)(height * downScale)));
            }

            try
            {
                // The GDI+ bitmap reaches WinRT as PNG bytes that BitmapDecoder turns into the
                // SoftwareBitmap the engine accepts.
                using var randomAccessStream = await BitmapToRandomAccessStreamAsync(ocrBitmap);
                var decoder = await BitmapDecoder.CreateAsync(randomAccessStream);
                using var softwareBitmap = await decoder.GetSoftwareBitmapAsync();
                using var normalizedBitmap = EnsureBgra8(softwareBitmap);

                var result = await engine.RecognizeAsync(normalizedBitmap);
                // The second value is the inverse of the shrink factor, so multiplying OCR
                // coordinates by it maps them back to captured pixels. If the limit were 2000 and
                // the capture 4000 wide, downScale is 0.5 and 2 is returned.
                return (result, downScale > 0 ? 1 / downScale : 1);
            }
            finally
            {
                // Only the resized copy is disposed here; the original capture is released by its
                // own using.
                if (!ReferenceEquals(ocrBitmap, bitmap))
                {
                    ocrBitmap.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Windows OCR failed on screen capture.");
            return (null, 1);
        }
    }

    /// <summary>
    /// Builds the union of the line's word rectangles. With no words, left stays at MaxValue and
    /// exceeds right, giving an empty box. Example: words (10,5,30,12) and (45,6,20,11) with
    /// upScale 2 span left 10, top 5, right 65, bottom 17, returning (20,10,110,24).
    /// </summary>
    private static (int X, int Y, int Width, int Height) LineBox(OcrLine line, double upScale)
    {
        double left = double.MaxValue, top = double.MaxValue, right = 0, bottom = 0;
        foreach (var word in line.Words)
        {
            var rect = word.BoundingRect;
            left = Math.Min(left, rect.Left);
            top = Math.Min(top, rect.Top);
            right = Math.Max(right, rect.Right);
            bottom = Math.Max(bottom, rect.Bottom);
        }

        if (left > right)
        {
            return (0, 0, 0, 0);
        }

        return ((int)(left * upScale), (int)(top * upScale), (int)((right - left) * upScale), (int)((bottom - top) * upScale));
    }

    /// <summary>
    /// Always returns a new bitmap that the caller disposes: a copy when already Bgra8, otherwise a
    /// Bgra8 conversion with alpha ignored.
    /// </summary>
    private static SoftwareBitmap EnsureBgra8(SoftwareBitmap bitmap) =>
        bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8
            ? SoftwareBitmap.Copy(bitmap)
            : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore);

    /// <summary>
    /// Rewinds after saving so the PNG bytes are read from the start; the MemoryStream is disposed
    /// once its bytes are in the WinRT stream.
    /// </summary>
    private static async Task<IRandomAccessStream> BitmapToRandomAccessStreamAsync(Bitmap bitmap)
    {
        using var ms = new MemoryStream();
        bitmap.Save(ms, ImageFormat.Png);
        ms.Position = 0;
        return await ToRandomAccessStreamAsync(ms);
    }

    /// <summary>
    /// ToArray takes a MemoryStream's whole contents whatever its Position. Other streams are
    /// rewound only if seekable, and otherwise are read from where they stand. The result is seeked
    /// to 0 for the decoder and belongs to the caller.
    /// </summary>
    private static async Task<IRandomAccessStream> ToRandomAccessStreamAsync(Stream stream)
    {
        byte[] bytes;
        if (stream is MemoryStream memoryStream)
        {
            bytes = memoryStream.ToArray();
        }
        else
        {
            using var buffer = new MemoryStream();
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }

            await stream.CopyToAsync(buffer);
            bytes = buffer.ToArray();
        }

        var randomAccessStream = new InMemoryRandomAccessStream();
        await randomAccessStream.WriteAsync(bytes.AsBuffer());
        randomAccessStream.Seek(0);
        return randomAccessStream;
    }
}
