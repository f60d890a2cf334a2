/*
 * Defines an asynchronous, cancellable contract for persisting chat sessions and later reading
 * them back or removing them by id.
 */
namespace QuareVo.ChatUI.Core.History;

/// <summary>Persists completed (and in-progress) chat sessions.</summary>
public interface IChatHistoryStore
{
    Task SaveAsync(ChatSession session, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ChatSession>> ListAsync(CancellationToken cancellationToken = default);

    Task DeleteAsync(string id, CancellationToken cancellationToken = default);
}
