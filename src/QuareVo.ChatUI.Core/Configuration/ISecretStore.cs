/*
 * Gets and sets one API key per ProviderKind; SetApiKey accepts null, and GetApiKey may return
 * null.
 */
namespace QuareVo.ChatUI.Core.Configuration;

public interface ISecretStore
{
    string? GetApiKey(ProviderKind kind);

    void SetApiKey(ProviderKind kind, string? apiKey);
}
