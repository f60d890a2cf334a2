using System.Speech.Synthesis;
using QuareVo.ChatUI.Core.Configuration;
using QuareVo.ChatUI.Core.Speech;

namespace QuareVo.ChatUI.Services;

/// <summary>
/// Reads text aloud one queued item at a time. Each item is spoken with the neural (Kokoro) voice when the
/// settings ask for it and eSpeak NG and the model are usable; otherwise, or when the neural voice fails (the
/// model is then marked unusable), with the installed Windows (SAPI) voice. Also previews neural voices for the
/// Settings window.
/// </summary>
public sealed class SpeechService : ISpeechService, INeuralVoicePreview, IDisposable
{
    /// <summary>The preset used when the settings name no neural voice; the Settings window's first preset.</summary>
    private const string DefaultNeuralVoice = "bm_george";
    private const string PreviewLine = "Hello! This is how I'll sound when I read my answers to you.";

    private readonly ISettingsService _settings;
    private readonly ITtsModelManager _models;
    private readonly IEspeakService _espeak;
    private readonly SpeechSynthesizer _sapi = new();
    private readonly object _gate = new();
    private readonly Queue<string> _queue = new();
    private TaskCompletionSource _idle = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool _speaking;
    private bool _isEnabled;
    private string _selectedVoice = string.Empty;

    public SpeechService(ISettingsService settings, ITtsModelManager models, IEspeakService espeak)
    {
        _settings = settings;
        _models = models;
        _espeak = espeak;
        _idle.SetResult();
        _sapi.SetOutputToDefaultAudioDevice();

        AvailableVoices = _sapi.GetInstalledVoices()
            .Where(v => v.Enabled)
            .Select(v => v.VoiceInfo.Description)
            .ToList();
        _isEnabled = settings.Current.SpeakResponses;
        SelectedVoice = settings.Current.VoiceName ?? string.Empty;
    }

    /// <summary>Turning speech off also stops whatever is playing or queued.</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            _isEnabled = value;
            if (!value) Stop();
        }
    }

    public IReadOnlyList<string> AvailableVoices { get; }

    /// <summary>Setting a description no installed voice has keeps the current voice.</summary>
    public string SelectedVoice
    {
        get => _selectedVoice;
        set
        {
            var voice = _sapi.GetInstalledVoices()
                .FirstOrDefault(v => v.Enabled && string.Equals(v.VoiceInfo.Description, value, StringComparison.OrdinalIgnoreCase));
            if (voice is null) return;
            _sapi.SelectVoice(voice.VoiceInfo.Name);
            _selectedVoice = voice.VoiceInfo.Description;
        }
    }

    /// <summary>Queues <paramref name="text"/> behind anything still playing; ignored while speech is off.</summary>
    public void Speak(string text)
    {
        if (!_isEnabled || string.IsNullOrWhiteSpace(text)) return;
        lock (_gate)
        {
            _queue.Enqueue(text);
            if (_speaking) return;
            _speaking = true;
            if (_idle.Task.IsCompleted) _idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        _ = Task.Run(DrainAsync);
    }

    /// <summary>Drops the queue and cuts off the Windows voice mid-sentence.</summary>
    public void Stop()
    {
        lock (_gate) _queue.Clear();
        _sapi.SpeakAsyncCancelAll();
    }

    public Task WaitForIdleAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate) return _idle.Task.WaitAsync(cancellationToken);
    }

    /// <summary>Speaks a sample line with the neural voice, cutting off other speech first.</summary>
    public bool TryPreview(string voice, double speed)
    {
        Stop();
        return TrySpeakNeural(PreviewLine, voice, speed);
    }

    public void Dispose()
    {
        Stop();
        _sapi.Dispose();
    }

    private async Task DrainAsync()
    {
        while (true)
        {
            string text;
            lock (_gate)
            {
                if (_queue.Count == 0)
                {
                    _speaking = false;
                    _idle.TrySetResult();
                    return;
                }
                text = _queue.Dequeue();
            }

            var settings = _settings.Current;
            if (settings.UseNeuralTts && TrySpeakNeural(text, settings.NeuralVoiceId ?? DefaultNeuralVoice, settings.NeuralVoiceSpeed))
                continue;
            try
            {
                await SpeakWithSapiAsync(text);
            }
            catch
            {
                // No audio device or a broken voice: skip the item rather than stall the queue.
            }
        }
    }

    /// <summary>
    /// Speaks with the Kokoro voice when eSpeak NG and the configured model are usable; false when it can't or
    /// when the engine fails, in which case the model is marked unusable so later items go straight to SAPI.
    /// </summary>
    private bool TrySpeakNeural(string text, string voice, double speed)
    {
        var variant = _settings.Current.NeuralModelVariant;
        if (!(_espeak.IsAvailable || _espeak.Configure()) || !_models.IsUsable(variant)) return false;
        try
        {
            _models.Load(variant).Speak(text, voice, (float)(speed > 0 ? speed : 1.0));
            return true;
        }
        catch
        {
            _models.MarkUnusable(variant);
            return false;
        }
    }

    /// <summary>Speaks asynchronously so <see cref="Stop"/> can cancel it; completes when the prompt ends or is cancelled.</summary>
    private Task SpeakWithSapiAsync(string text)
    {
        var prompt = new Prompt(text);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<SpeakCompletedEventArgs>? handler = null;
        handler = (_, e) =>
        {
            if (!ReferenceEquals(e.Prompt, prompt)) return;
            _sapi.SpeakCompleted -= handler;
            done.TrySetResult();
        };
        _sapi.SpeakCompleted += handler;
        _sapi.SpeakAsync(prompt);
        return done.Task;
    }
}
