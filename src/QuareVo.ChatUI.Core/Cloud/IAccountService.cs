/*
 * Exposes an account's tier name and premium flag, a Changed event, and an asynchronous,
 * cancellable refresh.
 */
namespace QuareVo.ChatUI.Core.Cloud;

public interface IAccountService
{
    string Tier { get; }
    bool IsPremium { get; }

    event EventHandler? Changed;

    Task RefreshAsync(CancellationToken ct = default);
}
