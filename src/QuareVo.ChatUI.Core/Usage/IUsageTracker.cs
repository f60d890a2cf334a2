using QuareVo.ChatUI.Core.Configuration;

namespace QuareVo.ChatUI.Core.Usage;

/// <summary>Approximate per-session usage.</summary>
public interface IUsageTracker
{
    /// <summary>Records one completed turn's token usage.</summary>
    void Record(ProviderKind provider, string model, long inputTokens, long outputTokens, TimeSpan elapsed);

    UsageSnapshot GetSnapshot();

    void Reset();

    /// <summary>
    /// Carries no payload; handlers call GetSnapshot to read the new totals.
    /// </summary>
    event EventHandler? Changed;
}
