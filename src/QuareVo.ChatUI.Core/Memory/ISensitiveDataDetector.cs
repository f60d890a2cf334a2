namespace QuareVo.ChatUI.Core.Memory;

/// <summary>
/// Refuses to remember strings that look like a password, token, API key, or card number.
/// </summary>
public interface ISensitiveDataDetector
{
    /// <summary>
    /// Gives a yes or no for the whole string; Redact masks parts instead.
    /// </summary>
    bool IsLikelySensitive(string text, out string reason);

    /// <summary>Returns <paramref name="text"/> with anything sensitive-looking replaced by a placeholder.</summary>
    string Redact(string text);
}
