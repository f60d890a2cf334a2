/*
 * Stores application settings as an indented JSON file at AppPaths.SettingsFile and keeps the most
 * recently loaded or saved settings in memory as Current. The constructor loads once. Load falls
 * back to fresh defaults when the file is missing, holds a JSON null or cannot be read or parsed.
 * Both loaded and default settings go through MigrateMcpServersIfEmpty before use. Save writes the
 * file and replaces Current. A small extension also maps text-size tiers to message scale factors.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace QuareVo.ChatUI.Core.Configuration;

/// <summary>Simple file-backed settings store using System.Text.Json (indented, enums as strings).</summary>
public sealed class JsonFileSettingsService : ISettingsService
{
    /// <summary>
    /// The same options are used for reading and writing, so enums saved as strings are read back
    /// correctly.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly ILogger<JsonFileSettingsService>? _logger;
    private AppSettings _current;

    public JsonFileSettingsService(ILogger<JsonFileSettingsService>? logger = null)
    {
        _logger = logger;
        // Load already sets _current, so this assignment stores the same object.
        _current = Load();
    }

    public AppSettings Current => _current;

    public AppSettings Load()
    {
        try
        {
            if (File.Exists(AppPaths.SettingsFile))
            {
                var json = File.ReadAllText(AppPaths.SettingsFile);
                // Deserialize returns null for a JSON null literal, which takes the default path
                // below.
                var loaded = JsonSerializer.Deserialize<AppSettings>(json, Options);
                if (loaded is not null)
                {
                    loaded.MigrateMcpServersIfEmpty();
                    _current = loaded;
                    return loaded;
                }
            }
        }
        catch (Exception ex)
        {
            // Only exceptions are logged. A missing file or a null result falls back to defaults
            // silently.
            _logger?.LogWarning(ex, "Failed to read settings; using defaults.");
        }

        var fresh = new AppSettings();
        fresh.MigrateMcpServersIfEmpty();
        _current = fresh;
        return fresh;
    }

    public void Save(AppSettings settings)
    {
        // The settings folder is created first so the write does not fail on a first run. If the
        // write throws, _current keeps its old value.
        AppPaths.EnsureRoot();
        var json = JsonSerializer.Serialize(settings, Options);
        File.WriteAllText(AppPaths.SettingsFile, json);
        // Current now holds the caller's own instance.
        _current = settings;
    }
}

/// <summary>Maps the user-selected text-size tier to the rendered-message scale factor.</summary>
public static class UiTextSizeExtensions
{
    /// <summary>
    /// Chat-message scale multiplier for the tier. Deliberately coarse (12pt
    /// base): Large=15pt, Larger=18pt, Largest=21pt.
    /// </summary>
    public static double Scale(this UiTextSize size) => size switch
    {
        UiTextSize.Large => 1.25,
        UiTextSize.Larger => 1.5,
        UiTextSize.Largest => 1.75,
        _ => 1.0,
    };
}
