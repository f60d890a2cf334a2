namespace QuareVo.ChatUI.Core.Security;

/// <summary>A scam warning to show the user: a headline and what to do about it.</summary>
public sealed record ScamWarning(string Title, string Advice);
