using System.Text.Json;
using QuareVo.ChatUI.Core.Tools;

namespace QuareVo.ChatUI.Core.Agent;

/// <summary>
/// What the UI sees when the runtime asks for approval.
/// </summary>
public sealed record ActionConfirmationRequest(
    string ToolName,
    string ArgumentsPreview,
    ToolRisk Risk,
    bool AlwaysConfirm,
    string? PlainEnglishDescription = null);
