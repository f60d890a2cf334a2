/*
 * Finds an eSpeak NG directory, points KokoroSharp's Tokenizer at it and adds it to this process's
 * PATH. IsAvailable holds the result of the last Configure. InstallAsync downloads the installer
 * to a temp file while reporting progress, runs msiexec and waits for it to exit. It then calls
 * Configure, so success means the files can now be found, not that msiexec exited cleanly.
 */
using System.Diagnostics;
using System.IO;
using KokoroSharp.Processing;

namespace QuareVo.ChatUI.Services;

/// <summary>Locates, downloads and installs eSpeak NG — the tool KokoroSharp shells out to for phonemization.</summary>
public sealed class EspeakService : IEspeakService
{
    /// <summary>eSpeak NG's own installer, from the latest release.</summary>
    private const string MsiUrl = "https://github.com/espeak-ng/espeak-ng/releases/latest/download/espeak-ng.msi";

    public string InstallUrl => "https://github.com/espeak-ng/espeak-ng/releases";
    public bool IsAvailable { get; private set; }

    public async Task<bool> InstallAsync(IProgress<double> progress, CancellationToken ct)
    {
        // The fixed name in the temp folder means each install overwrites the previous download.
        var msi = Path.Combine(Path.GetTempPath(), "espeak-ng-setup.msi");

        // The infinite timeout leaves the token as the only way to stop a slow download.
        using (var http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan })
        using (var response = await http.GetAsync(MsiUrl, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // When the length is unknown, 8,000,000 bytes is assumed. With that fallback,
            // 4,000,000 bytes received reports 0.5, and the clamp holds progress at 1 if the file
            // turns out larger.
            var total = response.Content.Headers.ContentLength ?? 8_000_000;
            await using var source = await response.Content.ReadAsStreamAsync(ct);
            await using var file = File.Create(msi);

            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), ct);
                received += read;
                progress.Report(Math.Clamp((double)received / total, 0, 1));
            }
        }

        // UseShellExecute starts the installer through the shell as its normal interactive setup.
        // The exit code is not read.
        var install = new ProcessStartInfo("msiexec", $"/i \"{msi}\"") { UseShellExecute = true };
        using (var process = Process.Start(install))
        {
            // If Process.Start returns null, there is no wait and Configure runs at once.
            if (process is not null) await process.WaitForExitAsync(ct);
        }

        return Configure();
    }

    /// <summary>
    /// Points KokoroSharp at our bundled copy, or at a system installation if there is one.
    /// Also puts that directory on this process's PATH so any other caller that resolves eSpeak from PATH finds it.
    /// </summary>
    public bool Configure()
    {
        var directory = Locate();

        if (directory is not null)
        {
            // Set only when a directory is found. On failure the Tokenizer keeps whatever path it
            // had before.
            Tokenizer.eSpeakNGPath = directory;
            PrependToPath(directory);
            IsAvailable = true;
        }
        else
        {
            IsAvailable = false;
        }

        return IsAvailable;
    }

    private static string? Locate()
    {
        foreach (var dir in CandidateDirs())
        {
            if (string.IsNullOrWhiteSpace(dir)) continue;
            try
            {
                // A candidate needs the espeak-ng-data folder and either the executable or the
                // amd64 DLL.
                if (!Directory.Exists(Path.Combine(dir, "espeak-ng-data"))) continue;
                if (File.Exists(Path.Combine(dir, "espeak-ng.exe"))
                    || File.Exists(Path.Combine(dir, "espeak-ng-win-amd64.dll")))
                    return dir;
            }
            catch { /* unreadable candidate — try the next */ }
        }

        return null;
    }

    private static IEnumerable<string> CandidateDirs()
    {
        // The search order is the bundled directory, then Program Files, Program Files (x86), then
        // each PATH entry; the first match wins.
        yield return Core.Configuration.AppPaths.EspeakDirectory;
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(programFiles)) yield return Path.Combine(programFiles, "eSpeak NG");
        var x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        if (!string.IsNullOrEmpty(x86)) yield return Path.Combine(x86, "eSpeak NG");

        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var segment in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            yield return segment;
    }

    private static void PrependToPath(string dir)
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        var segments = path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Trailing backslashes are ignored and case does not matter. An existing entry leaves PATH
        // unchanged, so calling Configure again does not make PATH grow.
        if (segments.Any(p => string.Equals(p.TrimEnd('\\'), dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
            return;

        // Changes only this process's environment, not the user's or the system's.
        Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
    }
}
