/*
 * Holds the user's settings: a model name per provider, a key source for the three hosted
 * providers, an LM Studio address, and tool-group switches. It also holds memory, voice and
 * appearance choices and the MCP server list. ModelFor, SourceFor and BaseUrlFor map a
 * ProviderKind to the matching property, so callers never switch on the kind themselves.
 * MigrateMcpServersIfEmpty seeds a default server into an empty list, and ToMcpServerConfigs
 * projects the editable McpServerSettings into McpServerConfig records.
 */
using QuareVo.ChatUI.Core.Mcp;

namespace QuareVo.ChatUI.Core.Configuration;

/// <summary>The user's settings, persisted as JSON by <see cref="JsonFileSettingsService"/>.</summary>
public sealed class AppSettings
{
    /// <summary>
    /// A freshly constructed instance starts with each provider's default model from
    /// ProviderConfig.DefaultModel.
    /// </summary>
    public string AnthropicModel { get; set; } = ProviderConfig.DefaultModel(ProviderKind.Anthropic);
    public string OpenAIModel { get; set; } = ProviderConfig.DefaultModel(ProviderKind.OpenAI);
    public string LmStudioModel { get; set; } = ProviderConfig.DefaultModel(ProviderKind.LmStudio);
    public string DeepSeekModel { get; set; } = ProviderConfig.DefaultModel(ProviderKind.DeepSeek);
    public string LmStudioBaseUrl { get; set; } = ProviderConfig.DefaultBaseUrl(ProviderKind.LmStudio)!;

    /// <summary>
    /// These start at ProviderSource's zero value; LM Studio has no source property, and SourceFor
    /// reports OwnKey for it.
    /// </summary>
    public ProviderSource AnthropicSource { get; set; }
    public ProviderSource OpenAISource { get; set; }
    public ProviderSource DeepSeekSource { get; set; }

    /// <summary>
    /// These tool-group switches have no initializer, so each starts false and stays off until
    /// enabled.
    /// </summary>
    public bool VisionEnabled { get; set; }
    public bool DesktopToolsEnabled { get; set; }
    public bool FileSystemToolsEnabled { get; set; }
    public bool SystemControlToolsEnabled { get; set; }
    /// <summary>Off until the user allows PowerShell commands.</summary>
    public bool PowerShellToolEnabled { get; set; }
    /// <summary>The OCR read ships disabled.</summary>
    public bool OcrEnabled { get; set; }
    public bool OfficeToolsEnabled { get; set; }
    public bool ProcessServiceToolsEnabled { get; set; }
    public bool RegistryEnvToolsEnabled { get; set; }
    public bool NotificationMediaToolsEnabled { get; set; }
    /// <summary>Long-term memory is on unless turned off.</summary>
    public bool MemoryEnabled { get; set; } = true;
    public ScreenshotScreen ScreenshotScreen { get; set; }

    public List<McpServerSettings> McpServers { get; set; } = [];

    public bool SpeakResponses { get; set; }
    public string? VoiceName { get; set; }
    public bool UseNeuralTts { get; set; }
    public string? NeuralVoiceId { get; set; }
    public double NeuralVoiceSpeed { get; set; } = 1.0;
    public string NeuralModelVariant { get; set; } = "fp16";
    public bool AcceptedNeuralTtsLicense { get; set; }

    public AppTheme ThemeMode { get; set; }
    public UiTextSize TextSize { get; set; }

    /// <summary>
    /// Any kind not matched above, whether LmStudio or an undefined value such as (ProviderKind)9,
    /// falls through to LmStudioModel.
    /// </summary>
    public string ModelFor(ProviderKind kind) => kind switch
    {
        ProviderKind.Anthropic => AnthropicModel,
        ProviderKind.OpenAI => OpenAIModel,
        ProviderKind.DeepSeek => DeepSeekModel,
        _ => LmStudioModel,
    };

    /// <summary>LM Studio is local, so it always uses the user's own setup.</summary>
    public ProviderSource SourceFor(ProviderKind kind) => kind switch
    {
        ProviderKind.Anthropic => AnthropicSource,
        ProviderKind.OpenAI => OpenAISource,
        ProviderKind.DeepSeek => DeepSeekSource,
        _ => ProviderSource.OwnKey,
    };

    /// <summary>Only LM Studio's address is configurable; null keeps the provider's default.</summary>
    public string? BaseUrlFor(ProviderKind kind) => kind == ProviderKind.LmStudio ? LmStudioBaseUrl : null;

    /// <summary>A first run (or a file without servers) gets the default Windows automation server.</summary>
    public void MigrateMcpServersIfEmpty()
    {
        // The early return makes repeated calls add the windows server at most once per empty
        // list; a list the user emptied is refilled on the next call.
        if (McpServers.Count > 0) return;
        McpServers.Add(new McpServerSettings
        {
            Name = "windows",
            Transport = McpTransport.Stdio,
            Command = "uvx",
            Arguments = ["windows-mcp"],
        });
    }

    /// <summary>
    /// Each config gets its own copy of Arguments through ToList, and a blank WorkingDirectory such
    /// as "  " becomes null.
    /// </summary>
    public IReadOnlyList<McpServerConfig> ToMcpServerConfigs() => McpServers
        .Select(s => new McpServerConfig(s.Name, s.Enabled, s.Transport, s.Command, s.Arguments.ToList(),
            string.IsNullOrWhiteSpace(s.WorkingDirectory) ? null : s.WorkingDirectory, s.Endpoint, s.HttpMode))
        .ToList();
}
