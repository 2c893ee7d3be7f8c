/*
 * Backs the settings screen and its update control. Shown copies the stored settings into the
 * controls. Alert limits are written only when Save passes its checks, while the theme, the
 * install count and autostart apply as soon as they are clicked. Autostart is a value under the
 * Windows Run key. Update rebuilds the About table at most once a minute. UpdatePanel passes
 * Store.PendingUpdate between Check, Refresh and Install, and its Busy guard lets only one of them
 * run at a time.
 */
using Microsoft.Win32;
using Mint.Client;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Volt.Core;

namespace Volt.Ui;

/// <summary>Appearance, the alerts, updates, and notes about this copy.</summary>
public sealed class SettingsPage : PageBase
{
    public override string Title => "Settings";

    /// <summary>
    /// Windows starts each value under this per-user key at sign-in; AutostartOn, SetAutostart and
    /// AutostartFirstRun all use the value named "Volt".
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private readonly CheckBox _upperOn = Check("Tell me to unplug when the charge reaches");
    private readonly CheckBox _lowerOn = Check("Tell me to plug in when the charge falls to");
    private readonly CheckBox _healthOn = Check("Warn me when battery health drops below");
    private readonly CheckBox _autostart = Check("Start Volt in the notification area when I sign in");
    private readonly CheckBox _counting = Check("Send an anonymous daily install count");
    private readonly StackPanel _themes;
    private readonly UpdatePanel _updates = new();
    private readonly TextBox _upper = Box(), _lower = Box(), _health = Box();
    private readonly TextBlock _saved = Kit.T("", 12.5, Kit.Good, false, true);
    private readonly Table _about = new(("", 1, false), ("", 3, false));
    /// <summary>
    /// False while Shown fills the controls, so PickTheme and Save ignore callbacks fired during
    /// that fill.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// The d.Now of the last About refresh. Shown resets it to 0 so the next Update rebuilds the
    /// table at once.
    /// </summary>
    private long _aboutAt;

    public SettingsPage()
    {
        var save = new Button { Content = "Save", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 96 };
        save.Click += (_, _) => Save();
        _autostart.Click += (_, _) => SetAutostart(_autostart.IsChecked == true);
        _saved.VerticalAlignment = VerticalAlignment.Center;

        // The pill values 0, 1 and 2 index ThemeNames.
        _themes = Kit.Pills([("Match Windows", 0), ("Light", 1), ("Dark", 2)], 0, c => PickTheme(c));

        // Applies straight away through the store client. Save does not touch it.
        _counting.Click += (_, _) =>
        {
            Store.Client.SetInstallCountingEnabled(_counting.IsChecked == true);
            Log.Write("Install count " + (_counting.IsChecked == true ? "switched on." : "switched off."));
        };

        var licence = Kit.Stack(8,
            Kit.T("Volt is free", 18, Kit.Accent, b: true),
            Kit.T("No trial, no licence, nothing locked. It comes from Bratavio, which makes small, " +
                "honest Windows apps.", 13, Kit.Dim, false, true),
            Kit.Link("See the other apps at bratavioapps.com", () => Kit.Open(Store.SiteUrl)));

        var counting = Kit.Stack(6,
            _counting,
            Kit.T("Sends only a random ID, the app version and that this is the free app, once a day. " +
                "Nothing about you, this PC or its battery.", 12, Kit.Faint, false, true),
            Kit.Link("Privacy policy", () => Kit.Open(Store.PrivacyUrl), 12));

        Content = Kit.Stack(14,
            Kit.Card(licence),
            Kit.Titled("Alerts", Kit.Stack(0,
                Line(_upperOn, _upper, "%"),
                Line(_lowerOn, _lower, "%"),
                Line(_healthOn, _health, "% of its design capacity"),
                Kit.T("Each alert is a Windows notification and can be switched off by itself. Keeping a " +
                    "lithium battery between about 20% and 80% slows its wear.", 12, Kit.Faint, false, true))),
            Kit.Row(14, [0.3, 2], save, _saved),
            Kit.Titled("Updates", _updates),
            Kit.Titled("Appearance", _themes),
            Kit.Titled("Start-up", Kit.Stack(8,
                _autostart,
                Kit.T("Volt samples the battery only while it is running, so leave this on to keep the " +
                    "history complete.", 12, Kit.Faint, false, true))),
            Kit.Titled("Install count", counting),
            Kit.Titled("About this installation", _about));
    }

    private static CheckBox Check(string text) => new() { Content = text, Foreground = Kit.Fg,
        FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };
    private static TextBox Box() => new() { Width = 56 };

