using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using QuareVo.ChatUI.Core.Tools;

namespace QuareVo.ChatUI.Services;

/// <summary>
/// IClipboardImageService that drives the real WPF clipboard. WPF clipboard calls must
/// happen on the UI (STA) thread, so the work is marshalled through the application dispatcher.
/// </summary>
public sealed class WpfClipboardImageService : IClipboardImageService
{
    /// <summary>
    /// Returns a message instead of throwing on a missing image. The cancellation token is never
    /// observed.
    /// </summary>
    public Task<string> GetImageAsync(string savePath, CancellationToken cancellationToken = default)
    {
        return OnUiThread(() =>
        {
            if (!Clipboard.ContainsImage())
                return "There's no image on the clipboard.";

            var image = Clipboard.GetImage();
            if (image is null)
                return "There's no image on the clipboard.";

            // A blank savePath gets a unique temp file so repeated grabs never overwrite each
            // other.
            var path = string.IsNullOrWhiteSpace(savePath)
                ? Path.Combine(Path.GetTempPath(), $"clipboard_{Guid.NewGuid():N}.png")
                : Path.GetFullPath(savePath);

            // A bare root path yields a null directory, so creation is skipped.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            using var stream = File.Create(path);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));
            encoder.Save(stream);

            return $"Saved the clipboard image to {path} ({image.PixelWidth}x{image.PixelHeight}).";
        });
    }

    public Task<string> SetImageAsync(string path, CancellationToken cancellationToken = default)
    {
        return OnUiThread(() =>
        {
            if (!File.Exists(path))
                return $"File not found: {path}";

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open after the
            // clipboard takes the image.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(Path.GetFullPath(path));
            bitmap.EndInit();

            Clipboard.SetImage(bitmap);
            return $"Copied {Path.GetFileName(path)} to the clipboard ({bitmap.PixelWidth}x{bitmap.PixelHeight}).";
        });
    }

    /// <summary>
    /// Runs the clipboard work on the UI thread, where WPF clipboard access is legal.
    /// </summary>
    private static Task<string> OnUiThread(Func<string> work)
    {
        // Application.Current is null outside a running WPF app, for example in tests.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null)
            return dispatcher.InvokeAsync(work).Task;

        // No UI thread available - report it instead of touching the clipboard.
        return Task.FromResult("The app UI isn't available for clipboard access.");
    }
}
