/*
 * Backs the settings window. The constructor copies stored settings, stored keys and service state
 * into bindable fields; the user edits them through bindings and commands; Save writes everything
 * back as one new settings object, then applies the theme, text size, voice and tool-server
 * changes. Side commands test a local model server over HTTP, download and check the neural voice
 * model, install or recheck the speech engine, preview a voice, and sign in or out of the cloud
 * account. Account and cloud-auth events are subscribed in the constructor and marshalled to the
 * UI dispatcher. Close removes both subscriptions and raises RequestClose, and every command that
 * ends the window goes through it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuareVo.ChatUI.Core.Agent;
using QuareVo.ChatUI.Core.Cloud;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Mcp;
using QuareVo.ChatUI.Core.Speech;
using QuareVo.ChatUI.Services;

namespace QuareVo.ChatUI.ViewModels;

/// <summary>Backing for the Settings window.</summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Injected services are only held here. _main is used solely to hand off the agent-driven
    /// install task.
    /// </summary>
    private readonly ISettingsService _settings;
    private readonly ISecretStore _secrets;
    private readonly ISpeechService _speech;
    private readonly McpClientManager _mcp;
    private readonly ThemeManager _theme;
    private readonly UiScaleManager _uiScale;
    private readonly ICloudAuthService _cloudAuth;
    private readonly CloudOptions _cloudOptions;
    private readonly IAccountService _account;
    private readonly ITtsModelManager _ttsModels;
    private readonly INeuralVoicePreview _voicePreview;
    private readonly IEspeakService _espeak;
    private readonly MainViewModel _main;

    /// <summary>The screens the model can capture, as shown in the dropdown.</summary>
    public IReadOnlyList<string> ScreenshotScreens { get; } = [ScreenPrimary, ScreenSecondary, ScreenAll];

    /// <summary>
    /// These labels are both the dropdown text and the keys that LabelForScreen and ScreenFromLabel
    /// match on. Editing one string changes what Save maps it to, unless the matching switch arm is
    /// edited as well.
    /// </summary>
    private const string ScreenPrimary = "Primary screen";
    private const string ScreenSecondary = "Secondary screen";
    private const string ScreenAll = "All monitors";

    /// <summary>The model size offered for the neural voice.</summary>
    public IReadOnlyList<TtsModelVariant> NeuralVariants => _ttsModels.Variants;

    /// <summary>The preset neural voices, as shown in the picker.</summary>
    public IReadOnlyList<NeuralVoiceOption> NeuralVoices { get; } =
    [
        new("bm_george", "George — British male"),
        new("bm_lewis", "Lewis — British male"),
        new("bm_fable", "Fable — British male"),
        new("bm_daniel", "Daniel — British male"),
        new("bf_emma", "Emma — British female"),
        new("bf_isabella", "Isabella — British female"),
        new("bf_alice", "Alice — British female"),
        new("bf_lily", "Lily — British female"),
        new("am_michael", "Michael — US male"),
        new("am_onyx", "Onyx — US male, deep"),
        new("am_eric", "Eric — US male"),
        new("am_liam", "Liam — US male"),
        new("am_puck", "Puck — US male"),
        new("af_bella", "Bella — US female, warm"),
        new("af_sarah", "Sarah — US female, clear"),
        new("af_nicole", "Nicole — US female"),
        new("af_sky", "Sky — US female"),
        new("af_heart", "Heart — US female, soft"),
    ];

    public SettingsViewModel(
        ISettingsService settings,
        ISecretStore secrets,
        ISpeechService speech,
        McpClientManager mcp,
        ThemeManager theme,
        UiScaleManager uiScale,
        ICloudAuthService cloudAuth,
        CloudOptions cloudOptions,
        IAccountService account,
        ITtsModelManager ttsModels,
        INeuralVoicePreview voicePreview,
        IEspeakService espeak,
        MainViewModel main)
    {
        _settings = settings;
        _secrets = secrets;
        _speech = speech;
        _mcp = mcp;
        _theme = theme;
        _uiScale = uiScale;
        _cloudAuth = cloudAuth;
        _cloudOptions = cloudOptions;
        _account = account;
        _ttsModels = ttsModels;
        _voicePreview = voicePreview;
        _espeak = espeak;
        _main = main;

        // Backing fields are assigned instead of properties, so no change notifications or
        // generated On…Changed hooks fire during construction. That is why NeuralModelInstalled is
        // set explicitly below rather than through OnSelectedNeuralVariantChanged.
        var current = settings.Current;
        _selectedTheme = current.ThemeMode;
        _selectedTextSize = current.TextSize;
        _anthropicModel = current.AnthropicModel;
        _openAIModel = current.OpenAIModel;
        _lmStudioModel = current.LmStudioModel;
        _lmStudioBaseUrl = current.LmStudioBaseUrl;
        _deepSeekModel = current.DeepSeekModel;
        _visionEnabled = current.VisionEnabled;
        _desktopToolsEnabled = current.DesktopToolsEnabled;
        _fileSystemToolsEnabled = current.FileSystemToolsEnabled;
        _systemControlToolsEnabled = current.SystemControlToolsEnabled;
        _powerShellToolEnabled = current.PowerShellToolEnabled;
        _ocrEnabled = current.OcrEnabled;
        _officeToolsEnabled = current.OfficeToolsEnabled;
        _processServiceToolsEnabled = current.ProcessServiceToolsEnabled;
        _registryEnvToolsEnabled = current.RegistryEnvToolsEnabled;
        _notificationMediaToolsEnabled = current.NotificationMediaToolsEnabled;
        // Any enum value other than Secondary or AllMonitors shows as the primary-screen label.
        _selectedScreenshotScreen = LabelForScreen(current.ScreenshotScreen);
        _speakByDefault = current.SpeakResponses;

        foreach (var server in current.McpServers)
        {
            McpServers.Add(new McpServerRowViewModel(server));
        }

        Voices = speech.AvailableVoices;
        // A stored voice name wins. A null one falls back to whatever the speech service currently
        // has selected.
        _selectedVoice = current.VoiceName ?? speech.SelectedVoice;

        _isPremium = account.IsPremium;

        // The voice engine and model downloads are separate. Keep the standard voice as the fail-safe
        // path whenever either the engine or the selected model isn't available.
        _espeakAvailable = espeak.Configure();
        _useNeuralVoice = current.UseNeuralTts;
        _acceptedTtsLicense = current.AcceptedNeuralTtsLicense;
        _selectedNeuralVariant = ttsModels.Resolve(current.NeuralModelVariant);
        _neuralModelInstalled = ttsModels.IsInstalled(current.NeuralModelVariant);
        // With no stored id, the default matches the first entry in NeuralVoices.
        _selectedNeuralVoice = current.NeuralVoiceId ?? "bm_george";
        // A non-positive stored speed is treated as unset. For example, 0 or -1 becomes 1.0, while
        // 1.25 is kept.
        _neuralVoiceSpeed = current.NeuralVoiceSpeed <= 0 ? 1.0 : current.NeuralVoiceSpeed;
        // The subscription is made before the refresh starts, so a change raised by that refresh
        // reaches OnAccountChanged. It is removed in Close.
        _account.Changed += OnAccountChanged;

        // Refresh the quota on open rather than relying on a number cached from earlier.
        _ = _account.RefreshAsync();

        // A missing key becomes an empty string, so the key text boxes never bind to null.
        _anthropicKey = secrets.GetApiKey(ProviderKind.Anthropic) ?? string.Empty;
        _openAIKey = secrets.GetApiKey(ProviderKind.OpenAI) ?? string.Empty;
        _deepSeekKey = secrets.GetApiKey(ProviderKind.DeepSeek) ?? string.Empty;
        // Only the Subscription source ticks the box. Any other stored source shows as using the
        // user's own key.
        _anthropicUseSubscription = current.AnthropicSource == ProviderSource.Subscription;
        _openAIUseSubscription = current.OpenAISource == ProviderSource.Subscription;
        _deepSeekUseSubscription = current.DeepSeekSource == ProviderSource.Subscription;

        // RefreshCloudStatus runs once here so the status text is filled before any state event
        // arrives.
        _cloudAuth.StateChanged += OnCloudStateChanged;
        RefreshCloudStatus();
    }

    /// <summary>Raised when the window asks to close.</summary>
    public event EventHandler? RequestClose;

    /// <summary>The available colour themes.</summary>
    public IReadOnlyList<AppTheme> Themes { get; } = Enum.GetValues<AppTheme>();

    /// <summary>The whole-application text sizes.</summary>
    public IReadOnlyList<UiTextSize> TextSizes { get; } = Enum.GetValues<UiTextSize>();

    /// <summary>Manages the connected MCP servers.</summary>
    public ObservableCollection<McpServerRowViewModel> McpServers { get; } = new();

    [ObservableProperty] private string _anthropicKey;
    [ObservableProperty] private string _openAIKey;
    [ObservableProperty] private string _anthropicModel;
    [ObservableProperty] private string _openAIModel;
    [ObservableProperty] private string _lmStudioModel;
    [ObservableProperty] private string _lmStudioBaseUrl;
    [ObservableProperty] private string _deepSeekKey;
    [ObservableProperty] private string _deepSeekModel;
    [ObservableProperty] private bool _visionEnabled;
    [ObservableProperty] private bool _desktopToolsEnabled;
    [ObservableProperty] private bool _fileSystemToolsEnabled;
    [ObservableProperty] private bool _systemControlToolsEnabled;
    [ObservableProperty] private bool _powerShellToolEnabled;
    [ObservableProperty] private bool _ocrEnabled;
    [ObservableProperty] private bool _officeToolsEnabled;
    [ObservableProperty] private bool _processServiceToolsEnabled;
    [ObservableProperty] private bool _registryEnvToolsEnabled;
    [ObservableProperty] private bool _notificationMediaToolsEnabled;
    [ObservableProperty] private string _selectedScreenshotScreen;
    [ObservableProperty] private bool _speakByDefault;
    [ObservableProperty] private string? _selectedVoice;
    [ObservableProperty] private AppTheme _selectedTheme;
    [ObservableProperty] private UiTextSize _selectedTextSize;
    [ObservableProperty] private bool _isPremium;

    /// <summary>Whether the eSpeak NG engine is available right now (re-checked on start and on "I've installed it").</summary>
    [ObservableProperty] private bool _espeakAvailable;
    /// <summary>
    /// Re-evaluates InstallEspeakForMeCommand whenever this flag flips, so the button disables
    /// while an install is running and a second install can't start.
    /// </summary>
    [NotifyCanExecuteChangedFor(nameof(InstallEspeakForMeCommand))]
    [ObservableProperty] private bool _espeakInstalling;
    [ObservableProperty] private string? _espeakStatus;
    [ObservableProperty] private bool _useNeuralVoice;
    [ObservableProperty] private string _selectedNeuralVoice;
    [ObservableProperty] private double _neuralVoiceSpeed = 1.0;
    /// <summary>
    /// Each of the four inputs re-raises CanDownloadNeuralModel, so a binding to it updates. For
    /// example, licence accepted, not downloading, a variant chosen and not installed gives true;
    /// ticking any one the other way gives false.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanDownloadNeuralModel))]
    [ObservableProperty] private TtsModelVariant? _selectedNeuralVariant;
    [NotifyPropertyChangedFor(nameof(CanDownloadNeuralModel))]
    [ObservableProperty] private bool _acceptedTtsLicense;
    [NotifyPropertyChangedFor(nameof(CanDownloadNeuralModel))]
    [ObservableProperty] private bool _neuralModelInstalled;
    [NotifyPropertyChangedFor(nameof(CanDownloadNeuralModel))]
    [ObservableProperty] private bool _ttsDownloading;
    [ObservableProperty] private int _ttsDownloadProgress;
    [ObservableProperty] private string? _ttsDownloadStatus;
    [ObservableProperty] private bool _anthropicUseSubscription;
    [ObservableProperty] private bool _openAIUseSubscription;
    [ObservableProperty] private bool _deepSeekUseSubscription;
    [ObservableProperty] private bool _isSignedIn;
    [ObservableProperty] private string _cloudStatus = string.Empty;
    [ObservableProperty] private bool _cloudBusy;
    [ObservableProperty] private string? _lmStudioStatus;

    /// <summary>Whether the accepted model can be downloaded now.</summary>
    public bool CanDownloadNeuralModel =>
        AcceptedTtsLicense && !TtsDownloading && SelectedNeuralVariant is not null && !NeuralModelInstalled;

    /// <summary>
    /// Runs when the user picks another model size. It re-queries install state for that variant (a
    /// null variant counts as not installed) and clears the status left from the previous variant.
    /// </summary>
    partial void OnSelectedNeuralVariantChanged(TtsModelVariant? value)
    {
        NeuralModelInstalled = value is not null && _ttsModels.IsInstalled(value.Id);
        TtsDownloadStatus = null;
    }

    /// <summary>The available SAPI voices.</summary>
    public IReadOnlyList<string> Voices { get; }

    /// <summary>
    /// Account events may arrive off the UI thread, so the update is posted to the dispatcher. With
    /// no application dispatcher, or when already on it, the property is set directly.
    /// </summary>
    private void OnAccountChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => IsPremium = _account.IsPremium);
            return;
        }

        IsPremium = _account.IsPremium;
    }

    [RelayCommand]
    private void Save()
    {
        // Keys go to the secret store, separately from the settings object. All three are written
        // each time, whatever their value.
        _secrets.SetApiKey(ProviderKind.Anthropic, AnthropicKey);
        _secrets.SetApiKey(ProviderKind.OpenAI, OpenAIKey);
        _secrets.SetApiKey(ProviderKind.DeepSeek, DeepSeekKey);

        // Builds a full new settings object from the fields. MemoryEnabled has no control in this
        // window, so it is carried over from the current settings. A null variant is saved as the
        // manager's resolved default id.
        _settings.Save(new AppSettings
        {
            AnthropicModel = AnthropicModel,
            OpenAIModel = OpenAIModel,
            LmStudioModel = LmStudioModel,
            LmStudioBaseUrl = LmStudioBaseUrl,
            DeepSeekModel = DeepSeekModel,
            VisionEnabled = VisionEnabled,
            DesktopToolsEnabled = DesktopToolsEnabled,
            FileSystemToolsEnabled = FileSystemToolsEnabled,
            SystemControlToolsEnabled = SystemControlToolsEnabled,
            PowerShellToolEnabled = PowerShellToolEnabled,
            OcrEnabled = OcrEnabled,
            OfficeToolsEnabled = OfficeToolsEnabled,
            ProcessServiceToolsEnabled = ProcessServiceToolsEnabled,
            RegistryEnvToolsEnabled = RegistryEnvToolsEnabled,
            NotificationMediaToolsEnabled = NotificationMediaToolsEnabled,
            ScreenshotScreen = ScreenFromLabel(SelectedScreenshotScreen),
            McpServers = McpServers.Select(r => r.ToSettings()).ToList(),
            MemoryEnabled = _settings.Current.MemoryEnabled,
            SpeakResponses = SpeakByDefault,
            VoiceName = SelectedVoice,
            ThemeMode = SelectedTheme,
            TextSize = SelectedTextSize,
            AnthropicSource = AnthropicUseSubscription ? ProviderSource.Subscription : ProviderSource.OwnKey,
            OpenAISource = OpenAIUseSubscription ? ProviderSource.Subscription : ProviderSource.OwnKey,
            DeepSeekSource = DeepSeekUseSubscription ? ProviderSource.Subscription : ProviderSource.OwnKey,
            UseNeuralTts = UseNeuralVoice,
            NeuralVoiceId = SelectedNeuralVoice,
            NeuralVoiceSpeed = NeuralVoiceSpeed,
            NeuralModelVariant = (SelectedNeuralVariant ?? _ttsModels.Resolve(null)).Id,
            AcceptedNeuralTtsLicense = AcceptedTtsLicense,
        });

        // Theme and text size are applied only on Save; changing the dropdowns alone doesn't
        // restyle the app.
        _theme.Apply(SelectedTheme);
        _uiScale.Apply(SelectedTextSize);

        // A blank voice selection leaves the speech service's current voice unchanged.
        if (!string.IsNullOrWhiteSpace(SelectedVoice))
        {
            _speech.SelectedVoice = SelectedVoice;
        }

        // Server configs are read from the settings service after the save above. The reconfigure
        // task is not awaited, so the window closes without waiting for servers to restart.
        _ = _mcp.ReconfigureAsync(_settings.Current.ToMcpServerConfigs());
        Close();
    }

    [RelayCommand]
    private async Task TestLmStudioAsync()
    {
        // A blank field tests the provider's default base URL. Otherwise the entered URL is
        // trimmed before use.
        var raw = string.IsNullOrWhiteSpace(LmStudioBaseUrl)
            ? ProviderConfig.DefaultBaseUrl(ProviderKind.LmStudio)
            : LmStudioBaseUrl.Trim();

        Uri endpoint;
        try
        {
            // Any exception while building the models endpoint is reported as an invalid URL, and
            // no request is sent.
            endpoint = ChatClientFactory.ModelsEndpoint(raw);
        }
        catch
        {
            LmStudioStatus = "✖ That doesn't look like a valid URL (expected e.g. http://192.168.1.50:1234).";
            return;
        }

        LmStudioStatus = $"Connecting to {endpoint.Host}:{endpoint.Port}…";

        try
        {
            // A fresh client is created and disposed for each test. Its 10-second timeout surfaces
            // as a TaskCanceledException, handled below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var response = await http.GetAsync(endpoint);

            // A non-success status still proves the host answered, so the message reports the code
            // and reason instead of a connection failure.
            if (!response.IsSuccessStatusCode)
            {
                LmStudioStatus = $"✖ Reached the server but it returned {(int)response.StatusCode} ({response.ReasonPhrase}).";
                return;
            }

            // OpenAI-compatible servers return { "data": [ { "id": "…" }, … ] }.
            var models = ParseModelIds(await response.Content.ReadAsStringAsync());
            // At most five ids are listed. For example, 7 models shows "7 model(s) available: a,
            // b, c, d, e, …". An unparseable body yields zero ids and the "no model is loaded"
            // message.
            LmStudioStatus = models.Count > 0
                ? $"✔ Connected — {models.Count} model(s) available: {string.Join(", ", models.Take(5))}{(models.Count > 5 ? ", …" : string.Empty)}"
                : "✔ Connected — the server is up, but no model is loaded. Load one in LM Studio.";
        }
        catch (TaskCanceledException)
        {
            // This handler must stay ahead of the general Exception catch, because a timeout is
            // not an HttpRequestException and would otherwise get the generic text.
            LmStudioStatus = "✖ Timed out. Check the IP/port, the firewall, and that LM Studio's 'Serve on local network' is on.";
        }
        catch (HttpRequestException ex)
        {
            LmStudioStatus = $"✖ Couldn't reach it: {ex.Message}";
        }
        catch (Exception ex)
        {
            LmStudioStatus = $"✖ {ex.Message}";
        }
    }

    /// <summary>
    /// Collects the string "id" of each element of the top-level "data" array. Any parse error, or
    /// a body of another shape, returns an empty list.
    /// </summary>
    private static List<string> ParseModelIds(string json)
    {
        var ids = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in data.EnumerateArray())
                {
                    // Elements without an id, or whose id isn't a string, are skipped rather than
                    // failing the whole list.
                    if (item.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.String)
                    {
                        ids.Add(id.GetString()!);
                    }
                }
            }
        }
        catch
        {
            // Not JSON, or an unexpected shape — treat it as no models.
        }

        return ids;
    }

    [RelayCommand]
    private async Task DownloadNeuralModelAsync()
    {
        // The command has no CanExecute guard, so the licence is checked here as well.
        if (!AcceptedTtsLicense)
        {
            TtsDownloadStatus = "Please accept the third-party licences first.";
            return;
        }

        // Falls back to the manager's default variant when none is selected, matching what Save
        // stores.
        var variant = SelectedNeuralVariant ?? _ttsModels.Resolve(null);
        TtsDownloading = true;
        TtsDownloadProgress = 0;
        TtsDownloadStatus = $"Downloading {variant.Label}…";

        try
        {
            // Progress arrives as a fraction and is shown as a rounded percentage; for example,
            // 0.456 becomes 46. Progress<T> posts to the context captured when it is constructed,
            // here the UI thread.
            var progress = new Progress<double>(p => TtsDownloadProgress = (int)Math.Round(p * 100));
            await _ttsModels.DownloadAsync(variant, progress, CancellationToken.None);

            TtsDownloadStatus = "Verifying the voice model…";
            var valid = await _ttsModels.ValidateAsync(variant, CancellationToken.None);
            // Installed state is read from the manager, not taken from the validation result, so
            // the two can differ.
            NeuralModelInstalled = _ttsModels.IsInstalled(variant.Id);
            TtsDownloadStatus = valid
                ? "✔ Voice model ready — tick 'Use the neural voice' and Save to switch to it."
                : "✖ The downloaded model isn't compatible, so the standard voice will be used. Try a different size.";
        }
        catch (Exception ex)
        {
            // After a failure, install state is re-read so the download button reflects whatever
            // the manager now reports.
            NeuralModelInstalled = _ttsModels.IsInstalled(variant.Id);
            TtsDownloadStatus = $"✖ Download failed: {ex.Message}";
        }
        finally
        {
            // Cleared in finally, so a throwing download still re-enables the download button
            // through CanDownloadNeuralModel.
            TtsDownloading = false;
        }
    }

    /// <summary>Opens the eSpeak NG download page.</summary>
    [RelayCommand]
    private void GetEspeak()
    {
        try
        {
            // Shell execution opens the URL with the system's default handler. If that throws, the
            // URL is shown as text instead.
            Process.Start(new ProcessStartInfo(_espeak.InstallUrl) { UseShellExecute = true });
        }
        catch
        {
            TtsDownloadStatus = $"Couldn't open the browser. Visit {_espeak.InstallUrl} to install eSpeak NG.";
        }
    }

    /// <summary>Re-checks whether eSpeak NG is installed — run it again once the installer has finished.</summary>
    [RelayCommand]
    private void RecheckEspeak() => EspeakAvailable = _espeak.Configure();

    /// <summary>Closes Settings and hands the job to Jeeves, who already has the PowerShell tool — so the model drives
    /// the install itself instead of reading instructions the user has to follow. The installer's own
    /// elevation prompt still appears, but that's the system asking for the one thing that can't be automated.</summary>
    [RelayCommand]
    private void LetJeevesInstallEspeak()
    {
        // Hands a fixed instruction to the main view model's act task, then closes. Edits made in
        // this window are not saved on this path. The prompt limits the model to three PowerShell
        // steps and tells it to stop and ask if that tool is off.
        _main.RunActTask(
            """
            Install the eSpeak NG voice engine for me. Use the PowerShell tool to run these exact commands in order — don't research or improvise, just run them:

            1. Download the installer:
               Invoke-WebRequest -Uri 'https://github.com/espeak-ng/espeak-ng/releases/latest/download/espeak-ng.msi' -OutFile "$env:TEMP\espeak-ng.msi"

            2. Run the installer (a Windows UAC prompt will appear — that is expected; I'll approve it):
               Start-Process msiexec.exe -ArgumentList '/i', "$env:TEMP\espeak-ng.msi", '/passive' -Verb RunAs -Wait

            3. Verify it installed:
               Test-Path 'C:\Program Files\eSpeak NG\espeak-ng.exe'

            When step 3 returns True, tell me eSpeak NG is installed and that I should re-open Settings (so it's detected) and tick 'Use the neural voice'. If the PowerShell tool is not available to you, do NOT try any other approach — just tell me to enable 'Allow PowerShell commands' in Settings first, then ask me to run this again.
            """);
        Close();
    }

    /// <summary>
    /// Paired with the NotifyCanExecuteChangedFor on _espeakInstalling.
    /// </summary>
    private bool CanInstallEspeak => !EspeakInstalling;

    /// <summary>Lets the app run the eSpeak NG installer by itself.</summary>
    [RelayCommand(CanExecute = nameof(CanInstallEspeak))]
    private async Task InstallEspeakForMeAsync()
    {
        // Set before the first await, so the command disables at once and a double-click can't
        // start two installs.
        EspeakInstalling = true;
        EspeakStatus = "Downloading eSpeak NG…";
        try
        {
            // Percent is truncated, not rounded; for example, 0.999 shows 99%.
            var progress = new Progress<double>(p => EspeakStatus = $"Downloading eSpeak NG… {(int)(p * 100)}%");
            EspeakAvailable = await _espeak.InstallAsync(progress, CancellationToken.None);
            // A false result means the engine isn't detected yet, so the user is pointed to the
            // recheck button.
            EspeakStatus = EspeakAvailable
                ? "✔ eSpeak NG installed."
                : "Finish the installer, then click \"I've installed it\".";
        }
        catch (Exception ex)
        {
            EspeakStatus = $"✖ {ex.Message}";
            // Unattended install failed — leave the manual path as the fallback.
            EspeakAvailable = _espeak.Configure();
        }
        finally
        {
            EspeakInstalling = false;
        }
    }

    /// <summary>Speaks a sample line with the chosen voice and speed, so the user can judge it before committing.</summary>
    [RelayCommand]
    private async Task PreviewVoiceAsync()
    {
        // Values are copied before Task.Run, so the background work doesn't read bindable
        // properties from another thread.
        var voice = SelectedNeuralVoice;
        var speed = NeuralVoiceSpeed;
        // Runs off the UI thread. A false result is reported as a missing model.
        var played = await Task.Run(() => _voicePreview.TryPreview(voice, speed));
        if (!played)
        {
            TtsDownloadStatus = "Download the voice model first, then preview.";
        }
    }

    [RelayCommand]
    private async Task SignInToCloudAsync()
    {
        // CloudBusy stays true for the whole attempt and is cleared in finally, even if sign-in
        // throws.
        CloudBusy = true;
        CloudStatus = "Opening your browser to sign in…";
        try
        {
            var ok = await _cloudAuth.SignInAsync();
            // Only failure writes a message here. The signed-in text is set by RefreshCloudStatus
            // when the StateChanged handler runs.
            if (!ok)
            {
                CloudStatus = "Sign-in was cancelled or didn't complete. Please try again.";
            }
        }
        catch (Exception ex)
        {
            CloudStatus = $"Sign-in failed: {ex.Message}";
        }
        finally
        {
            CloudBusy = false;
        }
    }

    [RelayCommand]
    private async Task SignOutOfCloudAsync()
    {
        // The status is refreshed explicitly after awaiting, rather than waiting for the state
        // event.
        await _cloudAuth.SignOutAsync();
        RefreshCloudStatus();
    }

    [RelayCommand]
    private void ManageSubscription()
    {
        try
        {
            Process.Start(new ProcessStartInfo(_cloudOptions.PricingUrl) { UseShellExecute = true });
        }
        catch
        {
            CloudStatus = $"Couldn't open the browser. Visit {_cloudOptions.PricingUrl} to manage your subscription.";
        }
    }

    /// <summary>
    /// New rows start with a placeholder name and take effect only when Save runs.
    /// </summary>
    [RelayCommand]
    private void AddMcpServer() =>
        McpServers.Add(new McpServerRowViewModel(new McpServerSettings { Name = "new-server" }));

    [RelayCommand]
    private void RemoveMcpServer(McpServerRowViewModel server)
    {
        // Guards against a null command parameter from the binding.
        if (server is not null)
        {
            McpServers.Remove(server);
        }
    }

    /// <summary>
    /// Same dispatcher marshalling as OnAccountChanged, applied to the cloud status refresh.
    /// </summary>
    private void OnCloudStateChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(RefreshCloudStatus);
            return;
        }

        RefreshCloudStatus();
    }

    private void RefreshCloudStatus()
    {
        // Reads sign-in state from the auth service each time. A signed-in user with no display
        // value is shown as "your account".
        IsSignedIn = _cloudAuth.IsSignedIn;
        CloudStatus = _cloudAuth.IsSignedIn
            ? $"Signed in as {_cloudAuth.CurrentUser?.Display ?? "your account"}."
            : "Not signed in. Sign in to use cloud models through your subscription.";
    }

    /// <summary>
    /// Cancel closes without writing anything, so all edits in this window are dropped.
    /// </summary>
    [RelayCommand]
    private void Cancel() => Close();

    private void Close()
    {
        // Handlers are removed before RequestClose, so the services stop updating this view model
        // once the window closes.
        _cloudAuth.StateChanged -= OnCloudStateChanged;
        _account.Changed -= OnAccountChanged;
        RequestClose?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Inverse of ScreenFromLabel. Unknown values map to the primary-screen label, and unknown
    /// labels map back to Primary, so a round trip always lands on a valid screen.
    /// </summary>
    private static string LabelForScreen(ScreenshotScreen screen) => screen switch
    {
        ScreenshotScreen.Secondary => ScreenSecondary,
        ScreenshotScreen.AllMonitors => ScreenAll,
        _ => ScreenPrimary,
    };

    private static ScreenshotScreen ScreenFromLabel(string label) => label switch
    {
        ScreenSecondary => ScreenshotScreen.Secondary,
        ScreenAll => ScreenshotScreen.AllMonitors,
        _ => ScreenshotScreen.Primary,
    };

    /// <summary>One preset neural voice, shown in the picker.</summary>
    public sealed record NeuralVoiceOption(string Id, string Label);
}
