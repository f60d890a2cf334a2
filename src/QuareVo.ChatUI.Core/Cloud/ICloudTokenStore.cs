/*
 * Loads, saves and clears a CloudTokenSet; Load returns a nullable set, so callers must handle
 * null.
 */
using System.Security.Cryptography;

namespace QuareVo.ChatUI.Core.Cloud;

public interface ICloudTokenStore
{
    CloudTokenSet? Load();
    void Save(CloudTokenSet tokens);
    void Clear();
}
