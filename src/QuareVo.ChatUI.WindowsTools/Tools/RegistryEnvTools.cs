/*
 * Exposes registry and environment-variable operations as described tool methods that return a
 * readable sentence or a JSON string instead of letting exceptions escape. Registry methods
 * resolve the hive text through OpenHive, open or create the subkey, and format names and data
 * with Label and Stringify; writes first convert the text input with Coerce. Environment methods
 * map the scope text onto EnvironmentVariableTarget through ParseScope. Access errors on registry
 * writes and deletes become an elevation hint via AdminMsg, and other failures are logged and
 * summarised by Fail. The injected logger is the only state kept between calls.
 */
using System.ComponentModel;
using System.Linq;
using System.Security;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace QuareVo.ChatUI.WindowsTools.Tools;

/// <summary>
/// Registry + environment-variable tools. Machine-wide registry hives (HKLM/HKCR/HKU) and the
/// Machine environment scope require administrator rights; the errors say so up front. HKCU and
/// process-scope environment access do not.
/// </summary>
public sealed class RegistryEnvTools(ILogger<RegistryEnvTools> logger)
{
    [Description("Read a single registry value. Hive is one of HKCU, HKLM, HKCR, HKU, HKCC.")]
    public Task<string> ReadRegistryValueAsync(
        [Description("Hive: HKCU, HKLM, HKCR, HKU, or HKCC.")] string hive,
        [Description("Key path under the hive, e.g. 'Software\\Microsoft\\Windows\\CurrentVersion'.")] string keyPath,
        [Description("Value name; empty for the key's (Default) value.")] string name = "")
    {
        try
        {
            // An unrecognised hive makes OpenHive throw ArgumentException, which the catch below
            // reports as "Couldn't read registry value: …".
            using var baseKey = OpenHive(hive);
            // Opened read-only, so reading machine hives does not need write rights; a missing key
            // yields null rather than an exception.
            using var key = baseKey.OpenSubKey(keyPath);
            if (key is null) return Task.FromResult($"Key not found: {hive}\\{keyPath}");
            // An empty name addresses the key's default value; null means the value is absent.
            // ExpandString data comes back with environment references already expanded, while the
            // kind printed below still reads ExpandString.
            var value = key.GetValue(name);
            if (value is null) return Task.FromResult($"Value '{Label(name)}' not found under {hive}\\{keyPath}.");
            // Example: default value holding "abc" gives "(Default) = abc (String)".
            return Task.FromResult($"{Label(name)} = {Stringify(value)} ({key.GetValueKind(name)})");
        }
        catch (Exception ex) { return Task.FromResult(Fail("read registry value", ex)); }
    }

    [Description("List the value names (with data) and subkeys directly under a registry key.")]
    public Task<string> ListRegistryValuesAsync(
        [Description("Hive: HKCU, HKLM, HKCR, HKU, or HKCC.")] string hive,
        [Description("Key path under the hive.")] string keyPath)
    {
        try
        {
            using var baseKey = OpenHive(hive);
            using var key = baseKey.OpenSubKey(keyPath);
            if (key is null) return Task.FromResult($"Key not found: {hive}\\{keyPath}");
            // Each name is looked up again for its data and kind; an empty name (the default
            // value) is shown as (Default) through Label.
            var values = key.GetValueNames().Select(n => new
            {
                name = Label(n), value = Stringify(key.GetValue(n)), type = key.GetValueKind(n).ToString()
            }).ToList();
            var subkeys = key.GetSubKeyNames();
            // Produces {"ok":true,"key":"HKCU\\…","values":[{name,value,type}],"subkeys":[…]};
            // subkeys are names only, one level deep.
            return Task.FromResult(JsonSerializer.Serialize(new { ok = true, key = $"{hive}\\{keyPath}", values, subkeys }));
        }
        catch (Exception ex) { return Task.FromResult(Fail("list registry values", ex)); }
    }

