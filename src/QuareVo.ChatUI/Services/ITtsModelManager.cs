using KokoroSharp;

namespace QuareVo.ChatUI.Services;

/// <summary>One downloadable quantization of the neural voice model.</summary>
public sealed record TtsModelVariant(string Id, string FileName, string Url, int ApproxMb, string Label);

/// <summary>Downloads, checks and loads the neural voice model.</summary>
public interface ITtsModelManager
{
    IReadOnlyList<TtsModelVariant> Variants { get; }

    /// <summary>The variant with this id, or the default one for an unknown or null id.</summary>
    TtsModelVariant Resolve(string? variantId);

    bool IsInstalled(string variantId);

    bool IsUsable(string variantId);

    void MarkUnusable(string variantId);

    Task<bool> ValidateAsync(TtsModelVariant variant, CancellationToken ct);

    Task DownloadAsync(TtsModelVariant variant, IProgress<double> progress, CancellationToken ct);

    KokoroTTS Load(string variantId);
}

/// <summary>Finds or installs eSpeak NG, the phonemizer the neural voice needs.</summary>
public interface IEspeakService
{
    string InstallUrl { get; }

    bool IsAvailable { get; }

    Task<bool> InstallAsync(IProgress<double> progress, CancellationToken ct);

    /// <summary>Looks for eSpeak NG again and points the engine at it; returns whether it was found.</summary>
    bool Configure();
}

/// <summary>Speaks a sample line with a neural voice, for the Settings window.</summary>
public interface INeuralVoicePreview
{
    /// <summary>False when the neural voice can't play (no engine or model).</summary>
    bool TryPreview(string voice, double speed);
}
