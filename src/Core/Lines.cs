namespace Volt.Core;

/// <summary>
/// Splits the charge series into an on-battery line and a plugged-in line, so the charts can
/// colour the two apart.
/// </summary>
public static class Lines
{
    /// <summary>
    /// A point goes to the mains line where its averaged ac is 0.5 or more, else to the battery
    /// line; the other line holds NaN there, which breaks it. Where the side changes, the first
    /// point of the new side also ends the old line, so the two lines join.
    /// </summary>
    public static (double[] OnBattery, double[] OnMains) Split(double[] pct, double[] ac)
    {
        var batt = new double[pct.Length];
        var mains = new double[pct.Length];
        Array.Fill(batt, double.NaN);
        Array.Fill(mains, double.NaN);
        for (int i = 0; i < pct.Length; i++)
        {
            bool onMains = ac[i] >= 0.5;
            (onMains ? mains : batt)[i] = pct[i];
            if (i > 0 && onMains != ac[i - 1] >= 0.5) (onMains ? batt : mains)[i] = pct[i];
        }
        return (batt, mains);
    }
}
