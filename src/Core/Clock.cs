using System.Diagnostics;

namespace Volt.Core;

/// <summary>
/// Time for the app. In normal running this is wall clock; in simulation it
/// runs faster than real time.
/// Routing every timestamp through here, rather than calling DateTime.UtcNow
/// directly, is what keeps simulation mode honest: it changes nothing else.
/// </summary>
public static class Clock
{
    static readonly Stopwatch Elapsed = new();
    static long _start;

    /// <summary>Unix seconds. Real time normally, accelerated time under --simulate.</summary>
    public static long Now => _start != 0
        ? _start + (long)(Elapsed.Elapsed.TotalSeconds * Sim.Speed)
        : DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>
    /// Anchor simulated time just after the newest recorded reading, so simulated
    /// samples always sort after the stored history instead of being discarded as old.
    /// </summary>
    public static void StartSimulation(long lastRecorded)
    {
        // If history is already in the future, for example after an earlier fast run, time starts
        // one second past the last reading instead of now.
        _start = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeSeconds(), lastRecorded + 1);
        Elapsed.Restart();
    }
}
