using System.Text;
using System.Text.Json;
using QuareVo.ChatUI.Core.Agent;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Diagnostics;
using QuareVo.ChatUI.Core.Mcp;
using QuareVo.ChatUI.Core.Memory;
using QuareVo.ChatUI.Core.Tools;
using QuareVo.Stubs.ProviderStub;

namespace QuareVo.Tests;

public class ChatTests : IAsyncLifetime
{
    private ProviderStubServer _stub = null!;
    private readonly string _auditFile = Path.Combine(Path.GetTempPath(), "quarevo-audit-" + Guid.NewGuid().ToString("N") + ".log");
    private readonly List<ActivityEntry> _activity = [];
    private readonly IUserMemoryStore _memory = new GuardedMemoryStore(new SqliteUserMemoryStore(), new SensitiveDataDetector());

    public async Task InitializeAsync() => _stub = await ProviderStubServer.StartAsync();

    public async Task DisposeAsync() => await _stub.DisposeAsync();

    /// <summary>Sends one message and returns the streamed reply's text.</summary>
    internal static async Task<string> ReplyAsync(AgentConversation conversation, string text)
    {
        var reply = new StringBuilder();
        await foreach (var update in conversation.SendAsync(text))
            reply.Append(update.Text);
        return reply.ToString();
    }

    private AgentConversation Conversation(ProviderKind kind, AgentMode mode, bool approve = true, IRecallService? recall = null)
    {
        var activity = new ActivityLog();
        activity.Recorded += (_, e) => _activity.Add(e);
        var toolset = new AgentToolset(new McpClientManager([]), new Confirmer(approve), memory: _memory,
            audit: new FileAuditLog(_auditFile), recall: recall, activity: activity);
        return new AgentConversation(new ChatClientFactory(new EnvironmentSecretStore()), toolset, _memory)
        {
            Mode = mode,
            Provider = new ProviderConfig { Kind = kind, Model = "stand-in-model", BaseUrl = _stub.BaseUrl, ApiKey = kind == ProviderKind.LmStudio ? null : "test-key" },
        };
    }

    [Theory]
    [InlineData(ProviderKind.Anthropic, "/v1/messages", "test-key")]
    [InlineData(ProviderKind.LmStudio, "/v1/chat/completions", "lm-studio")]
    public async Task ChatsWithEachSdk(ProviderKind kind, string path, string credential)
    {
        var reply = await ReplyAsync(Conversation(kind, AgentMode.Chat), "Good morning, how are you today?");

        Assert.Equal("Good morning, how are you today?", reply);
        var request = Assert.Single(_stub.Requests);
        Assert.Equal((path, credential), (request.Path, request.Credential));
    }

    [Fact]
    public async Task CloudProviderWithoutKeyIsRefusedBeforeSending()
    {
        new EnvironmentSecretStore().SetApiKey(ProviderKind.DeepSeek, null);
        var conversation = Conversation(ProviderKind.DeepSeek, AgentMode.Chat);
        conversation.Provider = conversation.Provider with { ApiKey = null };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ReplyAsync(conversation, "Hello"));

