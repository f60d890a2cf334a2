/*
 * Builds a ProviderConfig for a provider kind asynchronously; IChatClientFactory.Create takes that
 * same config type.
 */
using QuareVo.ChatUI.Core.Configuration;

namespace QuareVo.ChatUI.Core.Cloud;

public interface ICloudProviderRouter
{
    Task<ProviderConfig> BuildAsync(ProviderKind kind, CancellationToken ct = default);
}
