using System.Text.Json;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Diagnostics;
using QuareVo.ChatUI.Core.Mcp;
using QuareVo.ChatUI.Core.Memory;
using QuareVo.ChatUI.Core.Speech;
using QuareVo.ChatUI.Core.Tools;
using Microsoft.Extensions.AI;
using ModelContextProtocol.Client;

namespace QuareVo.ChatUI.Core.Agent;

/// <summary>Assembles the tool set the agent exposes: discovered MCP tools plus built-ins.</summary>
public sealed class AgentToolset : IAgentToolset
{
  private readonly McpClientManager _mcp;
  private readonly IActionConfirmer _confirmer;
  private readonly IGuidanceSurface? _guidance;
  private readonly IUserMemoryStore? _memory;
  private readonly IWindowCapture? _windowCapture;
  private readonly IAuditLog? _audit;
  private readonly ISettingsService? _settings;
  private readonly ISensitiveDataDetector? _redactor;
  private readonly IImageDownscaler? _downscaler;
  private readonly IWindowsToolProvider? _windowsTools;
  private readonly ISpeechService? _speech;
  private readonly IRecallService? _recall;
  private readonly IActivityLog? _activity;
  private IReadOnlyList<AITool>? _guidanceTools;
  private IReadOnlyList<AITool>? _memoryTools;
  private IReadOnlyList<AITool>? _captureTools;
  private IReadOnlyList<AITool>? _recallTools;

  // A full desktop capture is over a megapixel and every image is re-sent on every model turn,
  // so the screenshot is resized before it becomes a tool result. This caps that by construction
  // so the provider transport never sees a payload it has to refuse.
  private const int ScreenshotMaxEdge = 1280;

  // Observation tools from the MCP set that the Guide mode withholds.
  private static readonly HashSet<string> GuideExcludedMcpTools = new(StringComparer.OrdinalIgnoreCase)
  {
    "ui_read",
  };

  public AgentToolset(
    McpClientManager mcp,
    IActionConfirmer confirmer,
    IGuidanceSurface? guidance = null,
    IUserMemoryStore? memory = null,
    IWindowCapture? windowCapture = null,
    IAuditLog? audit = null,
    ISettingsService? settings = null,
    ISensitiveDataDetector? redactor = null,
    IImageDownscaler? downscaler = null,
    IWindowsToolProvider? windowsTools = null,
    ISpeechService? speech = null,
    IRecallService? recall = null,
    IActivityLog? activity = null)
  {
    _mcp = mcp;
    _confirmer = confirmer;
    _guidance = guidance;
    _memory = memory;
    _windowCapture = windowCapture;
    _audit = audit;
    _settings = settings;
    _redactor = redactor;
    _downscaler = downscaler;
    _windowsTools = windowsTools;
    _speech = speech;
    _recall = recall;
    _activity = activity;
  }

