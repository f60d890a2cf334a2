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
