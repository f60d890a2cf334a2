namespace QuareVo.ChatUI.Core.Agent;

/// <summary>
/// A toolset exposing no tools.
/// </summary>
public sealed class EmptyToolset : IAgentToolset
{
    /// <summary>
    /// Returns the same empty list for every mode, so callers can treat "no tools" like any other
    /// toolset without a null check.
    /// </summary>
    public ValueTask<IReadOnlyList<Microsoft.Extensions.AI.AITool>> GetToolsAsync(AgentMode mode, CancellationToken cancellationToken = default)
        => new(Array.Empty<Microsoft.Extensions.AI.AITool>());
}
