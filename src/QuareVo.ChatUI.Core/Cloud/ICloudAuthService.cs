/*
 * Describes cloud sign-in: whether a user is signed in, who the current user is, and a
 * StateChanged event. It also offers asynchronous sign-in, sign-out and access-token calls, and
 * the token call's result can be null.
 */
namespace QuareVo.ChatUI.Core.Cloud;

public interface ICloudAuthService
{
    bool IsSignedIn { get; }
    CloudUser? CurrentUser { get; }
    event EventHandler StateChanged;

    Task<bool> SignInAsync(CancellationToken ct = default);
    Task SignOutAsync(CancellationToken ct = default);
    Task<string?> GetAccessTokenAsync(CancellationToken ct = default);
}
