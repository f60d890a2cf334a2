using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Agent;

/// <summary>
/// Turns a raw tool call (a name like <c>send_outlook_email</c> plus its JSON-ish arguments) into a short,
/// readable sentence for the confirmation prompt — e.g. “Type “hello””, “Open Notepad”, “Click Save”,
/// “Run a command”, rather than a method signature with an opaque argument dict. Used by <see cref="ConfirmingFunction"/>
/// for both the Approve dialog and the persistent action-log entry.
///
/// <para>The returned text is <b>display only</b>: the caller still gets the exact tool name and arguments (shown on
/// demand, and in the log), so nothing here can change what a tool does.</para>
/// </summary>
internal static class ToolActionDescriber
{
    /// <summary>A readable sentence for <paramref name="toolName"/>(<paramref name="arguments"/>).</summary>
    public static string Describe(string toolName, AIFunctionArguments arguments)
    {
        // Arguments are flattened once into a case-insensitive string map, so "Text" and "text"
        // both match the same key below.
        var args = Flatten(arguments);
        // Returns the first key with a non-blank value, trimmed; null when every key is missing or
        // blank.
        string? Arg(params string[] keys)
        {
            foreach (var key in keys)
                if (args.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)) return value.Trim();
            return null;
        }

        // Tool names are lowered once so every Has check can use ordinal substring matching.
        var name = toolName.ToLowerInvariant();

        // Keep these ordered by how distinctive the verb is; fall through to a generic "argument + name" description.
        if (Has(name, "type", "input") || (Has(name, "write") && !Has(name, "file")))
        {
            var text = Arg("text", "value", "content", "keys");
            return text is null ? "Type text" : $"Type “{Trunc(text)}”";
        }
        // A name containing "run" only counts as a command when a command/script/code argument
        // exists; otherwise it falls through, for example to the app-launch branch when it also
        // contains "app".
        if (Has(name, "powershell", "shell", "cmd", "exec", "script") || (Has(name, "run") && Arg("command", "script", "code") is not null))
        {
            var command = Arg("command", "script", "code");
            return command is null ? "Run a command" : $"Run a command: {Trunc(command)}";
        }
        if (Has(name, "delete", "remove", "uninstall", "erase"))
        {
            var target = Arg("path", "name", "target", "file");
            return target is null ? "Delete something" : $"Delete {Trunc(target)}";
        }
        // "start" excludes click names, so "click_start" reaches the click branch and not "Open".
        if (Has(name, "launch") || (Has(name, "app", "start") && !Has(name, "click")))
        {
            var target = Arg("name", "app", "appname", "application", "path", "query");
            return target is null ? "Open an app" : $"Open {Trunc(target)}";
        }
        // Coordinates are shown only when both x and y are present; with just one of them the text
        // is plain "Click".
        if (Has(name, "click", "select", "invoke", "toggle", "press") || Has(name, "tap"))
        {
            var target = Arg("name", "elementname", "label", "text", "control");
            if (target is not null) return $"Click {Trunc(target)}";
            var x = Arg("x");
            var y = Arg("y");
            return x is not null && y is not null ? $"Click at ({x}, {y})" : "Click";
        }
        if (Has(name, "key", "shortcut", "hotkey"))
        {
            var keys = Arg("keys", "key", "shortcut");
            return keys is null ? "Press a key" : $"Press {Trunc(keys)}";
        }
        if (Has(name, "close"))
        {
            var target = Arg("name", "window", "app", "title");
            return target is null ? "Close a window" : $"Close {Trunc(target)}";
        }
        if (Has(name, "scroll")) return "Scroll the screen";
        if (Has(name, "move", "resize", "drag")) return "Move or resize a window";
        // A bare "open" name needs a url/path/target argument to match here; without one it drops
        // to the generic fallback.
        if (Has(name, "navigate", "url") || (Has(name, "open") && Arg("url", "path", "target") is not null))
        {
            var target = Arg("url", "path", "target");
            return target is null ? "Open" : $"Open {Trunc(target)}";
        }

