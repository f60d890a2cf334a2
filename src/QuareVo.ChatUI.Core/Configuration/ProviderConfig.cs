namespace QuareVo.ChatUI.Core.Configuration;

/// <summary>
/// One provider connection. A record, so a changed value compares unequal and the conversation
/// rebuilds its client.
/// </summary>
public sealed record ProviderConfig
{
    public ProviderKind Kind { get; init; }

    public string Model { get; init; } = string.Empty;

    /// <summary>Null or blank keeps the provider's default endpoint.</summary>
    public string? BaseUrl { get; init; }

    /// <summary>Null or blank falls back to the secret store.</summary>
    public string? ApiKey { get; init; }

    public static string DefaultModel(ProviderKind kind) => kind switch
    {
        ProviderKind.Anthropic => "claude-sonnet-4-5",
        ProviderKind.OpenAI => "gpt-4.1",
        ProviderKind.DeepSeek => "deepseek-chat",
        _ => "local-model",
    };

    /// <summary>LM Studio's local server, DeepSeek's API root; null where the SDK keeps its own endpoint.</summary>
    public static string? DefaultBaseUrl(ProviderKind kind) => kind switch
    {
        ProviderKind.LmStudio => "http://127.0.0.1:1234",
        ProviderKind.DeepSeek => "https://api.deepseek.com",
        _ => null,
    };
}
