using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Volt.Core;

namespace Volt.Ui;

/// <summary>
/// The dashboard: a list of the pages on the left and the chosen one beside it. Closing it hides it
/// to the tray, since recording goes on; the tray icon brings it back.
/// </summary>
public sealed class MainWindow : Window
{
    private readonly PageBase[] _pages = [new OverviewPage(), new ChargePage(), new SessionsPage(), new HealthPage(), new SettingsPage()];
    private readonly ListBox _list = new() { Width = 190, BorderThickness = new Thickness(0), Padding = new Thickness(8, 16, 8, 16), FontSize = 14 };
    private readonly ScrollViewer _view = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24) };
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    public System.Windows.Forms.NotifyIcon Tray { get; }

    public MainWindow()
    {
        Title = Sim.Enabled ? "Volt (simulated battery)" : "Volt";
        Width = 1120;
        Height = 780;
        Background = Kit.Bg;
        _list.Background = Kit.Panel;
        _list.Foreground = Kit.Fg;

        foreach (var page in _pages) _list.Items.Add(page.Title);
        _list.SelectionChanged += (_, _) =>
        {
            // Ctrl+click on the chosen page clears the selection; the page on show stays.
            if (_list.SelectedIndex < 0) return;
            var page = _pages[_list.SelectedIndex];
            _view.Content = page;
            page.Shown();
        };
        _list.SelectedIndex = 0;

        var root = new DockPanel();
        DockPanel.SetDock(_list, Dock.Left);
        root.Children.Add(_list);
        root.Children.Add(_view);
        Content = root;

        Tray = new System.Windows.Forms.NotifyIcon
        {
            Text = "Volt", Icon = System.Drawing.SystemIcons.Application, Visible = true,
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
        };
        Tray.ContextMenuStrip.Items.Add("Open Volt", null, (_, _) => Open());
        Tray.ContextMenuStrip.Items.Add("Exit", null, (_, _) => Application.Current.Shutdown());
        Tray.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) Open(); };

        _timer.Tick += (_, _) => Tick();
        _timer.Start();
    }

    private void Tick()
    {
        if (IsVisible && _view.Content is PageBase page)
            page.Update(new LiveData(App.Data.GetState<Snapshot>("live"), App.Data.LoadSettings()));

        foreach (var a in App.Data.TakeUnshownAlerts())
            Tray.ShowBalloonTip(10_000, a.Title, a.Message,
                a.Severity == 2 ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info);
    }

    private void Open()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Recording goes on in the background, so closing only hides the window.
        e.Cancel = true;
        Hide();
    }
}