        Assert.StartsWith("No API key configured for DeepSeek.", error.Message);
        Assert.Empty(_stub.Requests);
    }

    [Theory]
    [InlineData(ProviderKind.Anthropic)]
    [InlineData(ProviderKind.OpenAI)]
    public async Task ActModeRunsAToolAndAnswersWithItsResult(ProviderKind kind)
    {
        var conversation = Conversation(kind, AgentMode.Act);

        var reply = await ReplyAsync(conversation, """call remember_fact {"fact":"Drinks green tea","category":"drinks"}""");

        Assert.StartsWith("Remembered (id", reply);
        Assert.Contains(await _memory.GetAllAsync(), f => f.Content == "Drinks green tea" && f.Category == "drinks");
        Assert.Contains("\"outcome\":\"ok\"", Assert.Single(File.ReadAllLines(_auditFile)));
        Assert.Equal(4, conversation.History.Count); // user, tool call, tool result, answer
    }

    [Fact]
    public async Task DeclinedActionBecomesTheToolResultAndIsAudited()
    {
        var recall = new Recall();
        var conversation = Conversation(ProviderKind.OpenAI, AgentMode.Act, approve: false, recall: recall);

        var reply = await ReplyAsync(conversation, "call open_recall {}");

        Assert.Equal("The user declined to run this action. Stop and ask how they would like to proceed.", reply);
        Assert.Equal(0, recall.Opened);
        var audit = Assert.Single(File.ReadAllLines(_auditFile));
        Assert.Contains("\"tool\":\"open_recall\"", audit);
        Assert.Contains("\"outcome\":\"denied\"", audit);
        Assert.Empty(_activity);
    }

    [Fact]
    public async Task RememberedFactsReachTheInstructions()
    {
        await _memory.AddFactAsync("Lives in Lyon", "profile");

        await ReplyAsync(Conversation(ProviderKind.Anthropic, AgentMode.Chat), "Where do I live?");

        var system = string.Concat(Assert.Single(_stub.Requests).Body.GetProperty("system").EnumerateArray().Select(b => b.GetProperty("text").GetString()));
        Assert.Contains("=== BEGIN REMEMBERED DATA ===", system);
        Assert.Contains("- [profile] Lives in Lyon", system);
    }

    [Fact]
    public async Task RestoredHistoryIsSentAndTheLastExchangeCanBeRetried()
    {
        var conversation = Conversation(ProviderKind.OpenAI, AgentMode.Chat);
        conversation.LoadHistory([(true, "Hi"), (false, " "), (false, "Hello!")]);

        await ReplyAsync(conversation, "First question");
        conversation.RemoveLastExchange();
        await ReplyAsync(conversation, "Second question");

        Assert.Equal(["Hi", "Hello!", "Second question", "Second question"], conversation.History.Select(m => m.Text));
        var sent = _stub.Requests[^1].Body.GetProperty("messages").EnumerateArray()
            .Where(m => m.GetProperty("role").GetString() != "system").Select(m => m.GetProperty("content").ToString());
        Assert.Equal(["Hi", "Hello!", "Second question"], sent);
    }

    [Fact]
    public async Task GuideModeNudgesOnceWhenAReplyNamesAStepWithoutGuidance()
    {
        var conversation = Conversation(ProviderKind.OpenAI, AgentMode.Guide);

        await ReplyAsync(conversation, "What is a taskbar?");
        Assert.Single(_stub.Requests);

        await ReplyAsync(conversation, "Click the Start button.");
        Assert.Equal(3, _stub.Requests.Count);
        Assert.StartsWith("(System reminder: you described a step in words", conversation.History[^2].Text);
    }

    [Fact]
    public async Task ModelsEndpointListsTheServersModels()
    {
        var endpoint = ChatClientFactory.ModelsEndpoint(_stub.BaseUrl);
        Assert.Equal(endpoint, ChatClientFactory.ModelsEndpoint(_stub.BaseUrl + "/v1"));

        using var http = new HttpClient();
        using var models = JsonDocument.Parse(await http.GetStringAsync(endpoint));

        Assert.Equal(["stand-in-model"], models.RootElement.GetProperty("data").EnumerateArray().Select(m => m.GetProperty("id").GetString()));
    }

    private sealed class Confirmer(bool approve) : IActionConfirmer
    {
        public bool AutoApprove { get; set; }

        public ValueTask<bool> ConfirmAsync(ActionConfirmationRequest request, CancellationToken cancellationToken = default) => new(approve);
    }

    private sealed class Recall : IRecallService
    {
        public int Opened { get; private set; }

        public bool IsRecallAvailable() => true;

        public Task<string> OpenRecallAsync(CancellationToken cancellationToken = default) => Task.FromResult($"Opened Recall ({++Opened}).");
    }
}
