namespace QuareVo.ChatUI.Core.Speech;

/// <summary>Speaks assistant responses aloud, toggleable.</summary>
public interface ISpeechService
{
    bool IsEnabled { get; set; }

    /// <summary>Installed voices, one full description per entry.</summary>
    IReadOnlyList<string> AvailableVoices { get; }

    /// <summary>The selected voice's description, or empty for the default voice.</summary>
    string SelectedVoice { get; set; }

    /// <summary>
    /// Speech can be queued behind earlier text, so returning from Speak does not mean playback
    /// finished; await WaitForIdleAsync for that.
    /// </summary>
    void Speak(string text);

    void Stop();

    /// <summary>
    /// Resolves once any queued/in-progress speech has finished.
    /// </summary>
    Task WaitForIdleAsync(CancellationToken cancellationToken = default);
}
