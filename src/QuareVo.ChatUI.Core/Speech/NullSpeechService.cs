namespace QuareVo.ChatUI.Core.Speech;

/// <summary>No-op speech service, used for tests and on unsupported platforms.</summary>
public sealed class NullSpeechService : ISpeechService
{
    /// <summary>
    /// Values set here are kept but affect nothing; Speak and Stop ignore them.
    /// </summary>
    public bool IsEnabled { get; set; }

    public IReadOnlyList<string> AvailableVoices { get; } = Array.Empty<string>();

    public string? SelectedVoice { get; set; }

    public void Speak(string text)
    {
    }

    public void Stop()
    {
    }

    public Task WaitForIdleAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
}

/// <summary>No-op capture service, used for tests and on unsupported platforms.</summary>
public sealed class NullSpeechToTextService : ISpeechToTextService
{
    public bool IsListening => false;

    /// <summary>
    /// Always completes immediately with an empty string, so callers must treat empty as "nothing
    /// heard".
    /// </summary>
    public Task<string> ListenAsync(CancellationToken cancellationToken = default) => Task.FromResult(string.Empty);

    public void Stop()
    {
    }
}
