using System.Text.RegularExpressions;

namespace QuareVo.ChatUI.Core.Security;

/// <summary>The deterministic half of scam detection.</summary>
/// <remarks>
/// <para>
/// This class can only ever say "no" on its own. It is a filter that runs first and lets ordinary
/// pages through; it never clears anything. Everything conclusive is left to the on-device model,
/// which reads the same text and answers from actual understanding rather than a phrase list.
/// </para>
/// <para>
/// Two tiers, and the distinction matters. A <em>distinctive</em> phrase — "your computer has been
/// locked", "do not restart your computer", "call Microsoft" — is rare enough in ordinary reading that
/// seeing one is itself the signal, so it raises immediately. The combination tier covers the common
/// scam script (worry language plus money or credentials) but deliberately excludes double urgency:
/// genuine, popular articles are permanently full of "immediately" and "warning", and asking the model
/// about every one of them would teach the user to ignore the warning that matters.
/// </para>
/// </remarks>
public sealed class PatternScamDetector : IScamDetector
{
    // Unambiguous: these sentences don't occur in honest prose.
    private static readonly string[] Strong =
    [
        "virus detected", "viruses detected", "your computer is infected", "your pc is infected",
        "your system is infected", "trojan detected", "spyware detected", "malware detected",
        "computer has been locked", "computer has been blocked", "access to this computer has been blocked",
        "your computer has been locked", "do not restart your computer", "do not turn off your computer",
        "do not shut down your computer", "call microsoft", "call windows", "microsoft support",
        "windows defender alert", "windows support", "call apple support", "call this number immediately",
        "your access to this pc", "ransomware", "we have locked"
    ];

    private static readonly string[] Urgency =
    [
        "immediately", "urgent", "right now", "act now", "right away", "within 24 hours",
        "final warning", "your account will be", "account has been suspended",
        "will be permanently", "last warning"
    ];

    private static readonly (string hit, string reason)[] Money =
    [
        ("gift card", "a request to pay with gift cards"),
        ("google play", "a request to pay with gift cards"),
        ("itunes card", "a request to pay with gift cards"),
        ("steam card", "a request to pay with gift cards"),
        ("prepaid card", "a request to pay with a prepaid card"),
        ("bitcoin", "a request to pay with cryptocurrency"),
        ("cryptocurrency", "a request to pay with cryptocurrency"),
        ("wire transfer", "a request to wire money"),
        ("western union", "a request to wire money"),
        ("moneygram", "a request to wire money"),
    ];

    private static readonly (string hit, string reason)[] Credential =
    [
        ("re-enter your password", "a request to re-enter your password"),
        ("enter your password", "a request to enter your password"),
        ("verify your password", "a request to verify your password"),
        ("confirm your password", "a request to confirm your password"),
        ("verify your identity", "a request to verify your identity"),
        ("verify your account", "a request to verify your account"),
        ("confirm your identity", "a request to confirm your identity"),
        ("social security number", "a request for your Social Security number"),
        ("update your payment", "a request to update your payment details"),
    ];

    private static readonly Regex PhoneLike = new(@"(\+?\d[\d\s().\-]{7,}\d)", RegexOptions.Compiled);

    private static readonly string[] CallWords = ["call", "phone", "dial", "contact us", "helpline", "hotline"];

    /// <summary>Returns a warning when the text has a recognised scam shape, otherwise null.</summary>
    public ScamWarning? Inspect(string? screenText)
    {
        // Text shorter than 12 characters is never flagged.
        if (string.IsNullOrWhiteSpace(screenText) || screenText.Length < 12)
        {
            return null;
        }

        // Lowercased once so every phrase table must be written in lower case; an upper-case entry
        // would never match.
        var text = screenText.ToLowerInvariant();
        var reasons = new List<string>();

        var distinctive = false;
        foreach (var phrase in Strong)
        {
            // Only one distinctive reason is added however many strong phrases appear.
            if (text.Contains(phrase, StringComparison.Ordinal))
            {
                distinctive = true;
                reasons.Add("a fake virus or security alert");
                break;
            }
        }

        var urgency = ContainsAny(text, Urgency);
        // Each table adds at most its first matching reason; both tables are always evaluated, so
        // money and credential reasons can appear together.
        var money = FirstMatch(text, Money, reasons);
        var credential = FirstMatch(text, Credential, reasons);
        // A phone match needs both a number-like run of at least 9 digits or separators, ending
        // and starting in a digit, and a call word anywhere in the text; neither alone counts.
        var phone = PhoneLike.IsMatch(text) && ContainsAny(text, CallWords);
        if (phone)
        {
            reasons.Add("a phone number to call for 'support'");
        }

        // Urgency alone, money alone, or credential alone never warns; urgency plus any one of
        // money, credential or phone does, as does money with phone.
        var suspicious = distinctive
            || (urgency && (money || credential || phone))
            || (money && phone);
        if (!suspicious)
        {
            return null;
        }

        // Urgency is added only after the decision, so it appears in the advice but is never a
        // trigger by itself.
        if (urgency)
        {
            reasons.Add("urgent or threatening language");
        }

        // Cannot be reached through the rules above, since every suspicious path adds at least one
        // reason first.
        if (reasons.Count == 0)
        {
            reasons.Add("language commonly used in scams");
        }

        // Distinct removes the repeated gift-card reason when two entries from the same table
        // group could be added.
        var advice =
            "Warning signs: " + string.Join("; ", reasons.Distinct()) + ". " +
            "Genuine companies, banks and Microsoft never lock your PC, demand payment by gift card or cryptocurrency, or ask you to call a number shown in a pop-up. " +
            "Don't share passwords, codes or payment details — and don't call numbers from a message like this — unless you started this yourself and trust where it came from.";

        return new ScamWarning("⚠ This screen shows signs of a scam", advice);
    }

    private static bool ContainsAny(string text, string[] needles)
    {
        foreach (var needle in needles)
        {
            if (text.Contains(needle, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static bool FirstMatch(string text, (string hit, string reason)[] table, List<string> reasons)
    {
        foreach (var (hit, reason) in table)
        {
            if (text.Contains(hit, StringComparison.Ordinal))
            {
                reasons.Add(reason);
                return true;
            }
        }

        return false;
    }
}
