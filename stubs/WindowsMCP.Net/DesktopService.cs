// REPLACEMENT (working): the parts of WindowsMCP.Net's desktop service that start processes or fetch
// pages. launch_app and open_browser start real processes through the shell, run_powershell runs
// PowerShell (pwsh off Windows) and captures its output, scrape_url fetches the page and converts it
// to markdown with ReverseMarkdown. The pointer, keyboard, window and clipboard members are in
// DesktopService.Input.cs (working on Windows).
using System.Diagnostics;
using ReverseMarkdown;

namespace Interface;

public sealed partial class DesktopService : IDesktopService
{
    /// <summary>Longest markdown scrape_url returns, so one page cannot flood the conversation.</summary>
    private const int MaxScrapeChars = 20000;

    private static readonly HttpClient Http = CreateHttpClient();

    public Task<string> LaunchAppAsync(string name)
    {
        // A Start-menu shortcut whose name matches is preferred; otherwise the shell resolves the
        // name itself (PATH, App Paths).
        var target = FindStartMenuShortcut(name) ?? name;
        using var process = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        return Task.FromResult($"Launched '{name}'" + (process is null ? "." : $" (PID {process.Id})."));
    }

    public Task<string> OpenBrowserAsync(string url, string search)
    {
        string target;
        if (!string.IsNullOrWhiteSpace(url))
            target = url.Contains("://", StringComparison.Ordinal) ? url : "https://" + url;
        else if (!string.IsNullOrWhiteSpace(search))
            target = "https://www.bing.com/search?q=" + Uri.EscapeDataString(search);
        else
            throw new ArgumentException("Give a URL or a search text.");

        using var _ = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        return Task.FromResult($"Opened {target} in the default browser.");
    }

    public async Task<string> ScrapeAsync(string url, CancellationToken cancellationToken)
    {
        using var response = await Http.GetAsync(url, cancellationToken);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        var isHtml = response.Content.Headers.ContentType?.MediaType?.Contains("html", StringComparison.OrdinalIgnoreCase) ?? true;
        var markdown = isHtml ? ToMarkdown(body) : body;
        return markdown.Length <= MaxScrapeChars
            ? markdown
            : markdown[..MaxScrapeChars] + $"\n\n(cut at {MaxScrapeChars} of {markdown.Length} characters)";
    }

    public async Task<(string Output, int ExitCode)> ExecuteCommandAsync(string command, CancellationToken cancellationToken)
    {
        var psi = new ProcessStartInfo(OperatingSystem.IsWindows() ? "powershell.exe" : "pwsh")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var arg in new[] { "-NoProfile", "-NonInteractive", "-Command", command })
            psi.ArgumentList.Add(arg);

        using var process = Process.Start(psi) ?? throw new InvalidOperationException("PowerShell did not start.");
        var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            process.Kill(entireProcessTree: true);
            throw;
        }

        var output = (await stdout).TrimEnd();
        var errors = (await stderr).TrimEnd();
        return (errors.Length == 0 ? output : $"{output}\n{errors}".Trim(), process.ExitCode);
    }

    /// <summary>Converts HTML to markdown, dropping scripts and styles first.</summary>
    private static string ToMarkdown(string html)
    {
        var config = new Config();
        config.Preprocess.RemoveScripts().RemoveStyles();
        return new Converter(config).Convert(html).Trim();
    }

    private static string? FindStartMenuShortcut(string name)
    {
        foreach (var folder in new[] { Environment.SpecialFolder.StartMenu, Environment.SpecialFolder.CommonStartMenu })
        {
            var root = Environment.GetFolderPath(folder);
            if (root.Length == 0 || !Directory.Exists(root))
                continue;
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            var match = Directory.EnumerateFiles(root, "*.lnk", options)
                .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                return match;
        }

        return null;
    }

    private static HttpClient CreateHttpClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("QuareVo/1.0 (Windows assistant)");
        return client;
    }
}
