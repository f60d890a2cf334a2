using System.Text.Json;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Tools;
using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Agent;

/// <summary>
/// Wraps the <c>screenshot</c> tool to resolve the configured capture screen at call time.
///
/// Two separate concerns meet here:
/// <list type="bullet">
///   <item><description>
///     <b>Target list.</b> Captures that aren't an XCAP <c>list_monitors</c> call get their <c>target</c> replaced with
///     the user's configured <see cref="ScreenshotScreen"/> (Primary / Secondary). <see cref="ScreenshotScreen.ActiveTarget"/>
///     is intentionally skipped — clobbering an unspecified target would let XCAP fall back to its own "active window's
///     monitor" heuristic, which is the exact behaviour that triggered this wrapper in the first place.
///   </description></item>
///   <item><description>
///     <b>Image attachment.</b> Every capture gets <c>includeImage</c> set to <see cref="AppSettings.VisionEnabled"/>,
///     so the model only receives the PNG when vision is on.
///   </description></item>
/// </list>
/// </summary>
public sealed class ScreenScopeFunction : AIFunction
{
    private readonly AIFunction _inner;
    private readonly ISettingsService _settings;
    private readonly IGuidanceSurface? _guidance;

    /// <summary>
    /// Arguments that, if present on the call, override an XCAP <c>target</c>; we strip them when auto-forcing a
    /// monitor target so XCAP doesn't see a conflicting monitor + window + region triple and refuse the call.
    /// </summary>
    private static readonly string[] ConflictingKeys =
    [
        "monitorIndex",
        "region",
        "regionX", "regionY", "regionWidth", "regionHeight",
    ];

    /// <param name="guidance">The seam that knows the user's HWND at the moment the assistant opened (captured before
    /// the panel popped over it in a side-docked layout). Optional so call sites that don't have a guidance surface
    /// (tests, future headless harnesses) don't have to plumb one through.</param>
    public ScreenScopeFunction(AIFunction inner, ISettingsService settings, IGuidanceSurface? guidance = null)
    {
        _inner = inner;
        _settings = settings;
        _guidance = guidance;
    }

    public override string Name => _inner.Name;

    public override string Description => _inner.Description;

    public override JsonElement JsonSchema => _inner.JsonSchema;

    protected override async ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
    {
        // list_monitors is a pure info call — no pixels captured, no point overriding the target or asking for an
        // image. Tools now dispatch via a `mode` discriminator, so check that field too.
        bool isCapture = !IsListMonitors(arguments);

        // Targets are only forced when the call names no app or window handle, so an explicit
        // window choice from the model always wins.
        if (isCapture && !TargetsSpecificWindow(arguments))
        {
            // Layer 1 — window-scoped capture. When vision is off, capture only the app window the user was working
            // in (identified by the HWND the seam snapshotted at panel-open time).
            string? windowHandle = _settings.Current.VisionEnabled ? null : _guidance?.GetActiveWindowHandle();
            if (!string.IsNullOrEmpty(windowHandle))
            {
                arguments["target"] = "window";
                arguments["windowHandle"] = windowHandle;
                // Leftover monitor or region keys are removed so the call names only the window,
                // not a window and a region at once.
                foreach (string key in ConflictingKeys)
                {
                    arguments.Remove(key);
                }
            }
            else
            {
                // Layer 2 — monitor-scoped fallback. Used when vision is on or when the seam has no HWND to anchor a
                // window capture to.
                //
                // ActiveTarget is intentionally skipped: clobbering an unspecified target would let XCAP fall back to
                // its own "active window's monitor" heuristic — the exact behaviour that triggered this wrapper.
                string? target = TargetFor(_settings.Current.ScreenshotScreen);
                // A setting outside Primary and Secondary maps to null and leaves the model's
                // target untouched.
                if (target is not null)
                {
                    arguments["target"] = target;
                    foreach (string key in ConflictingKeys)
                    {
                        arguments.Remove(key);
                    }
                }
            }
        }

        if (isCapture)
        {
            // Use the vision toggle as the single source of truth: always writing the flag overrides whatever the
            // model asked for.
            arguments["includeImage"] = _settings.Current.VisionEnabled;
        }

        var result = await _inner.InvokeAsync(arguments, cancellationToken).ConfigureAwait(false);

        // Flash the captured screen so the user has a visible cue that a screenshot was taken. Fire-and-forget: the
        // flash is a visual affordance, not a correctness requirement.
        if (isCapture)
        {
            // The task is discarded, so a failed or cancelled flash never affects the returned
            // result.
            _ = _guidance?.FlashActiveScreenAsync(_settings.Current.ScreenshotScreen, cancellationToken);
        }

        return result;
    }

    private static string? TargetFor(ScreenshotScreen screen) => screen switch
    {
        ScreenshotScreen.Primary => "primary_screen",
        ScreenshotScreen.Secondary => "secondary_screen",
        _ => null,
    };

    /// <summary>
    /// True if the call already names a specific window — either an <c>app</c> or a <c>windowHandle</c>. Forcing
    /// a monitor target on top of those would make XCAP see both and refuse the call.
    /// <para>Treats absent / null / empty-string values as "unset", so an empty-string slot doesn't suppress the
    /// monitor fallback.</para>
    /// </summary>
    private static bool TargetsSpecificWindow(AIFunctionArguments arguments)
        => HasMeaningfulValue(arguments, AppKey) || HasMeaningfulValue(arguments, "windowHandle");

    /// <summary>
    /// True if the call is requesting a display-layout read rather than a real screen capture. Accepts both the
    /// new dispatch field (<c>mode</c>) and the legacy <c>action</c> field for robustness against partially-updated
    /// caches; either matching is enough to take the "no overrides" path.
    /// </summary>
    private static bool IsListMonitors(AIFunctionArguments arguments)
        => StringValueEquals(arguments, "action", "list_monitors")
           || StringValueEquals(arguments, "mode", "list_monitors");

    /// <summary>
    /// Single source of truth for "did the caller actually pass something for this string-shaped argument" —
    /// absent key, null value, empty/whitespace string, or empty-string JSON element all collapse to false.
    /// </summary>
    private static bool HasMeaningfulValue(AIFunctionArguments arguments, string key)
    {
        if (!arguments.TryGetValue(key, out var value) || value is null)
        {
            return false;
        }

        // Any non-string, non-null value, such as a number, counts as meaningful.
        return value switch
        {
            JsonElement element => element.ValueKind switch
            {
                JsonValueKind.String => !string.IsNullOrWhiteSpace(element.GetString()),
                JsonValueKind.Undefined or JsonValueKind.Null => false,
                _ => true,
            },
            string s => !string.IsNullOrWhiteSpace(s),
            _ => true,
        };
    }

    /// <summary>The XCAP app-scoping argument name.</summary>
    private const string AppKey = "app";

    private static bool StringValueEquals(AIFunctionArguments arguments, string key, string expected)
    {
        if (!arguments.TryGetValue(key, out var value) || value is null)
        {
            return false;
        }

        // Non-string values are compared through ToString, so a non-string "mode" matches only if
        // its text equals the expected value.
        string? s = value switch
        {
            JsonElement element when element.ValueKind == JsonValueKind.String => element.GetString(),
            string str => str,
            _ => value.ToString(),
        };

        // Case-insensitive, so "LIST_MONITORS" also skips the overrides.
        return string.Equals(s, expected, StringComparison.OrdinalIgnoreCase);
    }
}
