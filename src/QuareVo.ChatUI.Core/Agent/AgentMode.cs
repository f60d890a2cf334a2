/*
 * Lists the three agent modes; SystemPrompts.For returns a separate prompt for each, and the
 * shared common block for any other value.
 */
namespace QuareVo.ChatUI.Core.Agent;

public enum AgentMode
{
    Guide,
    Act,
    Chat,
}
