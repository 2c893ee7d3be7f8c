namespace Volt.Core;

/// <summary>
/// One reading as it sits in the samples table — shape follows the table. State uses the
/// BatState codes (BatState.Charging / BatState.Discharging).
/// </summary>
public sealed class SampleRow {
    public long Ts;
    public double Pct;
    public int State;
    public bool Ac;
    public double? Watts;
    public double? Volts;
    public double? Mwh;
    public long? Eta;
}

/// <summary>
/// A charge or discharge span; shape follows the sessions table.
/// </summary>
public sealed class SessionRow {
    public long Id;
    public int Kind;
    public long Start;
    public long End;
    public double StartPct;
    public double EndPct;
    public double WattSum;
    public int WattN;
    public double? StartMwh;
    public double? EndMwh;

    /// <summary>
    /// Seconds can be negative if End comes before Start.
    /// </summary>
    public long Seconds => End - Start;
    public double Change => EndPct - StartPct;

    /// <summary>sample avg, else the mwh delta; short or undeltaed spans stay blank</summary>
    public double? AvgWatts => WattN > 0
        ? WattSum / WattN
        : StartMwh is { } sm && EndMwh is { } em && Seconds >= 120 && Math.Abs(em - sm) > 0
            ? Math.Abs(em - sm) * 3600d / Seconds / 1000
            : null;
}

/// <summary>
/// A capacity reading. Cycles can be null.
/// </summary>
public sealed class CapacityRow {
    public long Ts;
    public double? DesignMwh;
    public double? FullMwh;
    public int? Cycles;

    /// <summary>
    /// Health percentage from the full-charge and design capacities.
    /// </summary>
    public double? HealthPct => Health.Pct(FullMwh, DesignMwh);
}

/// <summary>
/// A stored alert, as read back from the alerts table.
/// </summary>
public sealed class AlertRow {
    public long Id;
    public long Ts;
    public string Key = "";
    public int Severity;
    public string Title = "";
    public string Message = "";
}

/// <summary>
/// A span of samples for the graphs, as parallel arrays sharing Ts.
/// Missing values are NaN; Ac is averaged per bucket.
/// </summary>
public sealed class SeriesData {
    public long[] Ts = Array.Empty<long>();
    public double[] Pct = Array.Empty<double>();
    public double[] Ac = Array.Empty<double>();
    public double[] ChargeWatts = Array.Empty<double>();
    public double[] DischargeWatts = Array.Empty<double>();
    public double[] Volts = Array.Empty<double>();
}
