/*
 * Holds one chat message's role, text, creation time and optional retry callback, and exposes copy
 * and retry commands generated by the toolkit. Text is observable, so streamed chunks added
 * through Append update bindings as they arrive. TimeAgo is computed on every read, so a caller
 * must invoke RefreshTimeAgo periodically for the displayed age to advance.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QuareVo.ChatUI.ViewModels;

/// <summary>One row in the conversation.</summary>
public sealed partial class ChatMessageViewModel : ObservableObject
{
    private readonly Func<Task>? _onRetry;

    [ObservableProperty]
    private string _text;

    public ChatMessageViewModel(
        ChatRoleKind role,
        string text = "",
        Func<Task>? onRetry = null,
        DateTimeOffset? createdAt = null)
    {
        Role = role;
        _text = text;
        _onRetry = onRetry;
        // Without an explicit time, the message is stamped with the local time at construction.
        CreatedAt = createdAt ?? DateTimeOffset.Now;
    }

    public ChatRoleKind Role { get; }
    public DateTimeOffset CreatedAt { get; }

    public bool IsUser => Role == ChatRoleKind.User;
    public bool CanCopy => Role is ChatRoleKind.User or ChatRoleKind.Assistant;
    /// <summary>
    /// Retry is offered only for assistant rows that were given a callback.
    /// </summary>
    public bool CanRetry => Role == ChatRoleKind.Assistant && _onRetry is not null;

    [RelayCommand]
    private void Copy()
    {
        if (string.IsNullOrEmpty(Text))
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(Text);
        }
        catch
        {
            // best-effort
        }
    }

    [RelayCommand]
    private Task Retry() => _onRetry?.Invoke() ?? Task.CompletedTask;

    public void Append(string delta) => Text += delta;

    public void RefreshTimeAgo() => OnPropertyChanged(nameof(TimeAgo));

    public string TimeAgo
    {
        get
        {
            var span = DateTimeOffset.Now - CreatedAt;
            if (span < TimeSpan.FromSeconds(45))
            {
                return "just now";
            }

            if (span < TimeSpan.FromHours(1))
            {
                // Math.Max lifts 45 to 59 seconds, which truncate to 0 minutes, to "1 min ago"; 90
                // seconds gives 1.
                var minutes = Math.Max(1, (int)span.TotalMinutes);
                return $"{minutes} min ago";
            }

            if (span < TimeSpan.FromDays(1))
            {
                var hours = (int)span.TotalHours;
                return hours == 1 ? "1 hour ago" : $"{hours} hours ago";
            }

            // For example, 30 hours gives 1 day and shows "yesterday".
            var days = (int)span.TotalDays;
            return days == 1 ? "yesterday" : $"{days} days ago";
        }
    }
}
