using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;
using QuareVo.ChatUI.Core.Agent;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Diagnostics;
using QuareVo.ChatUI.Core.Mcp;
using QuareVo.ChatUI.Core.Memory;
using QuareVo.ChatUI.Core.Tools;
using QuareVo.Stubs.ProviderStub;

namespace QuareVo.Tests;

/// <summary>
/// Each test gets its own audit file under the temp folder, so the single-line audit checks see
/// only that test's entries.
/// </summary>
public class ChatTests : IAsyncLifetime
{
    private ProviderStubServer _stub = null!;
    private readonly string _auditFile = Path.Combine(Path.GetTempPath(), "quarevo-audit-" + Guid.NewGuid().ToString("N") + ".log");
    private readonly List<ActivityEntry> _activity = [];
    private readonly IUserMemoryStore _memory = new GuardedMemoryStore(new SqliteUserMemoryStore(), new SensitiveDataDetector());
    private readonly JsonFileSettingsService _settings = new();
    private AgentToolset _toolset = null!;

    public async Task InitializeAsync()
    {
        // Saves default settings first, so every test starts from them rather than from whatever
        // was saved before.
        _settings.Save(new AppSettings());
        _stub = await ProviderStubServer.StartAsync();
    }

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
        // The proxy throws on any call, naming the method, so a test fails if it touches guidance.
        var guidance = DispatchProxy.Create<IGuidanceSurface, Unused>();
        _toolset = new AgentToolset(new McpClientManager([]), new Confirmer(approve), guidance, _memory, new Capture(), new FileAuditLog(_auditFile),
            _settings, new SensitiveDataDetector(), windowsTools: TestSetup.WindowsTools(_settings), recall: recall, activity: activity);
        return new AgentConversation(new ChatClientFactory(new EnvironmentSecretStore()), _toolset, _memory, _settings, guidance)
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

