namespace QuareVo.ChatUI.Core.Configuration;

/// <summary>Where the app keeps its files: one folder under the user's local app data.</summary>
public static class AppPaths
{
    /// <summary>
    /// Reading this never creates the folder; EnsureRoot does.
    /// </summary>
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuareVo");

    public static string SettingsFile => Path.Combine(Root, "settings.json");

    public static string MemoryDbFile => Path.Combine(Root, "memory.db");

    public static string SecretsFile => Path.Combine(Root, "secrets.bin");

    public static string CloudTokensFile => Path.Combine(Root, "cloud-tokens.bin");

    public static string AuditLogFile => Path.Combine(Root, "audit.log");

    public static string HistoryDirectory => Path.Combine(Root, "history");

    public static string EspeakDirectory => Path.Combine(Root, "espeak-ng");

    /// <summary>The shared models/tts folder.</summary>
    public static string TtsModelsDirectory => Path.Combine(Root, "models", "tts");

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so calling this repeatedly is
    /// harmless.
    /// </summary>
    public static void EnsureRoot() => Directory.CreateDirectory(Root);
}