        // Generic fallback: humanize the tool name and add the first string argument for context.
        var readable = Humanize(toolName);
        // Uses the map's enumeration order, which follows insertion for a Dictionary with no
        // removals; a key repeated in another case overwrites the earlier value in place.
        var first = FirstMeaningful(args);
        return first is null ? readable : $"{readable}: {Trunc(first)}";
    }

    /// <summary>
    /// A plain-English version of what to do to UNDO this action, shown to the user right after it completes
    /// (so they can reverse it themselves) — e.g. “Close the “Notepad” window you just opened — and nothing else.”
    /// Returns <c>null</c> when the tool has no meaningful, inverse action (e.g. a shell command, which may have
    /// changed anything).
    ///
    /// <para>This just tells the user; it does not perform the reversal, and it composes with <see cref="Describe"/>
    /// for the short summary shown in the chat and the action log.</para>
    /// </summary>
    public static string? UndoInstructionFor(string toolName, AIFunctionArguments arguments)
    {
        var name = toolName.ToLowerInvariant();
        // Uses the same launch test as Describe, and Describe's own label where an earlier verb
        // wins, so only calls that Describe labels "Open …" get an undo hint; every other tool
        // returns null.
        if ((Has(name, "launch") || (Has(name, "app", "start") && !Has(name, "click")))
            && Describe(toolName, arguments).StartsWith("Open", StringComparison.Ordinal))
        {
            // Key order differs from Describe: "query" is tried before "path" here.
            var app = Lookup(Flatten(arguments), "name", "app", "appname", "application", "query", "path");
            return app is null
                ? "Close the app you just opened — and nothing else."
                : $"Close the “{Trunc(app)}” window you just opened — and nothing else.";
        }
        return null;
    }

    /// <summary>The first non-blank string value among <paramref name="keys"/>, or <c>null</c>.</summary>
    private static string? Lookup(Dictionary<string, string> args, params string[] keys)
    {
        foreach (var key in keys)
            if (args.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)) return value.Trim();
        return null;
    }

    // --- helpers ---------------------------------------------------------------------------------------------------

    private static Dictionary<string, string> Flatten(AIFunctionArguments arguments)
    {
        // Argument names are matched case-insensitively (ordinal).
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kvp in arguments)
        {
            // Empty strings and null values are dropped, so a present-but-empty argument counts as
            // missing.
            var value = Stringify(kvp.Value);
            if (value is { Length: > 0 }) map[kvp.Key] = value;
        }
        return map;
    }

    /// <summary>
    /// A JSON string element is unwrapped without quotes; other JSON kinds use the element's raw
    /// text, for example 42 or an object literal.
    /// </summary>
    private static string? Stringify(object? value) => value switch
    {
        null => null,
        string s => s,
        JsonElement { ValueKind: JsonValueKind.String } el => el.GetString(),
        JsonElement el => el.ToString(),
        _ => value.ToString(),
    };

    private static string? FirstMeaningful(Dictionary<string, string> args)
    {
        foreach (var value in args.Values)
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return null;
    }

    /// <summary>
    /// Case-sensitive ordinal substring test; callers pass names already lowered to match the
    /// lowercase needles.
    /// </summary>
    private static bool Has(string name, params string[] needles)
    {
        foreach (var needle in needles)
            if (name.Contains(needle, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>Tidies a tool name into readable words: <c>SendOutlookEmail</c> / <c>send-outlook-email</c> → “Send outlook email”.</summary>
    private static string Humanize(string toolName)
    {
        // The +8 leaves room for the spaces inserted between words.
        var sb = new StringBuilder(toolName.Length + 8);
        for (var i = 0; i < toolName.Length; i++)
        {
            var ch = toolName[i];
            if (ch is '-' or '_') { sb.Append(' '); continue; }
            // A space goes only before an uppercase letter that follows a non-uppercase one, so
            // "ReadOCRText" becomes "read ocrtext".
            if (char.IsUpper(ch) && i > 0 && !char.IsUpper(toolName[i - 1])) sb.Append(' ').Append(char.ToLowerInvariant(ch));
            else sb.Append(char.ToLowerInvariant(ch));
        }
        var text = sb.ToString().Trim();
        // Drop a trailing " tool", which adds nothing.
        if (text.EndsWith(" tool", StringComparison.Ordinal)) text = text[..^5];
        // If humanizing leaves nothing, for example a name made only of separators, the raw tool
        // name is returned.
        return text.Length == 0 ? toolName : char.ToUpperInvariant(text[0]) + text[1..];
    }

    /// <summary>Turns line breaks into spaces and truncates to a reasonable display length.</summary>
    private static string Trunc(string value)
    {
        value = value.Replace('\n', ' ').Replace('\r', ' ').Trim();
        // Caps display at 80 characters: a 100-character value becomes its first 77 characters
        // plus an ellipsis, 78 in all.
        return value.Length > 80 ? value[..77] + "…" : value;
    }
}
