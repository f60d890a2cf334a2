/*
 * Assigns each tool name a risk level by name alone, so that approval can be required for anything
 * that might change state. The checks run in a fixed order: the exact-name read-only set, then
 * destructive keywords, then state-changing keywords, then read-only keywords. A name that matches
 * none of them is treated as state-changing.
 */
namespace QuareVo.ChatUI.Core.Tools;

/// <summary>
/// Classifies Windows-MCP tools by side effect so they can be mirrored into the
/// same <see cref="Agent.IActionConfirmer"/> approval workflow as shell/filesystem tools.
/// </summary>
public static class WindowsToolPolicy
{
    /// <summary>Tool names known to be read-only (mirrors Windows-MCP's READ_ONLY_TOOLS).</summary>
    private static readonly HashSet<string> KnownReadOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        "screenshot_control",
        "ui_find",
        "ui_read",
        "get_window_info",
        "list_processes",
        "list_services",
        "get_service_status",
        "read_registry_value",
        "list_registry_values",
        "get_environment_variable",
        "list_environment_variables",
        "get_clipboard_image",
        "get_now_playing",
        "read_word_document",
        "read_excel_sheet",
        "read_powerpoint_text"
    };

    /// <summary>
    /// These keywords are consulted last. A name containing both "find" and a riskier word, such as
    /// "window_find", ends up StateChanging.
    /// </summary>
    private static readonly string[] ReadOnlyKeywords =
        ["screenshot", "snapshot", "find", "read", "get", "list", "inspect", "query", "scrape", "state", "extract", "search"];

    /// <summary>
    /// All keyword checks match substrings without regard to case. Short words such as "run" or
    /// "pay" therefore also match inside longer names.
    /// </summary>
    private static readonly string[] DestructiveKeywords =
        ["delete", "remove", "uninstall", "format", "erase", "wipe", "kill", "terminate",
         "shutdown", "reboot", "restart", "registry", "regedit", "filesystem", "service",
         "shell", "powershell", "cmd", "exec", "process", "script", "run", "send", "email",
         "mail", "upload", "publish", "post", "purchase", "pay", "payment", "transfer",
         "order", "checkout", "wire"];

    /// <summary>
    /// Any name containing "window" or "app" lands here unless a destructive keyword matched first.
    /// </summary>
    private static readonly string[] StateChangingKeywords =
        ["click", "type", "press", "key", "mouse", "scroll", "drag", "move", "resize", "launch", "open", "close", "save", "write", "set", "shortcut", "app", "window", "activate", "input"];

    /// <summary>Classifies an MCP tool name into a <see cref="ToolRisk"/>.</summary>
    public static ToolRisk Classify(string toolName)
    {
        // The exact-name check must come first. Without it, "read_registry_value" would hit
        // "registry" and "list_processes" would hit "process" and be classed as Destructive.
        if (KnownReadOnly.Contains(toolName))
        {
            return ToolRisk.ReadOnly;
        }

        // Destructive is tested before state-changing, so "kill_window" is Destructive even though
        // "window" also matches.
        if (ContainsAny(toolName, DestructiveKeywords))
        {
            return ToolRisk.Destructive;
        }

        if (ContainsAny(toolName, StateChangingKeywords))
        {
            return ToolRisk.StateChanging;
        }

        // A name reaches this check only if it is free of every destructive and state-changing
        // keyword. For example, "query_status" returns ReadOnly here.
        if (ContainsAny(toolName, ReadOnlyKeywords))
        {
            return ToolRisk.ReadOnly;
        }

        // Unknown tool: treat as state-changing so it gets approval by default.
        return ToolRisk.StateChanging;
    }

    /// <summary>
    /// True only for ReadOnly. Unknown and empty names both classify as StateChanging, so they
    /// return false.
    /// </summary>
    public static bool IsReadOnly(string toolName) => Classify(toolName) == ToolRisk.ReadOnly;

    /// <summary>
    /// Uses an OrdinalIgnoreCase substring search and returns on the first keyword found.
    /// </summary>
    private static bool ContainsAny(string value, string[] keywords)
    {
        foreach (var keyword in keywords)
        {
            if (value.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