  public async ValueTask<IReadOnlyList<AITool>> GetToolsAsync(
    AgentMode mode,
    CancellationToken cancellationToken = default)
  {
    // Queried on every call rather than cached, so tools from a server that connects or drops
    // later show up or vanish on the next turn.
    var mcpTools = await _mcp.GetToolsAsync(cancellationToken);
    // The extra three is only a capacity hint; the built-ins added below can exceed it and the
    // list simply grows.
    var tools = new List<AITool>(mcpTools.Count + 3);

    foreach (var mcpTool in mcpTools)
    {
      // Risk comes from the tool name alone, so the same name is classified the same way whichever
      // MCP server supplied it.
      var risk = WindowsToolPolicy.Classify(mcpTool.Name);

      if (mode == AgentMode.Guide)
      {
        // A guide only looks and talks. Observation tools never mutate; the rest are dropped.
        // Mouse and keyboard generally, not per server: whether mouse_click is there depends on
        // which of two servers answered, so a name list would be wrong the day they differ.
        if (risk == ToolRisk.ReadOnly && !GuideExcludedMcpTools.Contains(mcpTool.Name))
          tools.Add(Decorate(mcpTool, risk, confirm: false));
      }
      else
      {
        // Outside Guide mode every non-observation MCP tool asks first; observation tools are
        // still audited but never prompt.
        tools.Add(Decorate(mcpTool, risk, confirm: risk != ToolRisk.ReadOnly));
      }
    }

    // With no settings service the OCR read stays withdrawn.
    var ocrOn = _settings?.Current.OcrEnabled ?? false;
    foreach (var tool in GetGuidanceTools())
    {
      // The OCR read ships disabled until it has been measured where UI Automation is unavailable.
      // Withdrawing it here, rather than letting the guide hold the tool, means the model never
      // learns a path this build will not carry out.
      if (!ocrOn
        && tool is AIFunction function
        && string.Equals(function.Name, "read_screen_ocr", StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      // The two locator tools, and only those two, hand control to the speech loop. Every other
      // guidance tool stays the bare function below, so it cannot pause the session.
      if (mode == AgentMode.Guide
        && _guidance is not null
        && tool is AIFunction locatorFunction
        && (string.Equals(locatorFunction.Name, "highlight_element", StringComparison.OrdinalIgnoreCase)
          || string.Equals(locatorFunction.Name, "highlight_region", StringComparison.OrdinalIgnoreCase)))
      {
        // Only added in Guide mode and only when a guidance surface exists; in other modes these
        // two tools fall through as the bare functions.
        tools.Add(new PausingHighlightFunction(locatorFunction, _guidance, _speech));
        continue;
      }

      tools.Add(tool);
    }

    // Guide mode gets none of the memory, capture, Windows or recall tools, so it cannot write
    // memory or act on the system.
    if (mode != AgentMode.Guide)
    {
      tools.AddRange(GetMemoryTools());
      tools.AddRange(GetCaptureTools());

      if (_windowsTools is not null)
      {
        foreach (var tool in _windowsTools.GetTools(mode))
        {
          // Decorate every Windows tool, mutating ones with a confirmation and all of them with
          // an audit record.
          if (tool is AIFunction wf)
          {
            var risk = WindowsToolPolicy.Classify(wf.Name);
            tools.Add(Decorate(wf, risk, confirm: risk != ToolRisk.ReadOnly));
          }
          else
            tools.Add(tool);
        }
      }

      // Recall tools are all treated as state-changing and confirmed, whatever their name would
      // classify as.
      if (_recall is not null && _recall.IsRecallAvailable())
        foreach (var tool in GetRecallTools())
          tools.Add(tool is AIFunction rf ? Decorate(rf, ToolRisk.StateChanging, confirm: true) : tool);
    }

    return tools;
  }

  /// <summary>
  /// Built once on first use and reused on later turns, so every turn hands out the same wrapper
  /// instances.
  /// </summary>
  private IReadOnlyList<AITool> GetRecallTools()
    => _recall is null ? [] : _recallTools ??= RecallToolFactory.Create(_recall);

  /// <summary>
  /// Wraps one tool with every decorator that applies to it.
  /// </summary>
  private AITool Decorate(AIFunction tool, ToolRisk risk, bool confirm)
  {
    // Audit is the innermost wrapper, so it records only calls that actually reach the tool, after
    // any confirmation has been given.
    AIFunction current = tool;
    if (_audit is not null)
      current = new AuditingFunction(current, _audit, _redactor);

    // The screenshot is decorated further out so that what the model is keyed against, and what
    // its caching call pays for, is the 1280 px frame rather than the full desktop. The
    // confirmation sits outside everything, so the preview a user consents to is the actual
    // payload that will be sent, not one that changes after they have answered.
    if (tool.Name == "screenshot_control")
    {
      // Scope is applied inside the downscaler, so the image is cropped to the chosen screen
      // before it is shrunk.
      if (_settings is not null)
        current = new ScreenScopeFunction(current, _settings, _guidance);
      if (_downscaler is not null)
        current = new DownscalingFunction(current, _downscaler, ScreenshotMaxEdge);
    }

    // Outermost, so a denied call never reaches the scope, downscale or audit wrappers; the denial
    // is recorded by the confirmer itself.
    if (confirm)
      current = new ConfirmingFunction(current, _confirmer, risk, _audit, _redactor, _activity);
    return current;
  }

  private IReadOnlyList<AITool> GetGuidanceTools()
    => _guidance is null ? Array.Empty<AITool>() : _guidanceTools ??= WithAudit(GuidanceToolFactory.Create(_guidance));

  /// <summary>
  /// MemoryEnabled is read on each call, but once the list has been built it is reused unchanged
  /// when memory is enabled again.
  /// </summary>
  private IReadOnlyList<AITool> GetMemoryTools()
    => _memory is null || _settings?.Current.MemoryEnabled == false
      ? Array.Empty<AITool>()
      : _memoryTools ??= WithAudit(MemoryToolFactory.Create(_memory));

  private IReadOnlyList<AITool> GetCaptureTools()
    => _windowCapture is null ? Array.Empty<AITool>() : _captureTools ??= WithAudit(WindowCaptureToolFactory.Create(_windowCapture));

  private IReadOnlyList<AITool> WithAudit(IReadOnlyList<AITool> tools)
  {
    if (_audit is null) return tools;
    // Non-function tools cannot be wrapped and pass through unaudited.
    return tools.Select(t => t is AIFunction f ? new AuditingFunction(f, _audit, _redactor) : t).ToList();
  }
}

/// <summary>
/// Records every tool invocation and its result to the audit log.
/// </summary>
public sealed class AuditingFunction : AIFunction
{
  private readonly AIFunction _inner;
  private readonly IAuditLog _audit;
  private readonly ISensitiveDataDetector? _redactor;

  public AuditingFunction(AIFunction inner, IAuditLog audit, ISensitiveDataDetector? redactor = null)
  {
    _inner = inner;
    _audit = audit;
    _redactor = redactor;
  }

  public override string Name => _inner.Name;
  public override string Description => _inner.Description;
  public override JsonElement JsonSchema => _inner.JsonSchema;

  protected override async ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
  {
    // The preview is built before the call, so it shows the arguments as passed even if the tool
    // alters them.
    var preview = FunctionArgumentPreview.Of(arguments, _redactor);
    try
    {
      var result = await _inner.InvokeAsync(arguments, cancellationToken);
      // Recorded only after the inner call completes, so a long-running call leaves no entry until
      // it finishes.
      _audit.Record(_inner.Name, preview, "ok");
      return result;
    }
    catch (Exception ex)
    {
      // Cancellation is recorded here as an error too, then rethrown unchanged so callers see the
      // original exception.
      _audit.Record(_inner.Name, preview, "error: " + ex.Message);
      throw;
    }
  }
}

/// <summary>
/// Default <see cref="IChatClientFactory"/>: maps a provider config onto the right official SDK.
/// </summary>
public sealed class ChatClientFactory : IChatClientFactory
{
  // LM Studio inference can be slow (large models, first-load). Raise the SDK's default
  // 100-second request timeout so a slow — but legitimate — response doesn't abort the turn the
  // moment that timer fires. This applies to every OpenAI-compatible provider (incl. LM Studio).
  private static readonly TimeSpan NetworkTimeout = TimeSpan.FromMinutes(10);

  private readonly ISecretStore _secrets;
  private readonly Microsoft.Extensions.Logging.ILoggerFactory? _loggerFactory;

  public ChatClientFactory(ISecretStore secrets, Microsoft.Extensions.Logging.ILoggerFactory? loggerFactory = null)
  {
    _secrets = secrets;
    _loggerFactory = loggerFactory;
  }

  public IChatClient Create(ProviderConfig config)
  {
    IChatClient client = config.Kind switch
    {
      ProviderKind.Anthropic => CreateAnthropic(config),
      ProviderKind.OpenAI => CreateOpenAICompatible(config),
      ProviderKind.LmStudio => CreateOpenAICompatible(config),
      ProviderKind.DeepSeek => CreateOpenAICompatible(config),
      _ => throw new ArgumentOutOfRangeException(nameof(config), config.Kind, "Unknown provider."),
    };

    // Function invocation lets the loop call the MCP tools; logging surfaces turn-by-turn detail.
    var builder = client.AsBuilder().UseFunctionInvocation(loggerFactory: _loggerFactory);
    // UseFunctionInvocation was added first, so it stays outermost and logging records each
    // underlying model request within a tool loop.
    if (_loggerFactory is not null)
    {
      builder = builder.UseLogging(_loggerFactory);
    }

    return builder.Build();
  }

  private IChatClient CreateAnthropic(ProviderConfig config)
  {
    var apiKey = ResolveKey(config, required: true);
    var options = new Anthropic.Core.ClientOptions { ApiKey = apiKey };

    if (!string.IsNullOrWhiteSpace(config.BaseUrl))
    {
      options.BaseUrl = config.BaseUrl;
    }

    var anthropic = new Anthropic.AnthropicClient(options);
    // Responses are capped at 4096 output tokens.
    return anthropic.AsIChatClient(config.Model, 4096);
  }

  private IChatClient CreateOpenAICompatible(ProviderConfig config)
  {
    // LM Studio runs locally and typically needs no key, but the OpenAI-compatible SDK
    // requires a non-empty credential. Cloud OpenAI/DeepSeek must have a real key.
    var needsRealKey = config.Kind is ProviderKind.OpenAI or ProviderKind.DeepSeek;
    var apiKey = ResolveKey(config, required: needsRealKey);
    // An empty key is swapped for a placeholder because the SDK rejects an empty credential; only
    // LM Studio can reach here without a real key.
    var credential = new System.ClientModel.ApiKeyCredential(string.IsNullOrEmpty(apiKey) ? "lm-studio" : apiKey);

    var clientOptions = new global::OpenAI.OpenAIClientOptions { NetworkTimeout = NetworkTimeout };
    var endpoint = !string.IsNullOrWhiteSpace(config.BaseUrl)
      ? config.BaseUrl
      : ProviderConfig.DefaultBaseUrl(config.Kind);
    // With no configured or default endpoint, the SDK keeps its own default endpoint.
    if (!string.IsNullOrWhiteSpace(endpoint))
    {
      clientOptions.Endpoint = NormalizeOpenAiEndpoint(endpoint);
    }

    var chatClient = new global::OpenAI.OpenAIClient(credential, clientOptions).GetChatClient(config.Model);
    return chatClient.AsIChatClient();
  }

  /// <summary>
  /// Base URL for OpenAI Chat Completions and the model catalog. A bare origin means API root /v1;
  /// a URL that already carries a path is used as given.
  /// </summary>
  private static Uri NormalizeOpenAiEndpoint(string baseUrl)
  {
    // Throws UriFormatException for a relative or malformed base URL.
    var endpoint = new Uri(baseUrl.Trim(), UriKind.Absolute);
    var hasApiPath = !string.IsNullOrEmpty(endpoint.AbsolutePath) && endpoint.AbsolutePath != "/";
    return hasApiPath
      ? endpoint
      : new UriBuilder(endpoint) { Path = "/v1" }.Uri;
  }

  public static Uri ModelsEndpoint(string baseUrl)
    => new(NormalizeOpenAiEndpoint(baseUrl).AbsoluteUri.TrimEnd('/') + "/models", UriKind.Absolute);

  private string ResolveKey(ProviderConfig config, bool required)
  {
    // A key set in the provider config wins over the secret store; the store is consulted only
    // when the config key is blank.
    var key = !string.IsNullOrWhiteSpace(config.ApiKey)
      ? config.ApiKey
      : _secrets.GetApiKey(config.Kind);

    if (required && string.IsNullOrWhiteSpace(key))
    {
      throw new InvalidOperationException($"No API key configured for {config.Kind}. Set it in Settings (or the environment variable).");
    }

    // An empty string rather than null, so the caller can test it with IsNullOrEmpty.
    return key ?? string.Empty;
  }
}

/// <summary>
/// Gates a tool invocation behind the shared <see cref="IActionConfirmer"/>.
/// <see cref="ToolRisk.Destructive"/> tools always ask, ignoring the auto-approve setting.
/// </summary>
public sealed class ConfirmingFunction : AIFunction
{
  private readonly AIFunction _inner;
  private readonly IActionConfirmer _confirmer;
  private readonly ToolRisk _risk;
  private readonly IAuditLog? _audit;
  private readonly ISensitiveDataDetector? _redactor;
  private readonly IActivityLog? _activity;

  public ConfirmingFunction(AIFunction inner, IActionConfirmer confirmer, ToolRisk risk, IAuditLog? audit = null, ISensitiveDataDetector? redactor = null, IActivityLog? activity = null)
  {
    _inner = inner;
    _confirmer = confirmer;
    _risk = risk;
    _audit = audit;
    _redactor = redactor;
    _activity = activity;
  }

  public override string Name => _inner.Name;
  public override string Description => _inner.Description;
  public override JsonElement JsonSchema => _inner.JsonSchema;

  protected override async ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
  {
    var prettyArgs = FunctionArgumentPreview.Of(arguments, _redactor);
    // Destructive tools set this flag so the confirmer must prompt even when auto-approve is on.
    var alwaysConfirm = _risk == ToolRisk.Destructive;
    var description = ToolActionDescriber.Describe(_inner.Name, arguments);
    if (_redactor is not null)
      description = _redactor.Redact(description);

    var request = new ActionConfirmationRequest(
      _inner.Name,
      prettyArgs,
      _risk,
      alwaysConfirm,
      description);

    var allowed = await _confirmer.ConfirmAsync(request, cancellationToken);

    // Record the outcome alongside the call that produced it, so a denied action and
    // its lack of effect can be connected.
    var outcome = !allowed ? "denied" : _confirmer.AutoApprove && !alwaysConfirm ? "auto-approved" : "approved";
    _audit?.Record(_inner.Name, prettyArgs, outcome);

    if (!allowed)
    {
      // A declined action returns text rather than throwing, so the model reads it as the tool
      // result and stops instead of retrying.
      return "The user declined to run this action. Stop and ask how they would like to proceed.";
    }

    // The activity log records the outcome too, so a reversible-success entry can carry an undo
    // instruction. Exceptions still propagate to the model as a failed action.
    object? result;
    try
    {
      result = await _inner.InvokeAsync(arguments, cancellationToken);
    }
    catch (Exception ex) when (ex is not OperationCanceledException)
    {
      // Cancellation is not logged as a failure, since the action was abandoned rather than
      // failed.
      _activity?.Record(new ActivityEntry(DateTimeOffset.Now, description, _inner.Name, _risk, ActivityOutcome.Failed, null));
      throw;
    }
    _activity?.Record(new ActivityEntry(
      DateTimeOffset.Now,
      description,
      _inner.Name,
      _risk,
      ActivityOutcome.Ran,
      ToolActionDescriber.UndoInstructionFor(_inner.Name, arguments)));
    return result;
  }
}

/// <summary>
/// Downscales every image a tool returns so that its longest edge fits the given maximum.
/// </summary>
internal sealed class DownscalingFunction : AIFunction
{
  private readonly AIFunction _inner;
  private readonly IImageDownscaler _downscaler;
  private readonly int _maxEdge;

  public DownscalingFunction(AIFunction inner, IImageDownscaler downscaler, int maxEdge)
  {
    _inner = inner;
    _downscaler = downscaler;
    _maxEdge = maxEdge;
  }

  public override string Name => _inner.Name;
  public override string Description => _inner.Description;
  public override JsonElement JsonSchema => _inner.JsonSchema;

  protected override async ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken)
  {
    var result = await _inner.InvokeAsync(arguments, cancellationToken).ConfigureAwait(false);

    // If the result cannot be shrunk, the original is returned unchanged.
    try
    {
      // Any error while shrinking is swallowed and the full-size result goes out instead.
      return Shrink(result);
    }
    catch
    {
      return result;
    }
  }

  /// <summary>
  /// Replaces every image an image tool hands back with its downscaled form. Recognises the three
  /// shapes Microsoft.Extensions.AI tool results take: a single content, a list of them, and an
  /// IEnumerable. Other results pass through untouched.
  /// </summary>
  private object? Shrink(object? result)
  {
    if (result is AIContent single)
      return ShrinkContent(single) ?? single;

    // A mutable list is changed in place, so the inner tool's own list object ends up holding the
    // shrunk images.
    if (result is IList<AIContent> list)
    {
      for (var i = 0; i < list.Count; i++)
      {
        var shrunk = ShrinkContent(list[i]);
        if (shrunk is not null)
          list[i] = shrunk;
      }

      return list;
    }

    if (result is IEnumerable<AIContent> enumerable)
      return enumerable.Select(c => ShrinkContent(c) ?? c).ToList();

    return result;
  }

  private AIContent? ShrinkContent(AIContent content)
  {
    if (content is not DataContent data)
      return null;

    var mediaType = data.MediaType;
    // Only image data is resized; text, URIs and other media types keep their original content.
    if (mediaType is null || !mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
      return null;

    var resized = _downscaler.Downscale(data.Data, mediaType, _maxEdge);
    // The downscaler's output is always labelled JPEG, whatever the source format was; a null
    // return keeps the original image.
    return resized is null ? null : new DataContent(resized, "image/jpeg");
  }
}

internal static class FunctionArgumentPreview
{
  public static string Of(AIFunctionArguments arguments, ISensitiveDataDetector? redactor = null)
  {
    string json;
    try
    {
      json = JsonSerializer.Serialize(arguments.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
    }
    catch
    {
      // Arguments that cannot be serialized show up as an empty object rather than failing the
      // tool call.
      return "{}";
    }
    // Redaction runs over the whole JSON text, so keys as well as values can be altered.
    return redactor is null ? json : redactor.Redact(json);
  }
}
