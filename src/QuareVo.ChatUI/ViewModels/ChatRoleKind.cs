namespace QuareVo.ChatUI.ViewModels;

/// <summary>Who a conversation row is from; Notice rows are the app's own messages.</summary>
public enum ChatRoleKind
{
    User,
    Assistant,
    Notice,
}
