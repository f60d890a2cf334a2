using System.Text.Json;
using QuareVo.ChatUI.Core.Speech;
using QuareVo.ChatUI.Core.Tools;
using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Agent;

/// <summary>
/// Wraps the highlight tool: after the highlight lands it pauses the tool call until the user clicks "Done."
///
/// The pause prevents the "model races ahead and clicks the highlighted thing itself" failure: without this, the
/// SDK's tool loop continued to the next round the instant the highlight call returned, the model often
/// fired <c>app_do</c> on the very spot it had just highlighted, and the user never got the chance to perform the
/// step (or skip it). Blocking the tool call here keeps the loop wedged until the user explicitly confirms.
///
/// <para>
/// Two additional wrinkles the wrapper also addresses, both observed in the wild:
/// <list type="number">
///   <item>
///     <description>
///     <b>Speech overlap.</b> The chat client emits the assistant's text block BEFORE the model's <c>highlight</c>
///     tool call, but the speech service only starts reading that text once the response stream ends — which is
///     after our wrapper returns. We therefore call <see cref="ISpeechService.WaitForIdleAsync"/> first so any
///     announcement still queued/playing has fully drained before the banner appears.
///     </description>
///   </item>
///   <item>
///     <description>
///     <b>"Do it for me" hand-off.</b> Clicking it no longer just sets a flag and lets the model decide. The
///     wrapper synchronously performs the click on the just-highlighted (x, y) via
///     <see cref="IGuidanceSurface.PerformHighlightedActionAsync"/> and merges a result string into the tool's own
///     reply, so the model sees "I clicked it" in the same round and emits no follow-up <c>app_do</c>. The
///     model's <c>postActionText</c> still streams (on a later round) so the user hears the celebratory line.
///     </description>
///   </item>
/// </list>
/// </para>
///
/// <para>
/// The wrapper detects "this was a highlight" by string-matching the inner result. The <c>highlight</c> tool
/// always returns text containing "Highlighted" on success (see
/// <see cref="IGuidanceSurface.HighlightElementAsync"/>) and that exact substring is stable; a dispatcher-side error message
/// also doesn't include "Highlighted", so failures fall through to the un-pause branch automatically and never
/// strand the banner.
///
/// The wrapper passes everything except <see cref="Name"/>, <see cref="Description"/>, <see cref="JsonSchema"/>, and
/// the inner-invoke step through itself, so call sites see a normal <see cref="AIFunction"/>.
/// </para>
/// </summary>
public sealed class PausingHighlightFunction : AIFunction
{
    private readonly AIFunction _inner;
    private readonly IGuidanceSurface _surface;
    private readonly ISpeechService? _speech;

    public PausingHighlightFunction(AIFunction inner, IGuidanceSurface surface, ISpeechService? speech = null)
    {
        _inner = inner;
        _surface = surface;
        _speech = speech;
    }

    public override string Name => _inner.Name;

    public override string Description => _inner.Description;

    public override JsonElement JsonSchema => _inner.JsonSchema;

    protected override async ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
    {
        // The inner highlight runs first, so the banner only appears once the highlight is already
        // on screen.
        var result = await _inner.InvokeAsync(arguments, cancellationToken).ConfigureAwait(false);
        string text = result?.ToString() ?? string.Empty;

        // An empty or null result also counts as a highlight, so the pause runs even when the
        // inner tool says nothing; any other text returns immediately with no banner.
        bool isHighlight = string.IsNullOrEmpty(text)
            || text.Contains("Highlighted", StringComparison.OrdinalIgnoreCase)
            || text.Contains("highlighted that spot", StringComparison.OrdinalIgnoreCase);
        if (!isHighlight)
        {
            return result;
        }

        // Don't even show the banner until any in-flight or queued speech has drained. Without this the user sees
        // the answer card up at the same time they're still hearing the previous turn's wrap-up, which the user
        // reported felt "all over the place".
        if (_speech is not null)
        {
            await _speech.WaitForIdleAsync(cancellationToken).ConfigureAwait(false);
        }

        // A missing or whitespace caption falls back to the generic instruction alone.
        string? caption = GetCaption(arguments);
        string prompt = string.IsNullOrWhiteSpace(caption)
            ? "Click Done once you've done this step, 'Do it for me' to have me do it, or Skip."
            : caption + "\n\nClick Done once you've done this, 'Do it for me' to have me do it, or Skip.";

        // Blocks until the user answers; the returned action string is placed verbatim into the
        // reply unless it is "do_it".
        string action = await _surface.ConfirmStepAsync(prompt, offerDoItForMe: true, cancellationToken).ConfigureAwait(false);

        string injected;
        if (string.Equals(action, "do_it", StringComparison.OrdinalIgnoreCase))
        {
            // The click runs here, inside the same tool call, so its outcome reaches the model in
            // this round's result.
            string actionResult = await _surface.PerformHighlightedActionAsync(cancellationToken).ConfigureAwait(false);
            injected = $"[The user asked the app to do this step. {actionResult}]";
        }
        else
        {
            // Any action other than "do_it" is echoed as given, for example "skipped" gives "[The
            // user skipped this step.]".
            injected = $"[The user {action} this step.]";
        }

        // With no inner text the reply is just the bracketed note; otherwise the note follows the
        // inner text on a new line.
        return string.IsNullOrEmpty(text) ? injected : $"{text}\n{injected}";
    }

    /// <summary>
    /// Extracts the model's <c>caption</c> argument as a string. The argument can arrive as a plain <see cref="string"/>
    /// or as a boxed <see cref="JsonElement"/> depending on the model client; handle both shapes.
    /// </summary>
    private static string? GetCaption(AIFunctionArguments arguments)
    {
        if (!arguments.TryGetValue("caption", out var value) || value is null)
        {
            return null;
        }
        // Any other shape, including a non-string JSON element, falls back to ToString, so a
        // number caption still shows as text.
        return value switch
        {
            string s => s,
            JsonElement e when e.ValueKind == JsonValueKind.String => e.GetString(),
            _ => value.ToString()
        };
    }
}