    /// <summary>A row reading "▢ value [box] after": the control, then its label, then the number.</summary>
    private static FrameworkElement Line(params object[] parts)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 10) };
        foreach (var p in parts)
        {
            // Any part that is not an element is cast to string, so Line(_upperOn, _upper, "%")
            // gives the check box, the text box, then a "%" label.
            var e = (p as FrameworkElement) ?? Kit.T((string)p, 13);
            e.VerticalAlignment = VerticalAlignment.Center;
            e.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(e);
        }
        return row;
    }

    /// <summary>
    /// The order must match the pill values given to Kit.Pills.
    /// </summary>
    private static readonly string[] ThemeNames = ["system", "light", "dark"];

    private void PickTheme(int choice)
    {
        if (!_loaded) return;
        var s = App.Data.LoadSettings();
        // The theme is saved and applied on its own, without Save and its checks.
        s.Theme = ThemeNames[choice];
        App.Data.SaveSettings(s);
        Kit.ApplyTheme(s.Theme);
    }

    public override void Shown()
    {
        _loaded = false;
        var s = App.Data.LoadSettings();
        _upperOn.IsChecked = s.UpperOn; _upper.Text = s.Upper.ToString();
        _lowerOn.IsChecked = s.LowerOn; _lower.Text = s.Lower.ToString();
        _healthOn.IsChecked = s.HealthOn; _health.Text = s.Health.ToString();
        ((RadioButton)_themes.Children[Math.Max(0, Array.IndexOf(ThemeNames, s.Theme))]).IsChecked = true;
        _autostart.IsChecked = AutostartOn();
        _counting.IsChecked = Store.Client.IsInstallCountingEnabled;
        _updates.Refresh();
        _saved.Text = "";
        _loaded = true;
        _aboutAt = 0;
    }

    private void Save()
    {
        if (!_loaded) return;

        // Read everything before changing anything, so a bad figure in one
        // box never saves the other two.
        var boxes = new[] { (_upper, 50, 100), (_lower, 5, 50), (_health, 20, 95) };
        var values = new int[boxes.Length];
        for (var i = 0; i < boxes.Length; i++)
        {
            var (box, min, max) = boxes[i];
            // Surrounding spaces are allowed: " 80 " parses to 80. "80.5" and "101" for the upper
            // box both fail.
            if (!int.TryParse(box.Text.Trim(), out var v) || v < min || v > max)
            {
                _saved.Foreground = Kit.Bad;
                _saved.Text = $"\"{box.Text}\" is not valid. Enter a whole number from {min} to {max}.";
                box.Focus();
                return;
            }
            values[i] = v;
        }

        // The ranges overlap at 50, so lower 50 with upper 50 passes the loop but is rejected
        // here.
        if (values[1] >= values[0])
        {
            _saved.Foreground = Kit.Bad;
            _saved.Text = "The lower limit has to be below the upper limit.";
            _lower.Focus();
            return;
        }

        // Settings are read fresh, so fields not on this form, such as the theme, are kept as
        // stored.
        var s = App.Data.LoadSettings();
        // Limits are checked and stored even for alerts that are switched off.
        s.UpperOn = _upperOn.IsChecked == true; s.Upper = values[0];
        s.LowerOn = _lowerOn.IsChecked == true; s.Lower = values[1];
        s.HealthOn = _healthOn.IsChecked == true; s.Health = values[2];
        App.Data.SaveSettings(s);

        _saved.Foreground = Kit.Good;
        _saved.Text = "Saved. The new limits apply from the next reading.";
    }

    public override void Update(LiveData d)
    {
        // Skips the rebuild until 60 has passed on d.Now since the last one.
        if (d.Now - _aboutAt < 60) return;
        _aboutAt = d.Now;

        var b = d.Battery;
        var (n, first) = App.Data.SampleStats();
        _about.SetRows(
        [
            ["Version", Store.Version],
            ["Battery", b == null ? "None found" : string.Join(", ",
                new[] { b.Name, b.Chemistry }.Where(s => s != "").DefaultIfEmpty("Unnamed"))],
            ["Figures come from", b == null ? "–" : b.Source],
            ["Sampling", Sim.Enabled ? $"A simulated battery, with time running {Sim.Speed:0.#} times faster than real" : "Once a minute while Volt is in the notification area, and whenever the charger is plugged in or pulled out"],
            ["Readings kept", n == 0 ? "None yet" : $"{n:N0} since {Fmt.Local(first):d MMM yyyy}. Nothing is ever deleted."],
            ["Data file", Paths.DbFile],
            ["Data size", Fmt.Size(Db.FileSize())],
            ["Network use", "Only the Bratavio store: to look for a new version and, if switched on, the anonymous install count."],
        ], (_, c) => c == 0 ? Kit.Dim : Kit.Fg, "Nothing to show yet.");
    }

    public static bool AutostartOn()
    {
        // A missing key gives null, so the check reads as off.
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return key?.GetValue("Volt") != null;
    }

    public static void SetAutostart(bool on)
    {
        try
        {
            // CreateSubKey opens the key or makes it. DeleteValue with false does not throw when
            // the value is already gone. Any failure is only logged, and the check box keeps the
            // state the user clicked.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The path is quoted so a folder with spaces still starts, and --tray is passed on the
            // command line.
            if (on) key.SetValue("Volt", $"\"{Environment.ProcessPath}\" --tray");
            else key.DeleteValue("Volt", false);
        }
        catch (Exception ex) { Log.Write("Autostart: " + ex.Message); }
    }

    /// <summary>
    /// Start Volt with Windows by default, but only on a copy laid down by the
    /// Setup program, and only the first time it runs, so that switching it off
    /// afterwards sticks.
    /// </summary>
    public static void AutostartFirstRun()
    {
        try
        {
            // A simulated run never registers itself at start-up.
            if (Sim.Enabled) return;
            // This file beside the executable marks a copy laid down by Setup.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"))) return;
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Volt")!;
            // The marker is written before SetAutostart. If the user switches autostart off later,
            // or the call fails, this never switches it on again.
            if (key.GetValue("AutostartSet") != null) return;
            key.SetValue("AutostartSet", 1);
            SetAutostart(true);
        }
        catch { }
    }
}

