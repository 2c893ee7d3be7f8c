namespace Volt.Core;

/// <summary>
/// How much life is left on a charge, worked out from the laptop's own
/// history rather than from the manufacturer's nominal battery life.
/// </summary>
/// <param name="AvgWatts">
/// Mean draw while discharging, or null if no session reported a power figure.
/// </param>
public sealed record LifeEstimate(double FullHours, int Sessions, double Hours, double Drop, double? AvgWatts)
{
    /// <summary>Null when there is no discharge history to work from yet.</summary>
    public static LifeEstimate? From(IEnumerable<SessionRow> sessions)
    {
        // Only discharging runs of at least ten minutes that lost at least two points are kept.
        // This stops short or flat runs from dividing by a near-zero drop.
        var list = sessions.Where(s => s.Kind == BatState.Discharging
            && s.Seconds >= 600 && s.StartPct - s.EndPct >= 2).ToList();
        if (list.Count == 0) return null;

        double secs = list.Sum(s => s.Seconds);
        double drop = list.Sum(s => s.StartPct - s.EndPct);

        var watts = list.Where(s => s.AvgWatts is not null).ToList();
        // The mean is weighted by time, so a long session counts for more than a short one.
        double? avg = watts.Count == 0 ? null
            : watts.Sum(s => s.AvgWatts!.Value * s.Seconds) / watts.Sum(s => s.Seconds);

        // For example, 7200 s of use over a 40-point drop gives 7200 / 40 * 100 / 3600 = 5 hours
        // on a full charge.
        return new LifeEstimate(secs / drop * 100 / 3600.0, list.Count, secs / 3600.0, drop, avg);
    }
}
