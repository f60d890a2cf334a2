using System.Linq;
using System.Text.RegularExpressions;

namespace QuareVo.ChatUI.Core.Memory;

/// <summary>
/// Heuristic detector for credentials and payment data that should never be
/// written to long-term memory. It is the deterministic backstop behind the
/// prompt-level rule in <c>SystemPrompts</c> — a model or prompt injection
/// can be talked into ignoring an instruction, but it can't talk a regex out of
/// rejecting a `password: …` fact.
///
/// <para>This is intentionally best-effort, not a security boundary: it catches
/// the common shapes of secrets, not every possible one.</para>
/// </summary>
public sealed class SensitiveDataDetector : ISensitiveDataDetector
{
    // Each entry: the pattern that indicates a secret + a human-readable label.
    private static readonly (Regex Pattern, string Label)[] Patterns =
    {
        // Key material / credential containers
        (new Regex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----[\s\S]*?(?:-----END [A-Z ]*PRIVATE KEY-----|$)", RegexOptions.IgnoreCase), "a private key"),
        (new Regex(@"\bsk-[A-Za-z0-9_\-]{16,}",                              RegexOptions.None),    "an API key"),
        (new Regex(@"\bAKIA[0-9A-Z]{16}\b",                                  RegexOptions.None),    "an AWS access key"),
        (new Regex(@"\bgh[pousr]_[A-Za-z0-9]{20,}\b",                        RegexOptions.None),    "a GitHub token"),
        (new Regex(@"\bxox[baprs]-[A-Za-z0-9\-]{10,}",                       RegexOptions.None),    "a Slack token"),
        (new Regex(@"\bAIza[0-9A-Za-z_\-]{20,}\b",                           RegexOptions.None),    "a Google API key"),
        (new Regex(@"\beyJ[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+\.[A-Za-z0-9_\-]+", RegexOptions.None),   "a JWT/bearer token"),
        (new Regex(@"(?i)\b(Server|Data Source)\s*=.*?(Password|Pwd)\s*=[^;""\r\n]*",  RegexOptions.IgnoreCase), "a connection string with a password"),

        // Phrases that mark the *content* as a secret, e.g. "password: hunter2"
        (new Regex(@"(?i)\b(password|passwd|pwd|secret|api[\s_\-]?key|access[\s_\-]?token|auth[\s_\-]?token|client[\s_\-]?secret|passphrase|pin|cvv)\b\s*(?:[:=]|is)\s*\S{3,}", RegexOptions.IgnoreCase), "a password or secret"),
    };

    /// <summary>
    /// Null, empty and whitespace text is never sensitive; on a match, reason holds the first
    /// matching label in pattern order, with card numbers checked last.
    /// </summary>
    public bool IsLikelySensitive(string? text, out string reason)
    {
        if (!string.IsNullOrWhiteSpace(text))
        {
            foreach (var (pattern, label) in Patterns)
            {
                if (pattern.IsMatch(text))
                {
                    reason = label;
                    return true;
                }
            }

            if (ContainsLikelyCardNumber(text))
            {
                reason = "a payment card number";
                return true;
            }
        }

        // Callers get an empty reason, never null, when nothing matched.
        reason = string.Empty;
        return false;
    }

    /// <inheritdoc />
    public string Redact(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return text!;

        var redacted = text;
        foreach (var (pattern, _) in Patterns)
            redacted = pattern.Replace(redacted, "[redacted]");

        // Card numbers: 13–19 digits (allowing spaces/dashes between groups)
        // that pass the Luhn check, so an innocent phone number or order ID
        // isn't mangled.
        redacted = Regex.Replace(redacted, @"\b(?:\d[ -]?){13,19}\b", match =>
        {
            // The regex can match runs with separators, so digits are counted after stripping
            // spaces and dashes to keep the 13–19 range exact.
            var digits = new string(match.Value.Where(char.IsDigit).ToArray());
            if (digits.Length < 13 || digits.Length > 19)
                return match.Value;

            return PassesLuhn(digits) ? "[redacted]" : match.Value;
        });

        return redacted;
    }

    /// <summary>
    /// Looks for a 13–19 digit run (the range card numbers fall in, allowing for
    /// spaces/dashes between groups) that passes the Luhn checksum.
    /// </summary>
    private static bool ContainsLikelyCardNumber(string text)
    {
        // Same digit-run rule as Redact, so anything this flags would also be redacted there.
        foreach (Match match in Regex.Matches(text, @"\b(?:\d[ -]?){13,19}\b"))
        {
            var digits = new string(match.Value.Where(char.IsDigit).ToArray());
            if (digits.Length < 13 || digits.Length > 19)
                continue;

            if (PassesLuhn(digits))
                return true;
        }

        return false;
    }

    private static bool PassesLuhn(string digits)
    {
        int sum = 0;
        bool doubleIt = false;
        // Luhn walks from the rightmost digit, doubling every second one; a doubled value above 9
        // drops 9 (e.g. 8 doubles to 16, giving 7). "4111111111111111" sums to 30 and passes.
        for (int i = digits.Length - 1; i >= 0; i--)
        {
            int d = digits[i] - '0';
            if (doubleIt)
            {
                d *= 2;
                if (d > 9) d -= 9;
            }

            sum += d;
            doubleIt = !doubleIt;
        }

        return sum % 10 == 0;
    }
}
