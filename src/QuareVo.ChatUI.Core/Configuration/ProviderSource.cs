namespace QuareVo.ChatUI.Core.Configuration;

/// <summary>
/// How the assistant gets its AI: a subscription token (Pro/Max) or the user's own API key
/// (pay-per-token).
/// </summary>
public enum ProviderSource
{
    /// <summary>
    /// OwnKey is declared first, so it is the default ProviderSource value.
    /// </summary>
    OwnKey,
    Subscription
}
