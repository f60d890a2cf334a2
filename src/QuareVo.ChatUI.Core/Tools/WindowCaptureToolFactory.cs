/*
 * Turns a window capture into a multi-part tool result. The model names the window by title
 * fragment, process name or both, and IWindowCapture finds and captures it. The lambda then
 * returns either the capture's message alone or a summary text followed by the PNG image.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Tools;

/// <summary>Exposes background window capture (no focus required) as an MCP tool.</summary>
public static class WindowCaptureToolFactory
{
    public static IReadOnlyList<AITool> Create(IWindowCapture capture)
    {
        // Both selectors are optional and are passed through unchanged. How they combine is left
        // to the capture implementation.
        var captureWindow = AIFunctionFactory.Create(
            async (
                [Description("Part of the target window's title bar text (case-insensitive substring), e.g. 'System Properties'.")]
                string? windowTitle = null,
                [Description("Process/app name to match, e.g. 'notepad'. Optional; combine with windowTitle to disambiguate.")]
                string? processName = null,
                CancellationToken cancellationToken = default) =>
            {
                // A single awaited call does the matching and capture. Its Success flag and
                // PngBytes decide which result shape follows.
                var result = await capture.CaptureAsync(windowTitle, processName, cancellationToken);

                // Error / not-supported: return just the actionable message.
                if (!result.Success || result.PngBytes is null)
                {
                    // A result marked successful but carrying no image bytes also takes this path,
                    // so the model only ever receives an image when bytes are present.
                    return (List<AIContent>)
                    [
                        new Microsoft.Extensions.AI.TextContent(result.Message)
                    ];
                }

                // Success: return a multi-part result — match details + the image itself.
                return (List<AIContent>)
                [
                    new Microsoft.Extensions.AI.TextContent(
                        $"Captured window '{result.MatchedTitle}' ({result.Width}x{result.Height}). " +
                        "It did not need to be focused or in front."),
                    new DataContent(result.PngBytes, "image/png")
                ];
            },
            "capture_window",
            "Capture an image of a specific window by (part of) its title or process name — even if it is NOT focused, not in the foreground, or partially covered. Use this to SEE a window's current contents; never ask the user to bring a window to the front. Returns an image of the window for you to inspect.");

        return new AITool[] { captureWindow };
    }
}
