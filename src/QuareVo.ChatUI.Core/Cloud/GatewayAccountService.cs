using System.Net.Http.Headers;
using System.Net.Http.Json;
using QuareVo.ChatUI.Core.Configuration;

namespace QuareVo.ChatUI.Core.Cloud;

/// <summary>
/// Computes <see cref="Tier"/> from <c>GET &lt;GatewayBaseUrl&gt;/account</c>, sent with the user's
/// access token. The tier is computed again on demand and whenever the auth state changes.
/// A success response with an active subscription yields the tier it reports. Anything else
/// (signed out, no token, non-success status, network error, absent or inactive subscription)
/// yields <c>none</c>.
/// </summary>
public sealed class GatewayAccountService : IAccountService, IDisposable
{
    private readonly ICloudAuthService _auth;
    private readonly CloudOptions _options;
    private readonly HttpClient _http;
    private volatile string _tier = "none";

    public GatewayAccountService(ICloudAuthService auth, CloudOptions options)
    {
        _auth = auth;
        _options = options;
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _auth.StateChanged += OnAuthStateChanged;
    }

    public string Tier => _tier;

    public bool IsPremium => string.Equals(_tier, "premium", StringComparison.OrdinalIgnoreCase);

    public event EventHandler? Changed;

    /// <summary>
    /// Async void so it can subscribe to StateChanged; the catch keeps an exception from escaping
    /// onto the event raiser's context.
    /// </summary>
    private async void OnAuthStateChanged(object? sender, EventArgs e)
    {
        try
        {
            await RefreshAsync().ConfigureAwait(false);
        }
        catch
        {
            // RefreshAsync never throws by design; belt-and-braces.
        }
    }

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Captured before the request so a transition from any tier back to none, the failure
        // path, still raises Changed.
        string previous = _tier;
        string next = "none";
        try
        {
            // A signed-out user is never asked for a token; a null token skips the request and
            // leaves the tier at none.
            string? token = _auth.IsSignedIn ? await _auth.GetAccessTokenAsync(ct).ConfigureAwait(false) : null;
            if (token is not null)
            {
                string url = _options.GatewayBaseUrl.TrimEnd('/') + "/account";
                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    AccountSnapshot? snapshot = await response.Content
                        .ReadFromJsonAsync<AccountSnapshot>(ct).ConfigureAwait(false);
                    // A success response with an inactive subscription or a blank tier still
                    // yields none.
                    if (snapshot is not null && snapshot.IsActive && !string.IsNullOrWhiteSpace(snapshot.Tier))
                    {
                        next = snapshot.Tier;
                    }
                }
            }
        }
        catch
        {
            next = "none"; // fails closed
        }

        // Stored on every refresh, but listeners hear only a case-insensitive change, so "Premium"
        // after "premium" raises nothing.
        _tier = next;
        if (!string.Equals(previous, next, StringComparison.OrdinalIgnoreCase))
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        // Unsubscribing first stops an auth change from starting a refresh on the disposed
        // HttpClient.
        _auth.StateChanged -= OnAuthStateChanged;
        _http.Dispose();
    }

    private sealed record AccountSnapshot(
        string Tier,
        string Status,
        bool IsActive,
        decimal CostBudget,
        DateTime? CurrentPeriodEndUtc);
}
