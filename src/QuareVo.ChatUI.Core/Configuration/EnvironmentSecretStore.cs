namespace QuareVo.ChatUI.Core.Configuration;

/// <summary>Reads API keys from environment variables such as ANTHROPIC_API_KEY.</summary>
public sealed class EnvironmentSecretStore : ISecretStore
{
    public string? GetApiKey(ProviderKind kind) => Environment.GetEnvironmentVariable(VariableFor(kind));

    /// <summary>Sets (or, for null, removes) the variable for this process only.</summary>
    public void SetApiKey(ProviderKind kind, string? apiKey) => Environment.SetEnvironmentVariable(VariableFor(kind), apiKey);

    private static string VariableFor(ProviderKind kind) => kind switch
    {
        ProviderKind.Anthropic => "ANTHROPIC_API_KEY",
        ProviderKind.OpenAI => "OPENAI_API_KEY",
        ProviderKind.DeepSeek => "DEEPSEEK_API_KEY",
        _ => "LMSTUDIO_API_KEY",
    };
}
