namespace QuareVo.ChatUI.Core.Memory;

/// <summary>
/// Structured (category/content) facts about the user. Save, retrieve, and delete.
/// </summary>
public interface IUserMemoryStore
{
    /// <summary>
    /// Returns the new fact's id, which is the value DeleteFactAsync takes.
    /// </summary>
    Task<long> AddFactAsync(string content, string category, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<UserFact>> GetAllAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes one free-text query; GetAllAsync is the unfiltered listing.
    /// </summary>
    Task<IReadOnlyList<UserFact>> SearchAsync(string query, CancellationToken cancellationToken = default);

    Task<bool> DeleteFactAsync(long id, CancellationToken cancellationToken = default);

    /// <summary>Deletes every remembered fact; returns how many were removed.</summary>
    Task<int> ClearAllAsync(CancellationToken cancellationToken = default);
}
