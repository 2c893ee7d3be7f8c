using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Mint.Client;
using Microsoft.Win32;
using Volt.Core;

namespace Volt;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        Sim.Init(args);
        // A test hook with no window: read the battery once, write it out, exit.
        int probe = System.Array.IndexOf(args, "--probe");
        // The flag needs a path after it; "--probe" as the last argument falls through to the
        // other modes.
        if (probe >= 0 && probe + 1 < args.Length)
        {
            Reading reading = (Sim.Enabled
                ? (IBatterySource)new SimulatedBattery(null, null, Sim.Health)
                : new WindowsBattery()).Read(Fmt.Now);
            // The file holds the single reading as indented JSON, written even when no battery is
            // present.
            File.WriteAllText(args[probe + 1],
                JsonSerializer.Serialize(reading, new JsonSerializerOptions { WriteIndented = true }));
            return reading.Present ? 0 : 1;      // 1 = nothing to read
        }

        // The uninstaller's count: the app cannot run its own uninstaller, so the uninstaller runs it.
        if (args.Contains("--mint-uninstall-ping"))
        {
            try
            {
                using var c = Store.NewClient();
                var t = c.PingRemovedAsync();
                // Wait gives up after 12 seconds and returns false, and the && then never reads
                // Result. A faulted task throws from Wait into the catch below.
                bool sent = t.Wait(TimeSpan.FromSeconds(12)) && t.Result;
                Log.Write("Uninstall ping: " + (!c.IsInstallCountingEnabled ? "not sent, the count is switched off" : sent ? "sent" : "not answered"));
            }
            catch (Exception e) { Log.Write("Uninstall ping: " + e.Message); }
            // Always 0, whether sent or not, so a failed count never fails the uninstall that runs
            // it.
            return 0;
        }

        // The hidden updater the installed app runs: look, and download and check, but never open anything.
        if (args.Contains("--check-update"))
        {
            try
            {
                // Blocks on the async check because this mode has no window or message loop to
                // await on.
                var r = Store.Client.CheckForUpdateAsync().GetAwaiter().GetResult();
                var u = r.Update;
                if (u is null) { Log.Write($"Update check: {Store.Version} is the latest (the store has {r.LatestVersion})."); return 0; }

                Log.Write($"Update check: version {u.Version} is available ({u.Size:N0} bytes); its release signature is genuine.");
                if (args.Contains("--download"))
                {
                    string got = Store.Client.DownloadUpdateAsync(u).GetAwaiter().GetResult();
                    Log.Write("Update downloaded and matches its signed hash: " + got);
                }
                // Exit codes for this mode: 0 up to date, 10 update available (downloaded too with
                // --download), 1 check failed.
                return 10;      // an update is waiting
            }
            catch (Exception e) { Log.Write("Update check: " + e.Message); return 1; }
        }

        // Headless test hooks: write a CSV of each kind of data and exit.
        int export = System.Array.IndexOf(args, "--export");
        if (export >= 0 && export + 1 < args.Length)
        {
            Directory.CreateDirectory(args[export + 1]);
            using var db = new Db();
            // 2^62 − 1, a bound past any stored time, so the range takes every row.
            long all = 4611686018427387903;       // every row
            int n = Export.Readings(db, 0, all, Path.Combine(args[export + 1], "volt-readings.csv"));
            int s = Export.Sessions(db, 0, all, Path.Combine(args[export + 1], "volt-sessions.csv"));
            int c = Export.Capacity(db, 0, all, Path.Combine(args[export + 1], "volt-capacity.csv"));
            Log.Write($"Export: {n} readings, {s} sessions, {c} capacity readings to {args[export + 1]}.");
            return 0;
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}

/// <summary>The store connection: licensing, install counting and updates.</summary>
public static class Store
{
    public const string LiveServer = "https://bratavioapps.com";

    // The public keys the store signs licences and releases with.
    private const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    private const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";

    public const string ServerUrl = "https://bratavioapps.com";
    public static readonly System.DateOnly ReleasedOn = new(2026, 10, 16);

    public const string Product = "volt";      // the name the store has the app under
    public static string SiteUrl => "https://bratavioapps.com";
    public static string PrivacyUrl => "https://bratavioapps.com/privacy";
    public static string ProductUrl => "https://bratavioapps.com/p/volt";

    private static MintClient? _client;
    /// <summary>
    /// Only major.minor.build; the revision part of the assembly version is dropped.
    /// </summary>
    public static string Version { get{var v=System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;return $"{v.Major}.{v.Minor}.{v.Build}";} }

    /// <summary>The newest build a background check found, waiting until the user chooses to update.</summary>
    public static UpdateInfo? PendingUpdate { get; set; }
    /// <summary>
    /// One shared client, made on first use. NewClient gives a separate one for callers that
    /// dispose it, as the uninstall ping does, so the shared one stays open.
    /// </summary>
    public static MintClient Client => _client ??= new MintClient(Options());

    public static MintClient NewClient() => new(Options());

    private static MintOptions Options() => new()
    {
        ServerUrl = ServerUrl, Product = Product, AppVersion = Version,
        ReleasedOn = ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        IsFreeApp = true,                    // nothing to pay for
        DataDirectory = Paths.LicenceDir
    };

    /// <summary>Counts the install when a count is due. Call this and walk away.</summary>
    public static void PingIfDue()
    {
        if (Sim.Enabled)                 // a simulated run is not an install
            return;
        // Not awaited. The catch sees only a synchronous throw; a failure inside the returned task
        // is not logged here.
        try { _ = Client.PingIfDueAsync(); }
        catch (Exception ex) { Log.Write("Install count: " + ex.Message); }
    }
}
