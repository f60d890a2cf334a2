// STAND-IN: the real sign-in (a browser round trip to the subscription provider's identity service) is
// not rebuilt. Signing in here asks nobody: it makes a fresh random access token for the local user,
// keeps it through ICloudTokenStore and raises StateChanged; signing out clears it. The token carries no
// rights of its own: the gateway stand-in (stubs/ProviderStub) treats every caller as unpaid unless a
// test sets that token's account.
using System.Security.Cryptography;
using QuareVo.ChatUI.Core.Cloud;

namespace QuareVo.Stubs.CloudSignIn;

public sealed class StandInCloudAuthService : ICloudAuthService
{
    private readonly ICloudTokenStore _store;

    public StandInCloudAuthService(ICloudTokenStore store) => _store = store;

    public bool IsSignedIn => _store.Load() is not null;

    public CloudUser? CurrentUser => _store.Load() is { } tokens ? new CloudUser(tokens.UserDisplay) : null;

    public event EventHandler StateChanged = delegate { };

    public Task<bool> SignInAsync(CancellationToken ct = default)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _store.Save(new CloudTokenSet(token, DateTimeOffset.UtcNow.AddHours(1), Environment.UserName));
        StateChanged(this, EventArgs.Empty);
        return Task.FromResult(true);
    }

    public Task SignOutAsync(CancellationToken ct = default)
    {
        _store.Clear();
        StateChanged(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult(_store.Load()?.AccessToken);
}
