/*
 * Builds the provider configuration for a given provider kind from the current settings. A cloud
 * provider whose source is set to Subscription goes through the gateway, using the access token as
 * its API key, but only when an auth service exists, the user is signed in, a gateway route exists
 * and the token is non-empty. If any of these is missing, the router falls back to a direct
 * configuration that uses the base URL from settings.
 */
using QuareVo.ChatUI.Core.Configuration;

namespace QuareVo.ChatUI.Core.Cloud;

/// <summary>Decides how to build a <see cref="ProviderConfig"/>: via the subscription gateway or directly.</summary>
public sealed class CloudProviderRouter : ICloudProviderRouter
{
    private readonly ISettingsService _settings;
    private readonly CloudOptions _options;
    private readonly ICloudAuthService? _auth;

    public CloudProviderRouter(ISettingsService settings, CloudOptions options, ICloudAuthService? auth = null)
    {
        _settings = settings;
        _options = options;
        _auth = auth;
    }

    public async Task<ProviderConfig> BuildAsync(ProviderKind kind, CancellationToken ct = default)
    {
        var settings = _settings.Current;
        var model = settings.ModelFor(kind);

        // The null check on _auth comes first, so the later IsSignedIn and token calls are only
        // reached when an auth service was supplied.
        if (_auth is not null
            && GatewayRoutes.IsCloud(kind)
            && settings.SourceFor(kind) == ProviderSource.Subscription
            && _auth.IsSignedIn)
        {
            var gatewayUrl = GatewayRoutes.For(kind, _options.GatewayBaseUrl);
            // A null route means this kind has no gateway endpoint, so the code falls through to
            // the direct configuration.
            if (gatewayUrl is not null)
            {
                var token = await _auth.GetAccessTokenAsync(ct);
                // A null or empty token also falls back to the direct configuration instead of
                // calling the gateway without credentials.
                if (!string.IsNullOrEmpty(token))
                {
                    // The access token is passed to the gateway as the provider API key.
                    return new ProviderConfig { Kind = kind, Model = model, BaseUrl = gatewayUrl, ApiKey = token };
                }
            }
        }

        // The direct configuration sets no ApiKey here.
        return new ProviderConfig { Kind = kind, Model = model, BaseUrl = settings.BaseUrlFor(kind) };
    }
}
