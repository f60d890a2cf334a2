/*
 * Stores one CloudTokenSet as JSON, encrypted with DPAPI for the current user, in
 * AppPaths.CloudTokensFile. A single lock serialises Load, Save and Clear. Load returns null if
 * the file is missing or cannot be decrypted or parsed. Save lets its errors through.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuareVo.ChatUI.Core.Cloud;
using QuareVo.ChatUI.Core.Configuration;

namespace QuareVo.ChatUI.Services;

/// <summary>Persists cloud sign-in tokens encrypted with DPAPI (current user scope), mirroring DpapiSecretStore.</summary>
public sealed class DpapiCloudTokenStore : ICloudTokenStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy. A file written with different entropy fails
    /// to decrypt, and Load reports it as null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("QuareVo.ChatUI.CloudTokens.v1");
    private readonly object _gate = new();

    public CloudTokenSet? Load()
    {
        lock (_gate)
        {
            try
            {
                if (!File.Exists(AppPaths.CloudTokensFile)) return null;
                var cipher = File.ReadAllBytes(AppPaths.CloudTokensFile);
                var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<CloudTokenSet>(Encoding.UTF8.GetString(plain));
            }
            catch { return null; }
        }
    }

    public void Save(CloudTokenSet tokens)
    {
        lock (_gate)
        {
            AppPaths.EnsureRoot();
            var json = JsonSerializer.SerializeToUtf8Bytes(tokens);
            var cipher = ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(AppPaths.CloudTokensFile, cipher);
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            // Any delete error is swallowed, so Clear never throws, though the file may remain.
            try { if (File.Exists(AppPaths.CloudTokensFile)) File.Delete(AppPaths.CloudTokensFile); } catch { }
        }
    }
}
