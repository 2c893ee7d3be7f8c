namespace Volt.Core;

/// <summary>
/// Simulation mode. Activated by `--simulate` or VOLT_SIMULATE=1.
///
/// In this mode nothing is read from the real battery and the history goes to
/// a separate database, so the dashboard can be demonstrated without a
/// battery. Removing the flag never changes the user's real data.
/// </summary>
public static class Sim
{
    public static bool Enabled { get; private set; }

    /// <summary>Simulated seconds per real second.</summary>
    public static double Speed { get; private set; } = 30;
    /// <summary>Capacity the simulated cell starts at, in percent of new.</summary>
    public static double Health { get; private set; } = 88;
    /// <summary>How much simulated ageing to squeeze into the run.</summary>
    public static int Days { get; private set; } = 90;

    public static void Init(string[] args)
    {
        // The environment variable must be exactly "1"; any other value leaves simulation off.
        Enabled = args.Contains("--simulate") || Environment.GetEnvironmentVariable("VOLT_SIMULATE") == "1";
        // Values out of range are clamped rather than rejected. A malformed value keeps the
        // default.
        Speed  = Math.Clamp(Arg(args, "--sim-speed", Speed), 1, 600);
        Health = Math.Clamp(Arg(args, "--sim-health", Health), 20, 105);
        // Days is truncated toward zero after clamping, so a value of 2.9 gives 2.
        Days   = (int)Math.Clamp(Arg(args, "--sim-days", Days), 1, 400);
    }

    /// <summary>A number following the named flag, or the fallback when absent or malformed.</summary>
    private static double Arg(string[] args, string name, double fallback)
    {
        // If the flag is the last argument, there is no value after it, so the fallback is used.
        // Invariant culture means "1.5" parses the same on every locale.
        int i = Array.IndexOf(args, name);
        return i >= 0 && i + 1 < args.Length
            && double.TryParse(args[i + 1],
                System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : fallback;
    }
}
