namespace QuareVo.ChatUI.ViewModels;

/// <summary>
/// An example shown on a new chat when RAG is enabled. Clicking it loads the
/// prompt into the compose box rather than sending it, so it can be edited or
/// abandoned first.
/// </summary>
public sealed record ExamplePrompt(string Label, string Prompt);
