/*
 * Keeps API keys in a dictionary keyed by the ProviderKind name, saved as DPAPI-encrypted JSON and
 * cached after the first successful read. Each SetApiKey rewrites the whole map. GetApiKey falls
 * back to the environment store when no usable key is stored.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuareVo.ChatUI.Core.Configuration;

namespace QuareVo.ChatUI.Services;

/// <summary>Persists API keys encrypted with the Windows Data Protection API (current user scope).</summary>
public sealed class DpapiSecretStore : ISecretStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuareVo.ChatUI.v1");
    private readonly object _gate = new();
    private readonly EnvironmentSecretStore _envFallback = new();
    /// <summary>
    /// Stays null after a failed read, so the next call tries the file again.
    /// </summary>
    private Dictionary<string, string>? _cache;

    public string? GetApiKey(ProviderKind kind)
    {
        lock (_gate)
        {
            var map = Load();
            // A blank stored value counts as missing and falls through to the environment lookup.
            if (map.TryGetValue(kind.ToString(), out var key) && !string.IsNullOrWhiteSpace(key))
                return key;
        }
        // Runs outside the lock, since it does not touch the file or the cache.
        return _envFallback.GetApiKey(kind);
    }

    public void SetApiKey(ProviderKind kind, string? apiKey)
    {
        lock (_gate)
        {
            var map = Load();
            // A null or whitespace key deletes the entry rather than storing an empty value.
            if (string.IsNullOrWhiteSpace(apiKey)) map.Remove(kind.ToString());
            else map[kind.ToString()] = apiKey;
            Save(map);
        }
    }

    private Dictionary<string, string> Load()
    {
        if (_cache is not null) return _cache;
        // On a read or decrypt failure a fresh, uncached empty map is returned. A SetApiKey that
        // follows then saves a map holding only its own key.
        try
        {
            if (File.Exists(AppPaths.SecretsFile))
            {
                var cipher = File.ReadAllBytes(AppPaths.SecretsFile);
                var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plain);
                // A JSON null deserialises to null, which is replaced by an empty map.
                _cache = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
            }
            else _cache = new();
        }
        catch { return new(); }
        return _cache;
    }

    private void Save(Dictionary<string, string> map)
    {
        AppPaths.EnsureRoot();
        var json = JsonSerializer.Serialize(map);
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(AppPaths.SecretsFile, cipher);
        // The cache is replaced only after the write succeeds.
        _cache = map;
    }
}
