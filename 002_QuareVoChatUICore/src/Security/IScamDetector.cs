namespace QuareVo.ChatUI.Core.Security;

/// <summary>
/// Scans visible screen text for common scam/phishing indicators.
/// </summary>
public interface IScamDetector
{
    /// <summary>Inspects <paramref name="screenText"/>; empty indicator set if none found.</summary>
    ScamWarning Inspect(string screenText);
}
