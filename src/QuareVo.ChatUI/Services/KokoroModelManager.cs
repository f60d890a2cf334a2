namespace QuareVo.ChatUI.Services;

using System.Collections.Concurrent;
using System.Net.Http;
using QuareVo.ChatUI.Core.Configuration;
using KokoroSharp;
using Microsoft.ML.OnnxRuntime;

/// <summary>
/// Downloads Kokoro quantizations into the shared <c>models/tts</c> folder, all from
/// the one maintained release. <see cref="ValidateAsync"/> checks that a downloaded
/// model opens as an ONNX session with the expected token input.
/// </summary>
public sealed class KokoroModelManager : ITtsModelManager, IDisposable
{
    private const string BaseUrl = "https://github.com/taylorchu/kokoro-onnx/releases/download/v0.2.0/";

    /// <summary>
    /// Legacy model filenames; deleted whenever a variant is downloaded.
    /// </summary>
    private static readonly string[] LegacyFiles = { "model.onnx", "model_fp16.onnx", "model_q8f16.onnx" };

    /// <summary>
    /// An infinite timeout keeps large model downloads from being cut off by the default HttpClient
    /// limit; only the cancellation token stops them.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    private readonly object _loadLock = new();
    private readonly ConcurrentDictionary<string, bool> _usable = new();

    public IReadOnlyList<TtsModelVariant> Variants { get; } = new[]
    {
        new TtsModelVariant("int8", "kokoro-quant-convinteger.onnx",
            BaseUrl + "kokoro-quant-convinteger.onnx", 92, "Compact — int8 (~92 MB)"),
        new TtsModelVariant("fp16", "kokoro-quant.onnx",
            BaseUrl + "kokoro-quant.onnx", 178, "Balanced — fp16 (~178 MB)"),
        new TtsModelVariant("fp32", "kokoro.onnx",
            BaseUrl + "kokoro.onnx", 326, "Full quality — fp32 (~326 MB)"),
    };

    private KokoroTTS? _loaded;
    private string? _loadedVariant;

    public TtsModelVariant Resolve(string variantId) =>
        Variants.FirstOrDefault(v => string.Equals(v.Id, variantId, StringComparison.OrdinalIgnoreCase))
            ?? Variants.First(v => v.Id == "fp16");

    public bool IsInstalled(string variantId) => File.Exists(FilePath(Resolve(variantId)));

    /// <summary>
    /// True while the variant is installed and hasn't failed its startup self-test;
    /// an unprobed variant counts as usable until <see cref="ValidateAsync"/> says otherwise.
    /// </summary>
    public bool IsUsable(string variantId)
    {
        var id = Resolve(variantId).Id;
        // A variant that has never been validated defaults to usable, so only an explicit failure
        // hides an installed model.
        return IsInstalled(id) && _usable.GetValueOrDefault(id, true);
    }

    public void MarkUnusable(string variantId) => _usable[Resolve(variantId).Id] = false;

    /// <summary>
    /// Confirms the variant can be opened: loads a session and checks for the token
    /// input, caching the result via <see cref="IsUsable"/>.
    /// </summary>
    public async Task<bool> ValidateAsync(TtsModelVariant variant, CancellationToken ct)
    {
        var path = FilePath(variant);
        var usable = await Task.Run(() =>
        {
            try
            {
                using var session = new InferenceSession(path);
                return session.InputMetadata.ContainsKey("tokens");
            }
            catch
            {
                return false;
            }
        }, ct);

        // The result is cached under the variant's own id, overwriting any earlier MarkUnusable
        // entry.
        _usable[variant.Id] = usable;
        return usable;
    }

    public async Task DownloadAsync(TtsModelVariant variant, IProgress<double> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(AppPaths.TtsModelsDirectory);
        RemoveLegacyModels();

        var dest = FilePath(variant);
        // Writing to a .tmp file first means a cancelled or failed download never leaves a partial
        // file at the final path that IsInstalled would count as installed.
        var tmp = dest + ".tmp";

        try
        {
            using var response = await _http.GetAsync(variant.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // Without a Content-Length header the variant's approximate size stands in as the
            // total, so progress can be off and is clamped below; for example, 178 MB gives 178 *
            // 1024 * 1024 = 186,646,528 bytes.
            var total = response.Content.Headers.ContentLength ?? variant.ApproxMb * 1024L * 1024L;

            await using (var source = await response.Content.ReadAsStreamAsync(ct))
            {
                await using var file = File.Create(tmp);
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    received += read;
                    progress.Report(Math.Clamp(received / (double)total, 0, 1));
                }
            }

            // File.Move does not overwrite here, so an existing model is deleted before the
            // finished download takes its place.
            if (File.Exists(dest))
            {
                File.Delete(dest);
            }
            File.Move(tmp, dest);
            progress.Report(1);
        }
        catch
        {
            TryDelete(tmp);
            throw;
        }
    }

    /// <summary>
    /// Loads the selected model, reusing the loaded one while the variant is unchanged
    /// and releasing it when another variant is loaded.
    /// </summary>
    public KokoroTTS Load(string variantId)
    {
        var variant = Resolve(variantId);
        // The lock keeps two callers from loading or disposing the shared model at the same time.
        lock (_loadLock)
        {
            if (_loaded is not null && string.Equals(_loadedVariant, variant.Id, StringComparison.OrdinalIgnoreCase))
            {
                return _loaded;
            }

            // The previous model is released before the new one loads, so only one model is held
            // in memory.
            _loaded?.Dispose();
            _loaded = null;
            _loaded = KokoroTTS.LoadModel(FilePath(variant));
            _loadedVariant = variant.Id;
            return _loaded;
        }
    }

    private static string FilePath(TtsModelVariant variant) =>
        Path.Combine(AppPaths.TtsModelsDirectory, variant.FileName);

    private static void RemoveLegacyModels()
    {
        foreach (var legacy in LegacyFiles)
        {
            TryDelete(Path.Combine(AppPaths.TtsModelsDirectory, legacy));
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cleanup only.
        }
    }

    public void Dispose()
    {
        _loaded?.Dispose();
        _http.Dispose();
    }
}