        // The stub answers with the user's own text, so the reply equals the message sent.
        Assert.Equal("Good morning, how are you today?", reply);
        var request = Assert.Single(_stub.Requests);
        Assert.Equal((path, credential), (request.Path, request.Credential));
    }

    [Fact]
    public async Task CloudProviderWithoutKeyIsRefusedBeforeSending()
    {
        // Clears DeepSeek's key from the secret store too, so neither the config nor the store can
        // supply one.
        new EnvironmentSecretStore().SetApiKey(ProviderKind.DeepSeek, null);
        var conversation = Conversation(ProviderKind.DeepSeek, AgentMode.Chat);
        conversation.Provider = conversation.Provider with { ApiKey = null };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ReplyAsync(conversation, "Hello"));

        Assert.StartsWith("No API key configured for DeepSeek.", error.Message);
        // No request reached the stub: the missing key is caught before sending.
        Assert.Empty(_stub.Requests);
    }

    [Theory]
    [InlineData(ProviderKind.Anthropic)]
    [InlineData(ProviderKind.OpenAI)]
    public async Task ActModeRunsAToolAndAnswersWithItsResult(ProviderKind kind)
    {
        var conversation = Conversation(kind, AgentMode.Act);

        // The stub turns "call <tool> <json>" into that tool call; the final answer is the tool's
        // result text.
        var reply = await ReplyAsync(conversation, """call remember_fact {"fact":"Drinks green tea","category":"drinks"}""");

        Assert.StartsWith("Remembered (id", reply);
        Assert.Contains(await _memory.GetAllAsync(), f => f.Content == "Drinks green tea" && f.Category == "drinks");
        // Exactly one audit line for the one tool call.
        Assert.Contains("\"outcome\":\"ok\"", Assert.Single(File.ReadAllLines(_auditFile)));
        Assert.Equal(4, conversation.History.Count); // user, tool call, tool result, answer
    }

    [Fact]
    public async Task DeclinedActionBecomesTheToolResultAndIsAudited()
    {
        var recall = new Recall();
        var conversation = Conversation(ProviderKind.OpenAI, AgentMode.Act, approve: false, recall: recall);

        var reply = await ReplyAsync(conversation, "call open_recall {}");

        // The refusal text becomes the tool result, which the stub returns as the reply.
        Assert.Equal("The user declined to run this action. Stop and ask how they would like to proceed.", reply);
        Assert.Equal(0, recall.Opened);
        var audit = Assert.Single(File.ReadAllLines(_auditFile));
        Assert.Contains("\"tool\":\"open_recall\"", audit);
        Assert.Contains("\"outcome\":\"denied\"", audit);
        // A declined action adds nothing to the activity log.
        Assert.Empty(_activity);
    }

    [Fact]
    public async Task RememberedFactsReachTheInstructions()
    {
        await _memory.AddFactAsync("Lives in Lyon", "profile");

        await ReplyAsync(Conversation(ProviderKind.Anthropic, AgentMode.Chat), "Where do I live?");

        // The Anthropic request carries the instructions as a top-level "system" array of text
        // blocks.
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
        // A plain question costs one request; a reply naming a step adds one more request,
        // carrying the reminder, for three in all.
        Assert.Equal(3, _stub.Requests.Count);
        // The reminder is the second-last history entry; the last is the reply to it.
        Assert.StartsWith("(System reminder: you described a step in words", conversation.History[^2].Text);
    }

    [Fact]
    public async Task ModelsEndpointListsTheServersModels()
    {
        var endpoint = ChatClientFactory.ModelsEndpoint(_stub.BaseUrl);
        // With or without a trailing "/v1", the base URL gives the same models endpoint.
        Assert.Equal(endpoint, ChatClientFactory.ModelsEndpoint(_stub.BaseUrl + "/v1"));

        using var http = new HttpClient();
        using var models = JsonDocument.Parse(await http.GetStringAsync(endpoint));

        Assert.Equal(["stand-in-model"], models.RootElement.GetProperty("data").EnumerateArray().Select(m => m.GetProperty("id").GetString()));
    }

    [Fact]
    public async Task ModeAndSettingsDecideTheToolsAndFactsOffered()
    {
        await _memory.AddFactAsync("Lives in Lyon", "profile");
        _settings.Current.FileSystemToolsEnabled = true;
        var conversation = Conversation(ProviderKind.OpenAI, AgentMode.Chat);
        async Task<IEnumerable<string>> Offered(AgentMode mode) => (await _toolset.GetToolsAsync(mode)).Select(t => t.Name);
        string[] agentOnly = ["remember_fact", "capture_window", "read_file"];

        var guide = await Offered(AgentMode.Guide);
        Assert.Contains("highlight_element", guide);
        Assert.DoesNotContain("read_screen_ocr", guide);
        Assert.Empty(agentOnly.Intersect(guide));
        // These tools are offered in Act and none of them in Guide.
        Assert.Equal(agentOnly, agentOnly.Intersect(await Offered(AgentMode.Act)));

        _settings.Current.OcrEnabled = true;
        // The OCR tool reaches Guide only once OcrEnabled is set.
        Assert.Contains("read_screen_ocr", await Offered(AgentMode.Guide));

        // Turning memory off removes both the memory tool and the remembered facts from the
        // request.
        _settings.Current.MemoryEnabled = false;
        Assert.DoesNotContain("remember_fact", await Offered(AgentMode.Act));
        await ReplyAsync(conversation, "Where do I live?");
        Assert.DoesNotContain("Lives in Lyon", _stub.Requests[^1].Body.GetRawText());
    }

    [Fact]
    public async Task LastThirtyMessagesAndOnlyTheNewestImageAreSentToTheCurrentProvider()
    {
        var conversation = Conversation(ProviderKind.OpenAI, AgentMode.Act);
        conversation.LoadHistory(Enumerable.Range(0, 40).Select(i => (i % 2 == 0, $"turn {i}")));

        await ReplyAsync(conversation, "Hello");
        // What was sent after the instructions.
        var sent = _stub.Requests[0].Body.GetProperty("messages").EnumerateArray().Skip(1).Select(m => m.GetProperty("content").GetString()).ToList();
        // 40 loaded turns plus "Hello" make 41; after the instructions 29 are sent: turns 12 to 39
        // and "Hello". Turn 12 has an even index, so it is a user turn.
        Assert.Equal((29, "turn 12"), (sent.Count, sent[0]));

        // Switches provider mid-conversation; the second request goes to the Anthropic path.
        conversation.Provider = conversation.Provider with { Kind = ProviderKind.Anthropic };
        await ReplyAsync(conversation, """call capture_window {"windowTitle":"first1"}""");
        await ReplyAsync(conversation, """call capture_window {"windowTitle":"second"}""");
        await ReplyAsync(conversation, "Thanks");

        Assert.Equal("/v1/messages", _stub.Requests[1].Path);
        var last = _stub.Requests[^1].Body.GetRawText();
        Assert.Contains("earlier screenshot omitted", last);
        // The older capture is replaced by a note in the request, while the history still holds
        // both images.
        Assert.DoesNotContain(Convert.ToBase64String("first1"u8), last);
        Assert.Contains(Convert.ToBase64String("second"u8), last);
        var kept = conversation.History.SelectMany(m => m.Contents).OfType<FunctionResultContent>().SelectMany(r => (IEnumerable<AIContent>)r.Result!);
        Assert.Equal(["first1", "second"], kept.OfType<DataContent>().Select(d => Encoding.UTF8.GetString(d.Data.Span)));
    }

    private sealed class Confirmer(bool approve) : IActionConfirmer
    {
        public bool AutoApprove { get; set; }

        /// <summary>
        /// Gives the fixed answer whatever the request; AutoApprove is never read.
        /// </summary>
        public ValueTask<bool> ConfirmAsync(ActionConfirmationRequest request, CancellationToken cancellationToken = default) => new(approve);
    }

    private sealed class Recall : IRecallService
    {
        public int Opened { get; private set; }

        public bool IsRecallAvailable() => true;

        public Task<string> OpenRecallAsync(CancellationToken cancellationToken = default) => Task.FromResult($"Opened Recall ({++Opened}).");
    }

    /// <summary>Stands in for an interface the app fills with a WPF class, where the test never calls it.</summary>
    private class Unused : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args) => throw new NotSupportedException(targetMethod?.Name);
    }

    /// <summary>Captures a "window" whose PNG bytes are its title, so each capture is told apart.</summary>
    private sealed class Capture : IWindowCapture
    {
        /// <summary>
        /// Every capture in these tests passes a title; the PNG bytes are just that title's UTF-8.
        /// </summary>
        public Task<WindowCaptureResult> CaptureAsync(string? windowTitle, string? processName, CancellationToken cancellationToken = default) =>
            Task.FromResult(new WindowCaptureResult(true, Encoding.UTF8.GetBytes(windowTitle!), "", windowTitle, 1, 1));
    }
}
