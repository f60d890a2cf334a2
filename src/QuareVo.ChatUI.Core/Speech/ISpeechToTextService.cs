namespace QuareVo.ChatUI.Core.Speech;

/// <summary>Captures one spoken utterance and returns it as text.</summary>
public interface ISpeechToTextService
{
    /// <summary>Listens for speech and returns the transcribed text (empty if nothing was heard).</summary>
    Task<string> ListenAsync(CancellationToken cancellationToken = default);

    /// <summary>Stops an in-progress listen.</summary>
    void Stop();

    /// <summary>
    /// True while a ListenAsync call is capturing, which is what Stop ends.
    /// </summary>
    bool IsListening { get; }
}
