/*
 * Exposes Windows actions as described methods: a toast notification, saving or loading a
 * clipboard image, and reading or controlling the system's current media session. Clipboard calls
 * go straight to the injected service. The two media methods each fetch the current session
 * through one helper. The toast and media methods catch exceptions, log them and return a sentence
 * describing the outcome rather than throwing.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using QuareVo.ChatUI.Core.Tools;
using Microsoft.Extensions.Logging;
using Windows.Media.Control;
using Windows.UI.Notifications;

namespace QuareVo.ChatUI.WindowsTools.Tools;

/// <summary>Windows toast notifications, the clipboard, and media controls - three small, visible Windows niceties. Clipboard image reuses Core's <see cref="IClipboardImageService"/> so it's shared with chat's attachments.</summary>
public sealed class NotificationMediaTools
{
    /// <summary>The AppUserModelID toasts group under; registering a Start-menu shortcut for this app is what makes the shell recognize it.</summary>
    public const string Aumid = "QuareVo.ChatUI";

    private readonly ILogger<NotificationMediaTools> _logger;
    /// <summary>
    /// Injected clipboard service that both clipboard methods delegate to without further handling.
    /// </summary>
    private readonly IClipboardImageService _clipboard;

    public NotificationMediaTools(ILogger<NotificationMediaTools> logger, IClipboardImageService clipboard)
        => (_logger, _clipboard) = (logger, clipboard);

    [Description("Show a Windows toast notification with a title and message.")]
    public Task<string> ShowNotificationAsync(
        [Description("The notification's bold title line.")] string title,
        [Description("The notification's body text.")] string message)
    {
        try
        {
            // The ToastText02 template holds two text elements: a bold first line and a body line,
            // filled in that order below.
            var doc = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);
            var texts = doc.GetElementsByTagName("text");
            texts[0].AppendChild(doc.CreateTextNode(title));
            texts[1].AppendChild(doc.CreateTextNode(message));
            // The notifier is created for the Aumid constant, so the shell groups this toast under
            // that ID.
            ToastNotificationManager.CreateToastNotifier(Aumid).Show(new ToastNotification(doc));
            return Task.FromResult($"Showed a notification: '{title}'.");
        }
        catch (Exception ex)
        {
            // A failure here is usually "the app isn't installed" - unpackaged apps need a Start-menu shortcut (with the right AUMID) before Windows will accept toasts - so explain that in those words rather than surfacing the raw COM error.
            _logger.LogWarning(ex, "Toast notification failed");
            // Failures are logged with the exception but reported in plain words without the
            // exception message, unlike the media methods' Fail helper.
            return Task.FromResult("Couldn't show the notification. Toasts need QuareVo to be installed (with a Start-menu shortcut) so Windows recognises it; running from a raw build may block them.");
        }
    }

    [Description("Save the image currently on the clipboard to a PNG file. Returns the saved path.")]
    public Task<string> GetClipboardImageAsync(
        [Description("Where to save the PNG; empty for a temp file.")] string savePath = "")
        => _clipboard.GetImageAsync(savePath);

    [Description("Copy an image file onto the clipboard so it can be pasted into other apps.")]
    public Task<string> SetClipboardImageAsync([Description("Path to the image file (PNG/JPG/BMP).")] string path)
        => _clipboard.SetImageAsync(path);

    [Description("Report what's currently playing (title, artist, play/pause state), if anything.")]
    public async Task<string> GetNowPlayingAsync()
    {
        try
        {
            var session = await CurrentSessionAsync();
            // With no current session, this returns a friendly sentence instead of touching a null
            // session.
            if (session is null) return "Nothing is playing right now.";
            var props = await session.TryGetMediaPropertiesAsync();
            var status = session.GetPlaybackInfo().PlaybackStatus;
            // The separator is added only when an artist exists, so the result reads "Playing:
            // Song — Band" or just "Playing: Song".
            var artist = string.IsNullOrWhiteSpace(props.Artist) ? string.Empty : $" — {props.Artist}";
            return $"{status}: {props.Title}{artist}";
        }
        catch (Exception ex) { return Fail("read what's playing", ex); }
    }

    [Description("Control the current media session. Action: play_pause, play, pause, next, previous, or stop.")]
    public async Task<string> MediaTransportAsync(
        [Description("One of: play_pause, play, pause, next, previous, stop.")] string action)
    {
        try
        {
            var session = await CurrentSessionAsync();
            if (session is null) return "There's no active media session to control.";
            // Input is trimmed and lower-cased before matching, so " Next " matches "next" and
            // several aliases map to one call. An unknown action falls to false and gets the
            // "didn't accept" reply instead of an error.
            var done = action.Trim().ToLowerInvariant() switch
            {
                "play_pause" or "playpause" or "toggle" => await session.TryTogglePlayPauseAsync(),
                "play" => await session.TryPlayAsync(),
                "pause" => await session.TryPauseAsync(),
                "next" or "skip" => await session.TrySkipNextAsync(),
                "prev" or "back" or "previous" => await session.TrySkipPreviousAsync(),
                "stop" => await session.TryStopAsync(),
                _ => false,
            };
            // The reply echoes the caller's original action text, not the normalized form.
            return done ? $"Sent '{action}' to the current media session." : $"The media app didn't accept '{action}'.";
        }
        catch (Exception ex) { return Fail("control media", ex); }
    }

    private static async Task<GlobalSystemMediaTransportControlsSession?> CurrentSessionAsync()
    {
        // Every call requests the session manager anew instead of caching it.
        var manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
        // A null result means no current session, and both callers check for it.
        return manager.GetCurrentSession();
    }

    private string Fail(string what, Exception ex)
    {
        _logger.LogWarning(ex, "NotificationMedia tool failed to {What}", what);
        // The returned text includes the exception message, so the caller sees the underlying
        // reason.
        return $"Couldn't {what}: {ex.Message}";
    }
}
