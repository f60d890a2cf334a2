namespace QuareVo.ChatUI.Core.Diagnostics;

/// <summary>A log of recent tool runs, raising <see cref="Recorded"/>.</summary>
public interface IActivityLog
{
    /// <summary>
    /// Implementations raise Recorded once per call, passing this same entry.
    /// </summary>
    void Record(ActivityEntry entry);

    /// <summary>Fires once for each recorded entry.</summary>
    event EventHandler<ActivityEntry>? Recorded;
}

/// <summary>Outcome of an activity-log entry.</summary>
public enum ActivityOutcome
{
    Ran,
    Failed
}

/// <summary>One tool run as the activity log shows it, with how to undo it where that is known.</summary>
public sealed record ActivityEntry(
    DateTimeOffset Timestamp,
    string Description,
    string ToolName,
    Tools.ToolRisk Risk,
    ActivityOutcome Outcome,
    string? UndoInstruction);

/// <summary>The in-memory activity log: hands each entry to its listeners.</summary>
public sealed class ActivityLog : IActivityLog
{
    public event EventHandler<ActivityEntry>? Recorded;

    public void Record(ActivityEntry entry) => Recorded?.Invoke(this, entry);
}
