using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using QuareVo.ChatUI.Core.Agent;
using QuareVo.ChatUI.Core.Cloud;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Diagnostics;
using QuareVo.ChatUI.Core.History;
using QuareVo.ChatUI.Core.Mcp;
using QuareVo.ChatUI.Core.Memory;
using QuareVo.ChatUI.Services;
using QuareVo.ChatUI.ViewModels;
using QuareVo.ChatUI.WindowsTools;
using QuareVo.ChatUI.WindowsTools.Tools;
using QuareVo.Stubs.CloudSignIn;
using WindowsMCP.Net.Services;

namespace QuareVo.ChatUI;

/// <summary>The composition root: creates the real classes, joins them and shows the panel.</summary>
public partial class App : Application
{
    private McpClientManager? _mcp;
    private GatewayAccountService? _account;
    private KokoroModelManager? _ttsModels;
    private SpeechService? _speech;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Every logger made from this factory discards its output, so the tool classes below log
        // nothing.
        ILoggerFactory loggers = NullLoggerFactory.Instance;
        var settings = new JsonFileSettingsService();
        var secrets = new DpapiSecretStore();
        // Kept in a field, like the other services disposed in OnExit.
        _mcp = new McpClientManager(settings.Current.ToMcpServerConfigs());
        var factory = new ChatClientFactory(secrets);
        var detector = new SensitiveDataDetector();
        var memory = new GuardedMemoryStore(new SqliteUserMemoryStore(), detector);
        var audit = new FileAuditLog();
        var activity = new ActivityLog();
        var ocr = new WindowsOcrService();

        var windowsTools = new WindowsToolProvider(
            new Interface.DesktopService(), new Interface.FileSystemService(), new Interface.SystemControlService(), ocr,
            settings, loggers,
            new OfficeTools(loggers.CreateLogger<OfficeTools>()),
            new SystemManagementTools(loggers.CreateLogger<SystemManagementTools>()),
            new RegistryEnvTools(loggers.CreateLogger<RegistryEnvTools>()),
            new NotificationMediaTools(loggers.CreateLogger<NotificationMediaTools>(), new WpfClipboardImageService()));

        _ttsModels = new KokoroModelManager();
        var espeak = new EspeakService();
        espeak.Configure();
        _speech = new SpeechService(settings, _ttsModels, espeak);
        var confirmer = new ActionConfirmer();
        var guidance = new GuidanceSurface(ocr);

        var toolset = new AgentToolset(_mcp, confirmer, guidance, memory, new WindowCapture(), audit, settings, detector,
            new WpfImageDownscaler(), windowsTools, _speech, new WindowsRecallService(), activity);
        var conversation = new AgentConversation(factory, toolset, memory, settings, guidance);

        var cloudOptions = new CloudOptions();
        var auth = new StandInCloudAuthService(new DpapiCloudTokenStore());
        var router = new CloudProviderRouter(settings, cloudOptions, auth);
        _account = new GatewayAccountService(auth, cloudOptions);
        var history = new JsonChatHistoryStore();

        var theme = new ThemeManager();
        var uiScale = new UiScaleManager();
        // Applied before any window is created, so the panel opens with the saved theme and text
        // size.
        theme.Apply(settings.Current.ThemeMode);
        uiScale.Apply(settings.Current.TextSize);

        var main = new MainViewModel(conversation, router, settings, history, _speech, confirmer, activity);
        var window = new MainWindow(main, guidance);
        // A fresh settings window and view model are built on each request, shown modally and
        // owned by the panel.
        main.SettingsRequested += (_, _) => new SettingsWindow(new SettingsViewModel(
            settings, secrets, _speech, _mcp, theme, uiScale, auth, cloudOptions, _account, _ttsModels, _speech, espeak, main))
        { Owner = window }.ShowDialog();
        // Each request builds a new view model, so the list is loaded again every time it opens.
        main.HistoryRequested += (_, _) => new HistoryWindow(new HistoryViewModel(history, main)) { Owner = window }.ShowDialog();

        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The null checks cover an exit before OnStartup has assigned these fields.
        _speech?.Dispose();
        _account?.Dispose();
        _ttsModels?.Dispose();
        // Off the UI thread, so the MCP sessions can close without waiting on it.
        if (_mcp is { } mcp) Task.Run(() => mcp.DisposeAsync().AsTask()).GetAwaiter().GetResult();
        base.OnExit(e);
    }
}
