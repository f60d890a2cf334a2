/*
 * Gives the model a single tool that opens the Windows Recall timeline through IRecallService and
 * returns whatever that call produces.
 */
using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Tools;

/// <summary>Exposes Windows Recall as MCP tools — opens/navigates the timeline (it cannot read it; it's encrypted).</summary>
public static class RecallToolFactory
{
    /// <summary>
    /// Wraps the single service instance passed in. The returned list always holds one tool.
    /// </summary>
    public static IReadOnlyList<AITool> Create(IRecallService recall)
    {
        // Takes no model arguments. Only the invocation's cancellation token is passed through.
        var open = AIFunctionFactory.Create(
            async (CancellationToken cancellationToken = default) => await recall.OpenRecallAsync(cancellationToken),
            "open_recall",
            "Open the Windows Recall timeline so the user can look up something they saw or did on their PC earlier (a website, message, document, setting, etc.). You CANNOT read Recall yourself — its history is private and encrypted — so this only OPENS Recall for the user to search. ALWAYS tell the user plainly, in your reply, that you're opening Recall for THEM to look through and that you can't see its contents yourself — so they're not left wondering why nothing was found for them. Offer it when the user is trying to remember a past on-screen moment.");

        return new AITool[] { open };
    }
}
