namespace QuareVo.ChatUI.Core.Cloud;

/// <summary>Where the subscription gateway and its pricing page live.</summary>
public sealed class CloudOptions
{
    public string GatewayBaseUrl { get; init; } = "http://127.0.0.1:5080";

    public string PricingUrl { get; init; } = "http://127.0.0.1:5080/pricing";
}

/// <summary>The signed-in account as shown to the user.</summary>
public sealed record CloudUser(string Display);

/// <summary>What a sign-in leaves behind: the gateway access token and whose it is.</summary>
public sealed record CloudTokenSet(string AccessToken, DateTimeOffset ExpiresAtUtc, string UserDisplay);
