/*
 * Declares an asynchronous, cancellable yes/no answer to an ActionConfirmationRequest, plus a
 * settable AutoApprove flag.
 */
using Microsoft.Extensions.AI;

namespace QuareVo.ChatUI.Core.Agent;

public interface IActionConfirmer
{
    bool AutoApprove { get; set; }

    ValueTask<bool> ConfirmAsync(ActionConfirmationRequest request, CancellationToken cancellationToken = default);
}
