using System.Collections.Specialized;
using System.Windows;
using System.Windows.Threading;
using QuareVo.ChatUI.Services;
using QuareVo.ChatUI.ViewModels;

namespace QuareVo.ChatUI;

/// <summary>
/// The panel: docked at the screen's right edge while it is open. Each time it takes focus it tells the guidance
/// surface which window the user was working in.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppBarManager _appBar;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };

    public MainWindow(MainViewModel viewModel, GuidanceSurface guidance)
    {
        InitializeComponent();
        DataContext = viewModel;
        Activated += (_, _) => guidance.CaptureActiveWindow();
        _appBar = new AppBarManager(this);
        viewModel.Messages.CollectionChanged += (_, e) =>
        {
            if (e.Action == NotifyCollectionChangedAction.Add) Scroller.ScrollToEnd();
        };
        _clock.Tick += (_, _) => viewModel.RefreshTimes();
        _clock.Start();
        SourceInitialized += (_, _) =>
        {
            _appBar.Initialize();
            _appBar.Apply(DockMode.Right);
        };
        Closing += (_, _) =>
        {
            _clock.Stop();
            _appBar.Apply(DockMode.Off);
        };
    }
}
