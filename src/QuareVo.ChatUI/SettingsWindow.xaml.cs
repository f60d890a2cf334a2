using System.Windows;
using System.Windows.Controls;
using QuareVo.ChatUI.ViewModels;

namespace QuareVo.ChatUI;

/// <summary>The Settings window; it closes when its view model asks.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.RequestClose += (_, _) => Close();
        // PasswordBox has no bindable Password, so the key boxes are joined here.
        Join(AnthropicKeyBox, viewModel.AnthropicKey, key => viewModel.AnthropicKey = key);
        Join(OpenAIKeyBox, viewModel.OpenAIKey, key => viewModel.OpenAIKey = key);
        Join(DeepSeekKeyBox, viewModel.DeepSeekKey, key => viewModel.DeepSeekKey = key);
    }

    private static void Join(PasswordBox box, string value, Action<string> set)
    {
        box.Password = value;
        box.PasswordChanged += (_, _) => set(box.Password);
    }
}
