/*
 * Supplies the list of AI tools to offer for a given agent mode, fetched asynchronously and
 * cancellably.
 */
using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Agent;

public interface IAgentToolset
{
    ValueTask<IReadOnlyList<AITool>> GetToolsAsync(AgentMode mode, CancellationToken cancellationToken = default);
}
