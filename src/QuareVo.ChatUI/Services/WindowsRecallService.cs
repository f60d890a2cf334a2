/*
 * Reports whether Recall looks installed by checking the registry for an "ms-recall" protocol
 * handler, and opens Recall by passing its AUMID to explorer.exe as a shell:AppsFolder path. The
 * two methods are independent, so opening does not require a prior availability check. Opening
 * never throws on launch failure; it returns text for the assistant to relay to the user either
 * way.
 */
using System.Diagnostics;
using QuareVo.ChatUI.Core.Tools;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace QuareVo.ChatUI.Services;

/// <summary>
/// Opens Windows Recall for the user so they can search it themselves.
///
/// Launches Recall by AUMID rather than through the "ms-recall:" scheme.
/// </summary>
public sealed class WindowsRecallService : IRecallService
{
    // AppUserModelId of Recall. AUMID activation does not depend on the "ms-recall" protocol registration.
    const string RecallAumid = "MicrosoftWindows.Client.AIX_cw5n1h2txyewy!AIXApp";

    /// <summary>
    /// Optional; when null, launch failures go unlogged.
    /// </summary>
    readonly ILogger<WindowsRecallService>? _logger;

    public WindowsRecallService(ILogger<WindowsRecallService>? logger = null) => _logger = logger;

    public bool IsRecallAvailable()
    {
        try
        {
            using var key = Registry.ClassesRoot.OpenSubKey("ms-recall");
            // A protocol handler needs the "URL Protocol" value, so the key existing alone counts
            // as unavailable.
            return key is not null && key.GetValue("URL Protocol") is not null;
        }
        catch
        {
            // Registry access errors are treated as Recall being unavailable.
            return false;
        }
    }

    public Task<string> OpenRecallAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Success only means explorer.exe started, not that Recall appeared, hence the
            // conditional wording below.
            Process.Start(new ProcessStartInfo("explorer.exe", $@"shell:AppsFolder\{RecallAumid}") { UseShellExecute = true });

            return Task.FromResult(
                "Opened Windows Recall for the user. Tell them to search it for what they're after — you can't read Recall yourself, so they'll need to look. " +
                "If Recall didn't appear, it may not be turned on yet: ask them to enable it under Settings > Privacy & security > Recall & snapshots, then try again.");
        }
        catch (Exception ex)
        {
            // The failure is logged and turned into fallback instructions instead of being
            // rethrown.
            _logger?.LogWarning(ex, "Failed to launch Recall by AUMID.");
            return Task.FromResult(
                "I couldn't open Recall automatically. Ask the user to open it from the Start menu ('Recall (preview)') and look there — and to enable it first under Settings > Privacy & security > Recall & snapshots if it's off.");
        }
    }
}
