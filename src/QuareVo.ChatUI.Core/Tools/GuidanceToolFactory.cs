/*
 * Builds the guidance tool set that the model calls by name. Each tool is a lambda over one
 * IGuidanceSurface method, and AIFunctionFactory turns the lambda's parameters and their
 * Description attributes into the tool's argument schema. The surface does all the drawing,
 * waiting and prompting. This factory only maps model-supplied strings and numbers onto the
 * surface's types and defaults.
 */
using System.ComponentModel;
using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Tools;

/// <summary>Exposes guidance overlay + step-confirmation + reliable UI-event hooks as MCP tools.</summary>
public static class GuidanceToolFactory
{
    /// <summary>
    /// Returns eight tools wrapping one surface instance, so highlights drawn by one tool are the
    /// ones clear_highlights removes. The CancellationToken parameters are filled from the
    /// invocation's token rather than appearing as model arguments.
    /// </summary>
    public static IReadOnlyList<AITool> Create(IGuidanceSurface surface)
    {
        // Every parameter is optional. The description tells the model both elementName and
        // automationId may be given, and the surface receives whatever subset arrives, including
        // all nulls.
        var highlightElement = AIFunctionFactory.Create(
            async (
                [Description("Visible name/label/text of the target UI element (e.g. a button caption).")]
                string? elementName = null,
                [Description("UI Automation id of the element, if known. Optional.")]
                string? automationId = null,
                [Description("Short instruction to show next to the highlight, e.g. 'Click here to open Settings'.")]
                string? caption = null,
                CancellationToken cancellationToken = default) =>
                await surface.HighlightElementAsync(elementName, automationId, caption, cancellationToken),
            "highlight_element",
            "Visually highlight an on-screen UI element (draw a box + caption over it) so the user can see exactly what to interact with next. PREFER this over highlight_region — it finds the control by name wherever it is, so you never need coordinates (e.g. elementName 'Start' for the Start button). Provide elementName and/or automationId. IMPORTANT: it returns a description of what it ACTUALLY boxed, including the owning app — e.g. \"Highlighted 'Settings' (a MenuItem) in notepad++\". ALWAYS read that result: if it boxed the wrong control or wrong app, do NOT proceed — re-target with a more specific name/automation id, or guide a prior step so the right control is on screen. If it returns 'not found', take a screenshot to locate the target rather than guessing.");

        // Unlike highlight_element, all four geometry values are required, so the model cannot
        // call this tool without supplying a rectangle.
        var highlightRegion = AIFunctionFactory.Create(
            async (
                [Description("Left position in screen pixels.")] double x,
                [Description("Top position in screen pixels.")] double y,
                [Description("Width in screen pixels.")] double width,
                [Description("Height in screen pixels.")] double height,
                [Description("Optional caption to show by the highlighted region.")] string? caption = null,
                CancellationToken cancellationToken = default) =>
                await surface.HighlightRegionAsync(x, y, width, height, caption, cancellationToken),
            "highlight_region",
            "Highlight an arbitrary rectangular screen region (screen pixels) with an optional caption. Use ONLY with coordinates you have actually read from a screenshot/snapshot this session, and only when highlight_element can't target the control by name. Never pass guessed or remembered coordinates.");

        // Takes no model arguments. It clears everything the surface currently shows rather than a
        // single highlight.
        var clear = AIFunctionFactory.Create(
            async (CancellationToken cancellationToken = default) => await surface.ClearAsync(cancellationToken),
            "clear_highlights",
            "Remove all guidance highlights currently shown on screen.");

        // Its output is meant to feed back into highlight_element (by text) or highlight_region
        // (by box), which is why the description asks for coordinates with each text item.
        var readScreen = AIFunctionFactory.Create(
            async (CancellationToken cancellationToken = default) =>
                await surface.ReadScreenTextAsync(cancellationToken),
            "read_screen_ocr",
            "Read the text actually shown on screen using OCR (pixels), returning each visible text item WITH its x/y/width/height in screen pixels. Use this when highlight_element returns 'not found' or ui_find can't see something — e.g. search results, custom-drawn lists, or web page content that UI Automation doesn't expose. Then point at an item by passing its exact text to highlight_element, or its x/y/width/height to highlight_region. Coordinates are for the PRIMARY monitor only.");

        // The condition arrives as free text and goes through ParseCondition before reaching the
        // surface. A null, zero or negative timeoutSeconds becomes 4: for example, timeoutSeconds
        // 0 gives 4, and timeoutSeconds 10 gives 10. The timeout only delays the Done button, so
        // the call does not return merely because it elapsed.
        var waitForState = AIFunctionFactory.Create(
            async (
                [Description("Name of the element/window to check (e.g. the title of a window you expect to open).")]
                string? elementName = null,
                [Description("UI Automation id of the element to check, if known. Optional.")]
                string? automationId = null,
                [Description("What to wait for: element_exists, element_gone, window_opened, toggle_on, toggle_off, value_not_empty, or value_contains.")]
                string condition = "element_exists",
                [Description("Expected text — required for value_contains (the field must contain this), e.g. the word the user should type. Optional otherwise.")]
                string? expectedValue = null,
                [Description("Seconds to auto-detect silently before also showing a Done button (default 4).")]
                int? timeoutSeconds = null,
                CancellationToken cancellationToken = default) =>
                await surface.WaitForUiStateAsync(
                    elementName, automationId, ParseCondition(condition), expectedValue,
                    timeoutSeconds is > 0 ? timeoutSeconds.Value : 4, cancellationToken),
            "wait_for_ui_state",
            "After guiding the user to do a step, call this to confirm it happened before moving on. It auto-detects the change AND always shows the user a Done/Skip button, so they're never left stuck waiting (even for things you can't observe, like the Start menu opening). Returns 'completed' (auto-detected or the user clicked Done), 'skipped' (user couldn't/skipped — offer help or an alternative), or 'cancelled'. It does not time out or hang. Conditions: element_exists, element_gone, window_opened, toggle_on, toggle_off, value_not_empty, value_contains. Use it for an OBSERVABLE result — a window opening, a toggle flipping. Do NOT use it to detect TYPING: Windows inline autocomplete makes value_contains/value_not_empty advance before the user has finished. For a typing step, highlight the input box with a 'Type: …' caption instead and let its Done prompt wait.");

        // The model only supplies the question text. The second argument to ConfirmStepAsync is
        // fixed at false for every call.
        var confirmStep = AIFunctionFactory.Create(
            async (
                [Description("A short question confirming the step, e.g. 'Have you finished reading the summary?'")]
                string instruction = "Have you finished this step?",
                CancellationToken cancellationToken = default) =>
                await surface.ConfirmStepAsync(instruction, false, cancellationToken),
            "confirm_step",
            "For a step with NO machine-observable effect (e.g. 'read this', 'decide which option you prefer'), show the user a Done/Skip prompt and wait for their answer. Returns 'done', 'skipped', or 'cancelled'.");

        // Uses the same positive-or-default rule as wait_for_ui_state but defaults to 8 seconds.
        // For example, -3 becomes 8.
        var waitForStartMenu = AIFunctionFactory.Create(
            async (
                [Description("Seconds to auto-detect silently before also showing a Done button (default 8).")]
                int? timeoutSeconds = null,
                CancellationToken cancellationToken = default) =>
                await surface.WaitForStartMenuAsync(timeoutSeconds is > 0 ? timeoutSeconds.Value : 8, cancellationToken),
            "wait_for_start_menu",
            "RELIABLE HOOK — use this after guiding the user to click the Start button, INSTEAD of wait_for_ui_state. The app watches Windows itself and returns the instant the Start menu actually opens (it also shows a Done button as a fallback). Do NOT craft your own window/element condition for the Start menu — they don't match and the step stalls. Returns 'completed', 'skipped', or 'cancelled'.");

        // Uses the same default of 8 seconds as wait_for_start_menu. It targets a dedicated
        // surface method instead of a general UI condition.
        var waitForSearch = AIFunctionFactory.Create(
            async (
                [Description("Seconds to auto-detect silently before also showing a Done button (default 8).")]
                int? timeoutSeconds = null,
                CancellationToken cancellationToken = default) =>
                await surface.WaitForSearchAsync(timeoutSeconds is > 0 ? timeoutSeconds.Value : 8, cancellationToken),
            "wait_for_search",
            "RELIABLE HOOK — use this after guiding the user to open Windows Search, INSTEAD of wait_for_ui_state. The app detects Search opening from Windows itself and returns the moment it's open (with a Done fallback). Returns 'completed', 'skipped', or 'cancelled'.");

        // The array order has no effect on dispatch, since the model calls tools by name.
        return new AITool[] { highlightElement, highlightRegion, clear, readScreen, waitForState, confirmStep, waitForStartMenu, waitForSearch };
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive, so " Toggle_On " maps to ToggleOn. A null
    /// condition falls through to the discard arm because of the null-conditional call. Any
    /// unrecognised word also falls back to ElementExists rather than failing, so a misspelt
    /// condition silently waits for the element to exist.
    /// </summary>
    private static UiStateCondition ParseCondition(string condition) => condition?.Trim().ToLowerInvariant() switch
    {
        "element_exists" => UiStateCondition.ElementExists,
        "element_gone" => UiStateCondition.ElementGone,
        "window_opened" => UiStateCondition.WindowOpened,
        "toggle_on" => UiStateCondition.ToggleOn,
        "toggle_off" => UiStateCondition.ToggleOff,
        "value_not_empty" => UiStateCondition.ValueNotEmpty,
        "value_contains" => UiStateCondition.ValueContains,
        _ => UiStateCondition.ElementExists
    };
}
