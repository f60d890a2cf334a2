using QuareVo.ChatUI.Core.Agent;
using QuareVo.ChatUI.Core.Cloud;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.Stubs.CloudSignIn;
using QuareVo.Stubs.ProviderStub;

namespace QuareVo.Tests;

public class CloudTests : IAsyncLifetime
{
    private ProviderStubServer _stub = null!;
    private CloudOptions _options = null!;
    private readonly MemoryTokenStore _tokens = new();
    private readonly StandInCloudAuthService _auth;
    private readonly JsonFileSettingsService _settings = new();

    /// <summary>
    /// The auth service needs the token store, so it is built in the constructor.
    /// </summary>
    public CloudTests() => _auth = new(_tokens);

    public async Task InitializeAsync()
    {
        _stub = await ProviderStubServer.StartAsync();
        // The gateway is the stub server.
        _options = new CloudOptions { GatewayBaseUrl = _stub.BaseUrl };
    }

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    [Fact]
    public async Task SubscriptionChatGoesThroughTheGatewayWithTheAccessTokenOncePaid()
    {
        _settings.Current.AnthropicSource = ProviderSource.Subscription;
        await _auth.SignInAsync();
        var token = (await _auth.GetAccessTokenAsync())!;
        var config = await new CloudProviderRouter(_settings, _options, _auth).BuildAsync(ProviderKind.Anthropic);
        var conversation = new AgentConversation(new ChatClientFactory(new EnvironmentSecretStore()), new EmptyToolset()) { Provider = config };

        // Signed in but with no subscription, the gateway refuses the chat; the exception type
        // isn't pinned.
        var refused = await Assert.ThrowsAnyAsync<Exception>(() => ChatTests.ReplyAsync(conversation, "Hello"));
        Assert.Contains("No active subscription", refused.Message);

        // Grants the premium tier to this access token only.
        _stub.SetAccount(token, "premium");

        Assert.Equal("Hello again", await ChatTests.ReplyAsync(conversation, "Hello again"));
        // Subscription traffic goes under the provider's gateway prefix and carries the access
        // token.
        Assert.Equal(("/anthropic/v1/messages", token), (_stub.Requests[^1].Path, _stub.Requests[^1].Credential));
    }

    [Fact]
    public async Task RouterConnectsDirectlyUnlessSignedInWithSubscriptionAndAToken()
    {
        _settings.Current.OpenAISource = ProviderSource.Subscription;
        _settings.Current.DeepSeekSource = ProviderSource.OwnKey;
        var router = new CloudProviderRouter(_settings, _options, _auth);

        var signedOut = await router.BuildAsync(ProviderKind.OpenAI);
        await _auth.SignInAsync();
        var ownKey = await router.BuildAsync(ProviderKind.DeepSeek);
        var subscription = await router.BuildAsync(ProviderKind.OpenAI);
        _tokens.Save(new CloudTokenSet("", DateTimeOffset.UtcNow.AddHours(1), "user"));
        var noToken = await router.BuildAsync(ProviderKind.OpenAI);

        // Signed out, own key and no usable token all leave BaseUrl and ApiKey null; only the
        // signed-in subscription gets the gateway URL.
        Assert.Equal((null, null), (signedOut.BaseUrl, signedOut.ApiKey));
        Assert.Equal((null, null), (ownKey.BaseUrl, ownKey.ApiKey));
        Assert.Equal(_stub.BaseUrl + "/openai/v1", subscription.BaseUrl);
        Assert.Equal((null, null), (noToken.BaseUrl, noToken.ApiKey));
    }

    [Fact]
    public async Task AccountTierIsNoneUntilTheGatewayReportsAnActiveSubscription()
    {
        await _auth.SignInAsync();
        using var account = new GatewayAccountService(_auth, _options);
        var changes = 0;
        account.Changed += (_, _) => changes++;

        await account.RefreshAsync();
        // Refreshing without a subscription leaves the tier "none" and raises no Changed event.
        Assert.Equal(("none", 0), (account.Tier, changes));

        _stub.SetAccount((await _auth.GetAccessTokenAsync())!, "premium");
        await account.RefreshAsync();
        Assert.True(account.IsPremium);

        await _auth.SignOutAsync();
        // Two changes: one when premium arrives, one when signing out resets the tier.
        Assert.Equal(("none", 2), (account.Tier, changes));
    }

    private sealed class MemoryTokenStore : ICloudTokenStore
    {
        private CloudTokenSet? _tokens;

        public CloudTokenSet? Load() => _tokens;

        public void Save(CloudTokenSet tokens) => _tokens = tokens;

        public void Clear() => _tokens = null;
    }
}
