/*
 * Wraps a stored chat session with display strings computed once in the constructor: a fallback
 * title, a local timestamp, a one-line preview and a lowercased blob of title plus all message
 * text for searching. These values do not follow later changes to the session.
 */
using QuareVo.ChatUI.Core.History;

namespace QuareVo.ChatUI.ViewModels;

public sealed class HistorySessionViewModel
{
    public HistorySessionViewModel(ChatSession session)
    {
        Session = session;
        Title = string.IsNullOrWhiteSpace(session.Title) ? "Conversation" : session.Title;
        WhenText = session.UpdatedAt.ToLocalTime().ToString("d MMM yyyy, HH:mm");
        Preview = BuildPreview(session);
        Haystack = (Title + " " + string.Join(" ", session.Messages.Select(static m => m.Text)))
            .ToLowerInvariant();
    }

    public ChatSession Session { get; }
    public string Title { get; }
    public string WhenText { get; }
    public string Preview { get; }
    public string Haystack { get; }

    private static string BuildPreview(ChatSession session)
    {
        // Prefers the first non-blank assistant message, then any non-blank message, else an empty
        // preview.
        var message = session.Messages
            .FirstOrDefault(static m => m.Role == "Assistant" && !string.IsNullOrWhiteSpace(m.Text))
            ?? session.Messages.FirstOrDefault(static m => !string.IsNullOrWhiteSpace(m.Text));
        var text = message?.Text ?? string.Empty;
        text = text.Replace('\n', ' ').Replace('\r', ' ').Trim();
        // Text over 100 characters is cut to 97 plus an ellipsis, so 150 characters become 98.
        return text.Length <= 100 ? text : text[..97] + "…";
    }
}
