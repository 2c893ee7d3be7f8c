namespace Volt.Core;

/// <summary>
/// Battery health, the figure every vendor tool draws a gauge for and few
/// explain. It is the full charge capacity divided by the original design
/// capacity, so it falls as the battery ages and is independent of whether
/// anything is currently charging.
///
/// Both capacities are in milliwatt-hours, which makes this the energy health
/// rather than the charge health.
/// </summary>
public static class Health
{
    /// <summary>
    /// Level codes increase with wear, so Good &lt; Worn &lt; Replace and callers can compare them
    /// numerically.
    /// </summary>
    public const int Good = 0, Worn = 1, Replace = 2;

    /// <summary>null when either figure is missing or the battery reports none.</summary>
    public static double? Pct(double? fullMwh, double? designMwh)
        => fullMwh is double v && designMwh is > 0 and var d && v > 0 ? v / d * 100 : null;

    /// <summary>
    /// 80% or more is Good, 60% up to 80% is Worn, anything lower is Replace. For example, 79.9
    /// gives Worn and 59.9 gives Replace.
    /// </summary>
    public static int Level(double pct)
        => pct >= 80 ? Good : pct >= 60 ? Worn : Replace;

    public static string Verdict(double pct) => Level(pct) switch
    {
        Good => "Good",
        Worn => "Worn",
        _ => "Replace soon",
    };

    /// <summary>
    /// The wording must stay in step with the thresholds in Level. Each branch rounds the
    /// percentage to a whole number for display.
    /// </summary>
    public static string Explain(double pct) => Level(pct) switch
    {
        Good => $"The battery still holds {pct:0}% of the charge it held when new. Nothing to do.",
        Worn => $"The battery holds {pct:0}% of the charge it held when new, so a full charge lasts noticeably less than it used to. It is still usable.",
        _ => $"The battery holds only {pct:0}% of the charge it held when new. Running time is short and will keep falling; plan a replacement.",
    };
}
