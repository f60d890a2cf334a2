using System.Windows;
using QuareVo.ChatUI.Core.Configuration;

namespace QuareVo.ChatUI.Services;

/// <summary>Applies the text size to the whole application through the AppFontSize resource the windows read.</summary>
public sealed class UiScaleManager
{
    /// <summary>12pt, in device-independent pixels.</summary>
    private const double BaseFontSize = 16;

    public void Apply(UiTextSize size) => Application.Current.Resources["AppFontSize"] = BaseFontSize * size.Scale();
}
