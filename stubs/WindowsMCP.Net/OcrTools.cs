// REPLACEMENT (working): WindowsMCP.Net's OCR tool classes. Each calls IOcrService (in QuareVo, the
// Windows OCR engine behind WindowsOcrService) and turns its (value, ErrorCode) answer into one line.
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using WindowsMCP.Net.Interface;

namespace WindowsMCP.Net.Tools.OCR;

public sealed class ExtractTextFromFileTool(IOcrService ocr, ILogger<ExtractTextFromFileTool> logger)
{
    public Task<string> ExtractTextFromFileAsync(
        [Description("Full path of the image file (PNG, JPG, BMP, …).")] string filePath,
        CancellationToken cancellationToken = default)
        => ToolCall.RunAsync(logger, "read text from the image", async () =>
        {
            await using var stream = File.OpenRead(filePath);
            var (text, error) = await ocr.ExtractTextFromImageAsync(stream, cancellationToken);
            return OcrAnswer.Text(text, error, $"'{filePath}'");
        });
}

public sealed class ExtractTextFromRegionTool(IOcrService ocr, ILogger<ExtractTextFromRegionTool> logger)
{
    public Task<string> ExtractTextFromRegionAsync(
        [Description("Left edge of the region in screen pixels.")] int x,
        [Description("Top edge of the region in screen pixels.")] int y,
        [Description("Width of the region in pixels.")] int width,
        [Description("Height of the region in pixels.")] int height,
        CancellationToken cancellationToken = default)
        => ToolCall.RunAsync(logger, "read text from the region", async () =>
        {
            var (text, error) = await ocr.ExtractTextFromRegionAsync(x, y, width, height, cancellationToken);
            return OcrAnswer.Text(text, error, $"the region ({x}, {y}, {width}x{height})");
        });
}

public sealed class ExtractTextFromScreenTool(IOcrService ocr, ILogger<ExtractTextFromScreenTool> logger)
{
    public Task<string> ExtractTextFromScreenAsync(CancellationToken cancellationToken = default)
        => ToolCall.RunAsync(logger, "read text from the screen", async () =>
        {
            var (text, error) = await ocr.ExtractTextFromScreenAsync(cancellationToken);
            return OcrAnswer.Text(text, error, "the screen");
        });
}

public sealed class FindTextOnScreenTool(IOcrService ocr, ILogger<FindTextOnScreenTool> logger)
{
    public Task<string> FindTextOnScreenAsync(
        [Description("The text to look for (case-insensitive).")] string text,
        CancellationToken cancellationToken = default)
        => ToolCall.RunAsync(logger, "search the screen", async () =>
        {
            var (found, error) = await ocr.FindTextOnScreenAsync(text, cancellationToken);
            return error != 0 ? OcrAnswer.Failed(error, "the screen")
                : found ? $"'{text}' is on the screen." : $"'{text}' was not found on the screen.";
        });
}

public sealed class GetTextCoordinatesTool(IOcrService ocr, ILogger<GetTextCoordinatesTool> logger)
{
    public Task<string> GetTextCoordinatesAsync(
        [Description("The text to locate (case-insensitive).")] string text,
        CancellationToken cancellationToken = default)
        => ToolCall.RunAsync(logger, "locate the text", async () =>
        {
            var (point, error) = await ocr.GetTextCoordinatesAsync(text, cancellationToken);
            return error != 0 ? OcrAnswer.Failed(error, "the screen")
                : point is { } p ? $"'{text}' is at ({p.X}, {p.Y})." : $"'{text}' was not found on the screen.";
        });
}

internal static class OcrAnswer
{
    public static string Text(string text, int error, string source) =>
        error != 0 ? Failed(error, source)
        : string.IsNullOrWhiteSpace(text) ? $"No text found in {source}." : text;

    public static string Failed(int error, string source) =>
        $"Couldn't read text from {source} (OCR error {error}); Windows OCR may have no recognizer language installed.";
}
