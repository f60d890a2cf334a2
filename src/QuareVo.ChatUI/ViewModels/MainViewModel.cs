using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuareVo.ChatUI.Core.Agent;
using QuareVo.ChatUI.Core.Cloud;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Diagnostics;
using QuareVo.ChatUI.Core.History;
using QuareVo.ChatUI.Core.Speech;

namespace QuareVo.ChatUI.ViewModels;

/// <summary>The main panel: the conversation, the compose box and the panel's buttons.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly AgentConversation _conversation;
    private readonly ICloudProviderRouter _router;
    private readonly IChatHistoryStore _history;
    private readonly ISpeechService _speech;
    private readonly IActionConfirmer _confirmer;
    private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
    private CancellationTokenSource? _sending;
    private ChatSession? _session;

    public MainViewModel(
        AgentConversation conversation,
        ICloudProviderRouter router,
        ISettingsService settings,
        IChatHistoryStore history,
        ISpeechService speech,
        IActionConfirmer confirmer,
        IActivityLog activity)
    {
        _conversation = conversation;
        _router = router;
        _history = history;
        _speech = speech;
        _confirmer = confirmer;
        _selectedMode = conversation.Mode;
        _selectedProvider = conversation.Provider.Kind;
        _speakResponses = speech.IsEnabled = settings.Current.SpeakResponses;
        _autoApprove = confirmer.AutoApprove;
        // Tool runs are recorded on the tool loop's thread; their rows are added on the UI thread.
        activity.Recorded += (_, entry) => OnUi(() => AddNotice(Describe(entry)));
    }

    public ObservableCollection<ChatMessageViewModel> Messages { get; } = new();

    public IReadOnlyList<ProviderKind> Providers { get; } = Enum.GetValues<ProviderKind>();

    public IReadOnlyList<AgentMode> Modes { get; } = Enum.GetValues<AgentMode>();

    /// <summary>Raised when the Settings button is clicked; the app opens the window.</summary>
    public event EventHandler? SettingsRequested;

    /// <summary>Raised when the History button is clicked; the app opens the window.</summary>
    public event EventHandler? HistoryRequested;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand))]
    private string _composeText = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(StopCommand))]
    private bool _isBusy;

    [ObservableProperty] private ProviderKind _selectedProvider;
    [ObservableProperty] private AgentMode _selectedMode;
    [ObservableProperty] private bool _autoApprove;
    [ObservableProperty] private bool _speakResponses;

    partial void OnSelectedModeChanged(AgentMode value) => _conversation.Mode = value;

    partial void OnAutoApproveChanged(bool value) => _confirmer.AutoApprove = value;

    partial void OnSpeakResponsesChanged(bool value)
    {
        _speech.IsEnabled = value;
        if (!value) _speech.Stop();
    }

    private bool CanSend => !IsBusy && !string.IsNullOrWhiteSpace(ComposeText);

    [RelayCommand(CanExecute = nameof(CanSend))]
    private Task Send()
    {
        var prompt = ComposeText.Trim();
        ComposeText = string.Empty;
        return SendPromptAsync(prompt);
    }

    [RelayCommand(CanExecute = nameof(IsBusy))]
    private void Stop()
    {
        _sending?.Cancel();
        _speech.Stop();
    }

    [RelayCommand]
    private void NewChat()
    {
        Stop();
        Messages.Clear();
        _conversation.Reset();
        _session = null;
    }

    [RelayCommand]
    private void OpenSettings() => SettingsRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void OpenHistory() => HistoryRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Switches to Act mode and sends the prompt; while a reply is still running it waits in the compose box.</summary>
    public void RunActTask(string prompt)
    {
        SelectedMode = AgentMode.Act;
        ComposeText = prompt;
        if (SendCommand.CanExecute(null)) SendCommand.Execute(null);
    }

    /// <summary>Shows a saved session and gives its turns back to the model.</summary>
    public Task ReopenSessionAsync(ChatSession session)
    {
        Stop();
        Messages.Clear();
        string? prompt = null;
        foreach (var message in session.Messages)
        {
            var isUser = message.Role == "User";
            if (isUser) prompt = message.Text;
            Messages.Add(isUser
                ? new ChatMessageViewModel(ChatRoleKind.User, message.Text, createdAt: session.UpdatedAt)
                : AssistantRow(prompt ?? string.Empty, message.Text, session.UpdatedAt));
        }
        _conversation.LoadHistory(session.Messages.Select(m => (m.Role == "User", m.Text)));
        _session = session;
        return Task.CompletedTask;
    }

    /// <summary>Advances every row's "time ago" label.</summary>
    public void RefreshTimes()
    {
        foreach (var message in Messages) message.RefreshTimeAgo();
    }

    private async Task SendPromptAsync(string prompt)
    {
        Messages.Add(new ChatMessageViewModel(ChatRoleKind.User, prompt));
        var reply = AssistantRow(prompt, string.Empty, null);
        Messages.Add(reply);
        IsBusy = true;
        _sending = new CancellationTokenSource();
        var chunker = new SpeechTextChunker();
        try
        {
            _conversation.Provider = await _router.BuildAsync(SelectedProvider, _sending.Token);
            await foreach (var update in _conversation.SendAsync(prompt, _sending.Token))
            {
                if (string.IsNullOrEmpty(update.Text)) continue;
                reply.Append(update.Text);
                if (SpeakResponses)
                    foreach (var sentence in chunker.Add(update.Text)) _speech.Speak(sentence);
            }
            if (SpeakResponses && chunker.Flush() is { } rest) _speech.Speak(rest);
        }
        catch (OperationCanceledException)
        {
            AddNotice("Stopped.");
        }
        catch (Exception ex)
        {
            AddNotice("Something went wrong: " + ex.Message);
        }
        finally
        {
            _sending.Dispose();
            _sending = null;
            IsBusy = false;
        }
        await SaveSessionAsync();
    }

    private ChatMessageViewModel AssistantRow(string prompt, string text, DateTimeOffset? createdAt)
    {
        ChatMessageViewModel? row = null;
        row = new ChatMessageViewModel(ChatRoleKind.Assistant, text, () => RetryAsync(prompt, row!), createdAt);
        return row;
    }

    /// <summary>Resends the prompt of the last exchange; the conversation drops that exchange first.</summary>
    private Task RetryAsync(string prompt, ChatMessageViewModel reply)
    {
        if (IsBusy || Messages.LastOrDefault(m => m.Role == ChatRoleKind.Assistant) != reply) return Task.CompletedTask;
        _conversation.RemoveLastExchange();
        var lastUser = Messages.IndexOf(Messages.Last(m => m.Role == ChatRoleKind.User));
        while (Messages.Count > lastUser) Messages.RemoveAt(Messages.Count - 1);
        return SendPromptAsync(prompt);
    }

    private async Task SaveSessionAsync()
    {
        var turns = Messages.Where(m => m.CanCopy).Select(m => new ChatSessionMessage(m.IsUser ? "User" : "Assistant", m.Text)).ToList();
        if (turns.Count == 0) return;
        _session ??= new ChatSession { Title = Shorten(turns[0].Text) };
        _session.Messages = turns;
        _session.UpdatedAt = DateTimeOffset.Now;
        try
        {
            await _history.SaveAsync(_session);
        }
        catch (Exception ex)
        {
            AddNotice("Couldn't save this chat: " + ex.Message);
        }
    }

    private void AddNotice(string text) => Messages.Add(new ChatMessageViewModel(ChatRoleKind.Notice, text));

    private void OnUi(Action action)
    {
        if (_ui is null || SynchronizationContext.Current == _ui) action();
        else _ui.Post(_ => action(), null);
    }

    private static string Describe(ActivityEntry entry) => entry.Outcome == ActivityOutcome.Ran
        ? $"✔ {entry.Description}" + (entry.UndoInstruction is { } undo ? $"\nTo undo: {undo}" : string.Empty)
        : $"✖ {entry.Description} — it failed.";

    private static string Shorten(string text)
    {
        text = text.Replace('\n', ' ').Replace('\r', ' ').Trim();
        return text.Length <= 60 ? text : text[..57] + "…";
    }
}