    [Description("Write a registry value. HKCU works; HKLM and other machine hives need administrator rights.")]
    public Task<string> WriteRegistryValueAsync(
        [Description("Hive: HKCU, HKLM, HKCR, HKU, or HKCC.")] string hive,
        [Description("Key path under the hive (created if missing).")] string keyPath,
        [Description("Value name; empty for the (Default) value.")] string name,
        [Description("The data to write (interpreted per 'type').")] string value,
        [Description("Value type: String, ExpandString, DWord, QWord, or MultiString.")] string type = "String")
    {
        try
        {
            using var baseKey = OpenHive(hive);
            // CreateSubKey opens the key if it exists and otherwise creates every missing level of
            // the path, always with write access.
            using var key = baseKey.CreateSubKey(keyPath, writable: true);
            if (key is null) return Task.FromResult($"Couldn't open or create {hive}\\{keyPath}.");
            // Bad numeric text for DWord or QWord throws FormatException or OverflowException
            // here, which ends up in Fail.
            var (data, kind) = Coerce(value, type);
            key.SetValue(name, data, kind);
            // Echoes the caller's text rather than the converted data, so a MultiString appears
            // with its original line breaks.
            return Task.FromResult($"Set {hive}\\{keyPath}\\{Label(name)} = {value} ({kind}).");
        }
        catch (UnauthorizedAccessException) { return Task.FromResult(AdminMsg(hive)); }
        catch (SecurityException) { return Task.FromResult(AdminMsg(hive)); }
        catch (Exception ex) { return Task.FromResult(Fail("write registry value", ex)); }
    }

    [Description("Delete a registry value. HKCU works; machine hives need administrator rights.")]
    public Task<string> DeleteRegistryValueAsync(
        [Description("Hive: HKCU, HKLM, HKCR, HKU, or HKCC.")] string hive,
        [Description("Key path under the hive.")] string keyPath,
        [Description("Value name; empty for the (Default) value.")] string name = "")
    {
        try
        {
            using var baseKey = OpenHive(hive);
            // Write access is needed for DeleteValue, so the key is opened writable even though
            // nothing is created.
            using var key = baseKey.OpenSubKey(keyPath, writable: true);
            if (key is null) return Task.FromResult($"Key not found: {hive}\\{keyPath}");
            // A missing value is ignored, so deleting a name that does not exist still reports
            // success.
            key.DeleteValue(name, throwOnMissingValue: false);
            return Task.FromResult($"Deleted {hive}\\{keyPath}\\{Label(name)}.");
        }
        catch (UnauthorizedAccessException) { return Task.FromResult(AdminMsg(hive)); }
        catch (Exception ex) { return Task.FromResult(Fail("delete registry value", ex)); }
    }

    [Description("Get an environment variable's value. Scope is User, Machine, or Process.")]
    public Task<string> GetEnvironmentVariableAsync(
        [Description("Variable name, e.g. 'PATH'.")] string name,
        [Description("Scope: User, Machine, or Process.")] string scope = "User")
    {
        try
        {
            // ParseScope sends unknown scope text to User; null from the call means the variable
            // is not set in that scope.
            var value = Environment.GetEnvironmentVariable(name, ParseScope(scope));
            return Task.FromResult(value is null ? $"'{name}' is not set ({scope})." : $"{name} ({scope}) = {value}");
        }
        catch (Exception ex) { return Task.FromResult(Fail("read environment variable", ex)); }
    }

    [Description("List environment variables for a scope (User, Machine, or Process).")]
    public Task<string> ListEnvironmentVariablesAsync(
        [Description("Scope: User, Machine, or Process.")] string scope = "User")
    {
        try
        {
            var vars = Environment.GetEnvironmentVariables(ParseScope(scope));
            // The result is a non-generic dictionary, so keys are cast from object and null values
            // become empty strings.
            var variables = vars.Keys.Cast<object>().ToDictionary(k => k.ToString()!, k => vars[k]?.ToString() ?? "");
            return Task.FromResult(JsonSerializer.Serialize(new { ok = true, scope, variables }));
        }
        catch (Exception ex) { return Task.FromResult(Fail("list environment variables", ex)); }
    }

