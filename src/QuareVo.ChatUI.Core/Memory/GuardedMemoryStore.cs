using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuareVo.ChatUI.Core.Memory;

/// <summary>
/// A <see cref="IUserMemoryStore"/> decorator that refuses to persist facts that
/// look like credentials or card data. This is the second line of defence behind
/// the model's own instructions (see <c>SystemPrompts</c>), so a prompt
/// injection or model error still can't write secrets to disk.
///
/// <para>Only <see cref="AddFactAsync"/> is filtered — recalling data that already
/// exists can't introduce new secrets, so the read/delete paths pass straight
/// through.</para>
/// </summary>
public sealed class GuardedMemoryStore : IUserMemoryStore
{
    private readonly IUserMemoryStore _inner;
    private readonly ISensitiveDataDetector _detector;

    public GuardedMemoryStore(IUserMemoryStore inner, ISensitiveDataDetector detector)
    {
        _inner = inner;
        _detector = detector;
    }

    /// <summary>
    /// The detector runs before the inner store is touched, so a rejected fact never reaches disk
    /// and no id is allocated; callers see SensitiveDataException instead of a return value.
    /// </summary>
    public Task<long> AddFactAsync(string content, string? category, CancellationToken cancellationToken = default)
    {
        if (_detector.IsLikelySensitive(content, out var reason))
            throw new SensitiveDataException(reason);

        return _inner.AddFactAsync(content, category, cancellationToken);
    }

    public Task<IReadOnlyList<UserFact>> GetAllAsync(CancellationToken cancellationToken = default)
        => _inner.GetAllAsync(cancellationToken);

    public Task<IReadOnlyList<UserFact>> SearchAsync(string? query, CancellationToken cancellationToken = default)
        => _inner.SearchAsync(query, cancellationToken);

    public Task<bool> DeleteFactAsync(long id, CancellationToken cancellationToken = default)
        => _inner.DeleteFactAsync(id, cancellationToken);

    public Task<int> ClearAllAsync(CancellationToken cancellationToken = default)
        => _inner.ClearAllAsync(cancellationToken);
}

/// <summary>Thrown when a fact is rejected by <see cref="GuardedMemoryStore"/> because it looked sensitive.</summary>
public sealed class SensitiveDataException : Exception
{
    /// <summary>
    /// Reason is kept separately from Message so the remember_fact tool can phrase its own reply
    /// around the label.
    /// </summary>
    public SensitiveDataException(string reason)
        : base($"Refusing to store what looks like {reason}.")
    {
        Reason = reason;
    }

    public string Reason { get; }
}
