// STAND-IN for the AI providers (OpenAI-compatible Chat Completions incl. LM Studio and DeepSeek,
// Anthropic Messages) and for the subscription gateway, none of which can be had here. No answer is
// canned: each reply is computed from the request it answers. The "model" returns the tool call the
// last user message spells out as `call <tool> <json arguments>` (when that tool is offered), answers
// a tool result with that result's text, and otherwise replies with the user's own text. The gateway
// is a billing stand-in: every caller's account is unpaid, and its model routes refuse an unpaid
// caller, unless the in-process owner of this object has set that caller's account (SetAccount).
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace QuareVo.Stubs.ProviderStub;

/// <summary>One model request as it arrived: the route, the caller's credential and the JSON body.</summary>
public sealed record ReceivedRequest(string Path, string? Credential, JsonElement Body);

/// <summary>The stand-in provider and gateway server, started in-process by tests or by Program.</summary>
public sealed partial class ProviderStubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private readonly ConcurrentQueue<ReceivedRequest> _requests = new();
    private readonly ConcurrentDictionary<string, string> _paidTiers = new();
    private readonly string[] _models;
    private int _counter;

    public ProviderStubServer(string[] args)
    {
        _app = WebApplication.CreateSlimBuilder(args).Build();
        _models = (_app.Configuration["Models"] ?? "stand-in-model")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

        _app.MapGet("/v1/models", () => Results.Json(new
        {
            @object = "list",
            data = _models.Select(id => new { id, @object = "model", owned_by = "provider-stub" }),
        }));
        _app.MapGet("/pricing", () => Results.Text("This billing stand-in sells no plans.\n"));
        _app.MapGet("/account", (HttpRequest request) => Credential(request) is { } token ? Results.Json(Account(token)) : Results.Unauthorized());

        _app.MapPost("/v1/chat/completions", OpenAiChatAsync);
        _app.MapPost("/v1/messages", AnthropicMessagesAsync);
        _app.MapPost("/openai/v1/chat/completions", (HttpContext context) => ThroughGatewayAsync(context, OpenAiChatAsync));
        _app.MapPost("/deepseek/v1/chat/completions", (HttpContext context) => ThroughGatewayAsync(context, OpenAiChatAsync));
        _app.MapPost("/anthropic/v1/messages", (HttpContext context) => ThroughGatewayAsync(context, AnthropicMessagesAsync));
    }

    /// <summary>Starts a server on a free loopback port; <see cref="BaseUrl"/> then holds the bound address.</summary>
    public static async Task<ProviderStubServer> StartAsync()
    {
        var server = new ProviderStubServer(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await server._app.StartAsync();
        return server;
    }

    public string BaseUrl => _app.Urls.First();

    /// <summary>Every model request received so far, oldest first.</summary>
    public IReadOnlyList<ReceivedRequest> Requests => _requests.ToArray();

    /// <summary>Gives the caller holding <paramref name="token"/> an active subscription of <paramref name="tier"/>.</summary>
    public void SetAccount(string token, string tier) => _paidTiers[token] = tier;

    public Task RunAsync() => _app.RunAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    // The gateway: /account in the shape the app's account service reads, and a 402 for unpaid callers.

    private object Account(string token) => _paidTiers.TryGetValue(token, out var tier)
        ? new { tier, status = "active", isActive = true, costBudget = 0m, currentPeriodEndUtc = DateTime.UtcNow.Date.AddDays(30) }
        : new { tier = "none", status = "unpaid", isActive = false, costBudget = 0m, currentPeriodEndUtc = (DateTime?)null };

    private Task ThroughGatewayAsync(HttpContext context, Func<HttpContext, Task> model)
    {
        if (Credential(context.Request) is { } token && _paidTiers.ContainsKey(token))
            return model(context);
        context.Response.StatusCode = StatusCodes.Status402PaymentRequired;
        return context.Response.WriteAsJsonAsync(new
        {
            type = "error",
            error = new { type = "payment_required", message = "No active subscription for this account; this billing stand-in sells no plans." },
        });
    }

    /// <summary>The Bearer token (OpenAI SDK) or x-api-key (Anthropic SDK) the caller sent.</summary>
    private static string? Credential(HttpRequest request)
    {
        var auth = request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return auth["Bearer ".Length..].Trim();
        var key = request.Headers["x-api-key"].ToString();
        return key.Length > 0 ? key : null;
    }

    // The model: one decision shared by both wire formats.

    private sealed record Reply(string? Text, string? ToolName, string? ToolArguments);

    [GeneratedRegex(@"^\s*call\s+(\S+)\s*(\{.*\})?\s*$", RegexOptions.Singleline)]
    private static partial Regex CallPattern();

    private static Reply Decide(bool lastIsToolResult, string lastText, ICollection<string> tools)
    {
        if (lastIsToolResult)
            return new Reply(Unquoted(lastText), null, null);
        var call = CallPattern().Match(lastText);
        if (call.Success && tools.Contains(call.Groups[1].Value))
        {
            try
            {
                var arguments = call.Groups[2].Success ? JsonNode.Parse(call.Groups[2].Value)! : new JsonObject();
                return new Reply(null, call.Groups[1].Value, arguments.ToJsonString());
            }
            catch (JsonException)
            {
                // Arguments that aren't JSON make it plain text, answered like any other message.
            }
        }
        return new Reply(lastText, null, null);
    }

    /// <summary>A tool result sent as a JSON string literal (as the SDKs pass a string result) is read as its text.</summary>
    private static string Unquoted(string text)
    {
        try
        {
            return JsonNode.Parse(text) is JsonValue value && value.TryGetValue(out string? inner) ? inner : text;
        }
        catch (JsonException)
        {
            return text;
        }
    }

    /// <summary>The reply text in streamed pieces, one word (with its trailing space) each.</summary>
    private static IEnumerable<string> Pieces(string text) => Regex.Split(text, @"(?<=\s)").Where(p => p.Length > 0);

    private static int Tokens(string? text) => string.IsNullOrEmpty(text) ? 0 : Math.Max(1, text.Length / 4);

    private static string TextOf(JsonElement content) => content.ValueKind switch
    {
        JsonValueKind.String => content.GetString()!,
        JsonValueKind.Array => string.Concat(content.EnumerateArray()
            .Where(p => p.TryGetProperty("text", out _))
            .Select(p => p.GetProperty("text").GetString())),
        _ => string.Empty,
    };

    private async Task<JsonElement> ReadAsync(HttpContext context)
    {
        var body = (await JsonDocument.ParseAsync(context.Request.Body)).RootElement.Clone();
        _requests.Enqueue(new ReceivedRequest(context.Request.Path, Credential(context.Request), body));
        return body;
    }

    private static async Task SendEventAsync(HttpResponse response, string? name, object data)
    {
        if (name is not null)
            await response.WriteAsync($"event: {name}\n");
        await response.WriteAsync($"data: {JsonSerializer.Serialize(data)}\n\n");
        await response.Body.FlushAsync();
    }

    // OpenAI-compatible Chat Completions.

    private async Task OpenAiChatAsync(HttpContext context)
    {
        var body = await ReadAsync(context);
        var last = body.GetProperty("messages").EnumerateArray().Last();
        var tools = body.TryGetProperty("tools", out var t)
            ? t.EnumerateArray().Select(x => x.GetProperty("function").GetProperty("name").GetString()!).ToHashSet()
            : [];
        var reply = Decide(last.GetProperty("role").GetString() == "tool", TextOf(last.GetProperty("content")), tools);

        var n = Interlocked.Increment(ref _counter);
        var id = $"chatcmpl-{n}";
        var model = body.GetProperty("model").GetString();
        var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var finish = reply.ToolName is null ? "stop" : "tool_calls";
        var usage = new { prompt_tokens = Tokens(body.GetRawText()), completion_tokens = Tokens(reply.Text ?? reply.ToolArguments), total_tokens = Tokens(body.GetRawText()) + Tokens(reply.Text ?? reply.ToolArguments) };
        var callId = $"call_{n}";

        if (!(body.TryGetProperty("stream", out var stream) && stream.GetBoolean()))
        {
            object message = reply.ToolName is null
                ? new { role = "assistant", content = reply.Text }
                : new { role = "assistant", content = (string?)null, tool_calls = new[] { new { id = callId, type = "function", function = new { name = reply.ToolName, arguments = reply.ToolArguments } } } };
            await context.Response.WriteAsJsonAsync(new
            {
                id, @object = "chat.completion", created, model,
                choices = new[] { new { index = 0, message, finish_reason = finish } },
                usage,
            });
            return;
        }

        context.Response.ContentType = "text/event-stream";
        object Chunk(object delta, string? finishReason) => new
        {
            id, @object = "chat.completion.chunk", created, model,
            choices = new[] { new { index = 0, delta, finish_reason = finishReason } },
        };
        if (reply.ToolName is null)
        {
            await SendEventAsync(context.Response, null, Chunk(new { role = "assistant", content = "" }, null));
            foreach (var piece in Pieces(reply.Text!))
                await SendEventAsync(context.Response, null, Chunk(new { content = piece }, null));
        }
        else
        {
            await SendEventAsync(context.Response, null, Chunk(new
            {
                role = "assistant",
                tool_calls = new[] { new { index = 0, id = callId, type = "function", function = new { name = reply.ToolName, arguments = "" } } },
            }, null));
            await SendEventAsync(context.Response, null, Chunk(new
            {
                tool_calls = new[] { new { index = 0, function = new { arguments = reply.ToolArguments } } },
            }, null));
        }
        await SendEventAsync(context.Response, null, Chunk(new { }, finish));
        if (body.TryGetProperty("stream_options", out var so) && so.TryGetProperty("include_usage", out var iu) && iu.GetBoolean())
            await SendEventAsync(context.Response, null, new { id, @object = "chat.completion.chunk", created, model, choices = Array.Empty<object>(), usage });
        await context.Response.WriteAsync("data: [DONE]\n\n");
    }

    // Anthropic Messages.

    private async Task AnthropicMessagesAsync(HttpContext context)
    {
        var body = await ReadAsync(context);
        var content = body.GetProperty("messages").EnumerateArray().Last().GetProperty("content");
        var toolResult = content.ValueKind == JsonValueKind.Array
            ? content.EnumerateArray().LastOrDefault(b => b.GetProperty("type").GetString() == "tool_result")
            : default;
        var tools = body.TryGetProperty("tools", out var t)
            ? t.EnumerateArray().Select(x => x.GetProperty("name").GetString()!).ToHashSet()
            : [];
        var reply = toolResult.ValueKind == JsonValueKind.Object
            ? Decide(true, toolResult.TryGetProperty("content", out var c) ? TextOf(c) : string.Empty, tools)
            : Decide(false, TextOf(content), tools);

        var n = Interlocked.Increment(ref _counter);
        var id = $"msg_{n}";
        var toolUseId = $"toolu_{n}";
        var model = body.GetProperty("model").GetString();
        var stopReason = reply.ToolName is null ? "end_turn" : "tool_use";
        var inputTokens = Tokens(body.GetRawText());
        var outputTokens = Tokens(reply.Text ?? reply.ToolArguments);

        if (!(body.TryGetProperty("stream", out var stream) && stream.GetBoolean()))
        {
            object block = reply.ToolName is null
                ? new { type = "text", text = reply.Text }
                : new { type = "tool_use", id = toolUseId, name = reply.ToolName, input = JsonNode.Parse(reply.ToolArguments!) };
            await context.Response.WriteAsJsonAsync(new
            {
                id, type = "message", role = "assistant", model, content = new[] { block },
                stop_reason = stopReason, stop_sequence = (string?)null,
                usage = new { input_tokens = inputTokens, output_tokens = outputTokens },
            });
            return;
        }

        context.Response.ContentType = "text/event-stream";
        await SendEventAsync(context.Response, "message_start", new
        {
            type = "message_start",
            message = new
            {
                id, type = "message", role = "assistant", model, content = Array.Empty<object>(),
                stop_reason = (string?)null, stop_sequence = (string?)null,
                usage = new { input_tokens = inputTokens, output_tokens = 0 },
            },
        });
        if (reply.ToolName is null)
        {
            await SendEventAsync(context.Response, "content_block_start", new { type = "content_block_start", index = 0, content_block = new { type = "text", text = "" } });
            foreach (var piece in Pieces(reply.Text!))
                await SendEventAsync(context.Response, "content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = piece } });
        }
        else
        {
            await SendEventAsync(context.Response, "content_block_start", new { type = "content_block_start", index = 0, content_block = new { type = "tool_use", id = toolUseId, name = reply.ToolName, input = new { } } });
            await SendEventAsync(context.Response, "content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "input_json_delta", partial_json = reply.ToolArguments } });
        }
        await SendEventAsync(context.Response, "content_block_stop", new { type = "content_block_stop", index = 0 });
        await SendEventAsync(context.Response, "message_delta", new
        {
            type = "message_delta",
            delta = new { stop_reason = stopReason, stop_sequence = (string?)null },
            usage = new { output_tokens = outputTokens },
        });
        await SendEventAsync(context.Response, "message_stop", new { type = "message_stop" });
    }
}