    [Description("Set an environment variable. User scope works; Machine scope needs administrator rights. An empty value removes it.")]
    public Task<string> SetEnvironmentVariableAsync(
        [Description("Variable name.")] string name,
        [Description("Value to set; an empty string removes the variable.")] string value,
        [Description("Scope: User, Machine, or Process.")] string scope = "User")
    {
        try
        {
            // Null deletes the variable in that scope; Process scope changes only this running
            // process's own block.
            Environment.SetEnvironmentVariable(name, string.IsNullOrEmpty(value) ? null : value, ParseScope(scope));
            return Task.FromResult(string.IsNullOrEmpty(value)
                ? $"Removed {name} ({scope})."
                : $"Set {name} ({scope}) = {value}. New processes will pick it up.");
        }
        catch (SecurityException)
        {
            // Same wording for every scope, since only a SecurityException leads here.
            return Task.FromResult($"Access denied setting a {scope}-scope variable — Machine scope needs " +
                                   "QuareVo to be run as administrator. User scope works without it.");
        }
        catch (Exception ex) { return Task.FromResult(Fail("set environment variable", ex)); }
    }

    // --- helpers ---

    private static RegistryKey OpenHive(string hive) => hive.ToUpperInvariant().Replace("_", "") switch
    {
        "HKCU" or "HKEYCURRENTUSER" => Registry.CurrentUser,
        "HKLM" or "HKEYLOCALMACHINE" => Registry.LocalMachine,
        "HKCR" or "HKEYCLASSESROOT" => Registry.ClassesRoot,
        "HKU" or "HKEYUSERS" => Registry.Users,
        "HKCC" or "HKEYCURRENTCONFIG" => Registry.CurrentConfig,
        _ => throw new ArgumentException($"Unknown hive '{hive}'. Use HKCU, HKLM, HKCR, HKU, or HKCC.")
    };

    /// <summary>
    /// Matching ignores case and "System" is an alias for Machine; anything else, including typos
    /// such as "proc", falls back to User without an error.
    /// </summary>
    private static EnvironmentVariableTarget ParseScope(string scope) => scope.ToLowerInvariant() switch
    {
        "machine" or "system" => EnvironmentVariableTarget.Machine,
        "process" => EnvironmentVariableTarget.Process,
        _ => EnvironmentVariableTarget.User
    };

    /// <summary>
    /// DWord is parsed as a signed int, so "4294967295" overflows and fails even though it fits the
    /// unsigned registry type. MultiString splits on line feeds and trims a trailing carriage
    /// return, so "a\r\nb" becomes ["a","b"]. Any unlisted type is written as String.
    /// </summary>
    private static (object Data, RegistryValueKind Kind) Coerce(string value, string type) => type.ToLowerInvariant() switch
    {
        "dword" => (int.Parse(value), RegistryValueKind.DWord),
        "qword" => (long.Parse(value), RegistryValueKind.QWord),
        "expandstring" => (value, RegistryValueKind.ExpandString),
        "multistring" => (value.Split('\n').Select(s => s.TrimEnd('\r')).ToArray(), RegistryValueKind.MultiString),
        _ => (value, RegistryValueKind.String)
    };

    /// <summary>
    /// MultiString data joins as "a; b", Binary data becomes uppercase hex (bytes 0x01,0xAB give
    /// "01AB"), and numbers use their ToString form.
    /// </summary>
    private static string Stringify(object? value) => value switch
    {
        null => string.Empty,
        string[] arr => string.Join("; ", arr),
        byte[] bytes => Convert.ToHexString(bytes),
        _ => value.ToString() ?? string.Empty
    };

    /// <summary>
    /// Registry APIs use the empty name for a key's default value; this only changes how it is
    /// displayed.
    /// </summary>
    private static string Label(string name) => name.Length == 0 ? "(Default)" : name;

    /// <summary>
    /// Shared by the write and delete paths.
    /// </summary>
    private static string AdminMsg(string hive) =>
        $"Access denied writing to {hive} — machine hives (HKLM/HKCR/HKU) need QuareVo to be " +
        "run as administrator. HKCU works without elevation.";

    /// <summary>
    /// Logs the full exception as a warning but returns only its message, so stack traces stay out
    /// of the tool's reply.
    /// </summary>
    private string Fail(string what, Exception ex)
    {
        logger.LogWarning(ex, "RegistryEnv tool failed to {What}", what);
        return $"Couldn't {what}: {ex.Message}";
    }
}