/// <summary>
/// The update control: check Bratavio for a newer version, then download and
/// install it. The download is verified before it runs, because an auto-update
/// is code executed on the machine.
/// </summary>
public sealed class UpdatePanel : StackPanel
{
    private readonly TextBlock _text = Kit.T("", 13, null, false, true);
    private readonly Button _check = Btn("Check for updates");
    private readonly Button _install = Btn("Download and install");

    private static Button Btn(string text) => new() { Content = text, Margin = new Thickness(0, 0, 10, 0) };

    public UpdatePanel()
    {
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0) };
        buttons.Children.Add(_check);
        buttons.Children.Add(_install);

        Children.Add(_text);
        Children.Add(buttons);

        // Stays hidden until Refresh finds a pending update.
        _install.Visibility = Visibility.Collapsed;

        // Busy catches every exception, so none escapes these async handlers.
        _check.Click += async (_, _) => await Check();
        _install.Click += async (_, _) => await Install();

        _text.Text = $"You have version {Store.Version}.";
    }

    /// <summary>Sets the control back to what it was, when Settings opens again.</summary>
    public void Refresh()
    {
        // With no pending update, the text is left as it is.
        if (Store.PendingUpdate is not { } u) return;
        // Size is in bytes: 15,728,640 / 1,048,576 shows 15.0 MB. TrimEnd drops the trailing
        // newline when Notes is empty.
        _text.Text = $"Version {u.Version} is available ({u.Size / 1048576.0:0.0} MB). You have {Store.Version}.\n{u.Notes}".TrimEnd();
        _install.Visibility = Visibility.Visible;
    }

    private Task Check() => Busy(async () =>
    {
        // The old result is cleared first, so a failed check leaves no stale install button.
        _install.Visibility = Visibility.Collapsed;
        Store.PendingUpdate = null;
        try
        {
            var result = await Store.Client.CheckForUpdateAsync();
            // An update can be reported without a package to install. That case falls to the
            // product-page message below.
            Store.PendingUpdate = result.Update;
            if (result.Update != null)
                Refresh();
            else if (result.UpdateAvailable)
                _text.Text = $"Version {result.LatestVersion} is out. Download it from {Store.ProductUrl}.";
            else
                _text.Text = $"You have the latest version ({Store.Version}).";
        }
        catch (UpdateVerificationException ex) { _text.Text = ex.Message; }
        catch (MintUnreachableException) { _text.Text = "The update server could not be reached."; }
    });

    private Task Install() => Busy(async () =>
    {
        if (Store.PendingUpdate is not { } update) return;
        try
        {
            // Progress reports values from 0 to 1, so 0.42 shows as 42%.
            var progress = new Progress<double>(p => _text.Text =
                $"Downloading version {update.Version}… {p * 100:0}%");

            var file = await Store.Client.DownloadUpdateAsync(update, progress);
            _text.Text = "Verified. Installing…";

            // The installer replaces this copy of Volt, so it cannot run
            // unless Volt closes first.
            Store.Client.LaunchInstaller(file, update,
                "/SILENT /SUPPRESSMSGBOXES /NORESTART");
            // Reached only after LaunchInstaller returns without throwing. Every exception in the
            // try leaves Volt running.
            App.QuitForUpdate();
        }
        catch (UpdateVerificationException ex) { _text.Text = ex.Message; }
        catch (MintUnreachableException) { _text.Text = "The update could not be downloaded. Nothing was installed."; }
        catch (System.ComponentModel.Win32Exception) { _text.Text = "The installer was not allowed to start. Nothing was installed."; }
    });

    /// <summary>
    /// While Check or Install runs, a click on either button returns at once.
    /// </summary>
    private bool _busy;

    private async Task Busy(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        // Anything the action does not catch is logged and its message shown.
        try { await action(); }
        catch (Exception ex) { Log.Write("Update: " + ex); _text.Text = "Something went wrong: " + ex.Message; }
        finally { _busy = false; }
    }
}
