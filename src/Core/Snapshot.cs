namespace Volt.Core;

/// <summary>
/// A battery reading at an instant, with the machine and process it came from.
/// </summary>
public sealed class Snapshot {
    public long Ts { get; set; }
    /// <summary>
    /// Never null on a new snapshot.
    /// </summary>
    public Reading R { get; set; } = new();
    public string Machine { get; set; } = "";
    public int Pid { get; set; }
    public bool Simulated { get; set; }
}

/// <summary>
/// Battery state codes as stored in samples and sessions, and their display names.
/// </summary>
public static class BatState {
    /// <summary>
    /// These values are stored as integers in the database, so renumbering them would change what
    /// existing rows mean.
    /// </summary>
    public const int Idle = 0, Charging = 1, Discharging = 2;

    /// <summary>
    /// Any code other than Charging or Discharging is shown by whether mains power is present.
    /// </summary>
    public static string Name(int state, bool onAc) => state switch {
        Charging => "Charging",
        Discharging => "On battery",
        _ => onAc ? "Plugged in, not charging" : "Idle",
    };
}

/// <summary>
/// Session kinds as stored in the sessions table: the BatState code the session ran in.
/// </summary>
public static class SessionKind {
    public const int Charge = BatState.Charging, Discharge = BatState.Discharging;
}

/// <summary>
/// A battery reading in readable units: charge, state, power, voltage, capacities, cycle count,
/// time remaining, and the battery's name, chemistry and source.
/// </summary>
public sealed class Reading {
    public bool Present { get; set; }
    public double Pct { get; set; }
    public int State { get; set; }
    public bool OnAc { get; set; }
    public double? Watts { get; set; }
    public double? Volts { get; set; }
    public double? RemainingMwh { get; set; }
    public double? FullMwh { get; set; }
    public double? DesignMwh { get; set; }
    public int? Cycles { get; set; }
    public long? EtaSec { get; set; }
    public string Name { get; set; } = "";
    public string Chemistry { get; set; } = "";
    public string Source { get; set; } = "";
}
