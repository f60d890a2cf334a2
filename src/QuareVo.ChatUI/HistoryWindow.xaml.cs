using System.Windows;
using QuareVo.ChatUI.ViewModels;

namespace QuareVo.ChatUI;

/// <summary>The recent-chats list; loads the sessions on open and closes once one is reopened.</summary>
public partial class HistoryWindow : Window
{
    public HistoryWindow(HistoryViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.CloseRequested += (_, _) => Close();
        Loaded += async (_, _) => await viewModel.LoadAsync();
    }
}
