using System.Windows;
using QuareVo.ChatUI.Core.Agent;
using QuareVo.ChatUI.Core.Tools;

namespace QuareVo.ChatUI.Services;

/// <summary>
/// The Approve/Reject prompt a state-changing tool waits on. It shows the plain-English description and the
/// risk, with the exact tool name and arguments under "Show details". With <see cref="AutoApprove"/> on it
/// answers yes without asking, except for requests marked <see cref="ActionConfirmationRequest.AlwaysConfirm"/>.
/// ConfirmAsync is called from the tool loop's thread, so the prompt is shown through the app's dispatcher.
/// </summary>
public sealed class ActionConfirmer : IActionConfirmer
{
    public bool AutoApprove { get; set; }

    public async ValueTask<bool> ConfirmAsync(ActionConfirmationRequest request, CancellationToken cancellationToken = default)
    {
        if (AutoApprove && !request.AlwaysConfirm)
            return true;

        var description = string.IsNullOrWhiteSpace(request.PlainEnglishDescription) ? request.ToolName : request.PlainEnglishDescription;
        var details = $"Tool: {request.ToolName}\nArguments:\n{request.ArgumentsPreview}";

        // A prompt closed without an answer, a cancelled turn and a missing UI all count as Reject.
        var answer = await PromptWindow.AskAsync(
            () => new PromptWindow($"QuareVo wants to: {description}", RiskNote(request), details, ("approve", "Approve"), ("reject", "Reject")),
            ShowOverPanel,
            cancellationToken).ConfigureAwait(false);
        return answer == "approve";
    }

    private static string RiskNote(ActionConfirmationRequest request) => request.Risk switch
    {
        ToolRisk.Destructive => "Risk: high — this may be hard to undo, so it always asks, even with auto-approve on.",
        ToolRisk.StateChanging => "Risk: medium — this changes something on your PC.",
        _ => "Risk: low — this only reads information.",
    };

    /// <summary>Centres the prompt over the panel when it is showing, else over the screen.</summary>
    private static void ShowOverPanel(PromptWindow prompt)
    {
        var panel = Application.Current?.MainWindow;
        if (panel is { IsVisible: true } && panel.WindowState != WindowState.Minimized)
        {
            prompt.Owner = panel;
            prompt.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            prompt.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        prompt.Show();
    }
}
