/*
 * Builds the gateway endpoint URL for a provider kind and tells which kinds are routed through the
 * gateway.
 */
using QuareVo.ChatUI.Core.Configuration;

namespace QuareVo.ChatUI.Core.Cloud;

/// <summary>Maps a model entry's provider kind to the gateway path it routes to.</summary>
public static class GatewayRoutes
{
    public static bool IsCloud(ProviderKind kind) =>
        kind is ProviderKind.Anthropic or ProviderKind.OpenAI or ProviderKind.DeepSeek;

    public static string? For(ProviderKind kind, string gatewayBaseUrl)
    {
        // Trailing slashes are trimmed, so "base/" and "base" both give "base/anthropic".
        string baseUrl = gatewayBaseUrl.TrimEnd('/');
        // Only the three kinds IsCloud accepts get a route; any other kind yields null.
        return kind switch
        {
            ProviderKind.Anthropic => baseUrl + "/anthropic",
            ProviderKind.OpenAI => baseUrl + "/openai/v1",
            ProviderKind.DeepSeek => baseUrl + "/deepseek/v1",
            _ => null,
        };
    }
}
