namespace QuareVo.ChatUI.Core.Diagnostics;

/// <summary>
/// Local audit trail of every tool the assistant runs.
/// </summary>
public interface IAuditLog
{
    /// <summary>
    /// Outcome is free text here, unlike the ActivityOutcome enum.
    /// </summary>
    void Record(string toolName, string argumentsPreview, string outcome);
}
