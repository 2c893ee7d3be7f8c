using System.Threading;
using System.Windows;
using Microsoft.Win32;
using Volt.Core;
using Volt.Ui;

namespace Volt;

/// <summary>
/// The dashboard's process: opens the history, runs the recorder in the background, and keeps the
/// main window and its tray icon until Exit is chosen.
/// </summary>
public partial class App : Application
{
    /// <summary>The history the pages read; open for the life of the app.</summary>
    public static Db Data { get; private set; } = null!;

    private readonly CancellationTokenSource _stop = new();
    private Thread? _recording;
    private MainWindow? _window;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Data = new Db();
        if (Sim.Enabled) Clock.StartSimulation(Data.LastSample()?.Ts ?? 0);
        Kit.ApplyTheme(Data.LoadSettings().Theme);

        var recorder = new Recorder();
        _recording = new Thread(() => recorder.Run(_stop.Token)) { IsBackground = true, Name = "Recorder" };
        _recording.Start();
        // Plugging the charger in or out is read at once rather than at the end of the minute.
        SystemEvents.PowerModeChanged += (_, p) => { if (p.Mode == PowerModes.StatusChange) recorder.Wake(); };

        Store.PingIfDue();
        SettingsPage.AutostartFirstRun();
        _ = CheckForUpdate();

        _window = new MainWindow();
        // The autostart entry passes --tray: start in the notification area only.
        if (!e.Args.Contains("--tray")) _window.Show();
    }

    /// <summary>Looks for a newer version in the background, for the Settings page to offer.</summary>
    private static async Task CheckForUpdate()
    {
        try { Store.PendingUpdate = (await Store.Client.CheckForUpdateAsync()).Update; }
        catch (Exception ex) { Log.Write("Update check: " + ex.Message); }
    }

    /// <summary>The installer has started: close, so that it can replace Volt's files.</summary>
    public static void QuitForUpdate() => Current.Shutdown();

    protected override void OnExit(ExitEventArgs e)
    {
        _stop.Cancel();
        _recording?.Join(TimeSpan.FromSeconds(5));
        _window?.Tray.Dispose();
        Data.Dispose();
        base.OnExit(e);
    }
}
