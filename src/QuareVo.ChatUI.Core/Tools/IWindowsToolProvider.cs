using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Tools;

/// <summary>
/// Supplies the Windows automation tools.
/// </summary>
public interface IWindowsToolProvider
{
    /// <summary>
    /// Returns the tools applicable to <paramref name="mode"/>.
    /// </summary>
    IReadOnlyList<AITool> GetTools(Agent.AgentMode mode);
}

/// <summary>Risk classification shown to the user before a tool runs.</summary>
public enum ToolRisk
{
    /// <summary>Only reads system info (e.g. battery level).</summary>
    ReadOnly,

    /// <summary>Changes system state (e.g. volume, power plan).</summary>
    StateChanging,

    /// <summary>Potentially destructive or hard to reverse (e.g. display off, lock PC).</summary>
    Destructive
}
