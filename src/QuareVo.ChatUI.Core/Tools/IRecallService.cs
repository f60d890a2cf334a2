namespace QuareVo.ChatUI.Core.Tools;

/// <summary>
/// Opens the built-in Windows 11 Recall app. This is a launcher, not a query.
/// </summary>
public interface IRecallService
{
    /// <summary>
    /// Check this before calling OpenRecallAsync, since Recall may be absent.
    /// </summary>
    bool IsRecallAvailable();

    Task<string> OpenRecallAsync(CancellationToken cancellationToken = default);
}
