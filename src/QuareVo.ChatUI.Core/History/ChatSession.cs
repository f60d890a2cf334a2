namespace QuareVo.ChatUI.Core.History;

/// <summary>One saved conversation.</summary>
public sealed class ChatSession
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
    public List<ChatSessionMessage> Messages { get; set; } = [];
}

/// <summary>One turn of a saved conversation; Role is "User" or "Assistant".</summary>
public sealed record ChatSessionMessage(string Role, string Text);
