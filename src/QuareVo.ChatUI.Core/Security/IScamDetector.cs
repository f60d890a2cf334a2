namespace QuareVo.ChatUI.Core.Security;

/// <summary>
/// Scans visible screen text for common scam/phishing indicators.
/// </summary>
public interface IScamDetector
{
    /// <summary>Inspects <paramref name="screenText"/>; null if no indicator is found.</summary>
    ScamWarning? Inspect(string? screenText);
}
