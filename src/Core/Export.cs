using System.Globalization;
using System.IO;
using System.Text;

namespace Volt.Core;

/// <summary>
/// Csv exports for the Data view. One range, three tables, always written as utf-8 with a bom
/// (Excel relies on the bom to pick the encoding; other readers ignore the three extra bytes).
/// Saving happens in the ui — this writes to a path it's handed. Each export returns the number
/// of rows it wrote.
/// </summary>
public static class Export {
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Passing true writes the BOM; false as the second argument overwrites any file already there.
    /// </summary>
    static StreamWriter Open(string file) => new(file, false, new UTF8Encoding(true));

    /// <summary>
    /// Times are written in local time without an offset.
    /// </summary>
    static string Time(long ts) => Fmt.Local(ts).ToString("yyyy-MM-dd HH:mm:ss");

    static string Num(double? v, string format) => v.HasValue ? v.Value.ToString(format, Inv) : "";

    static string State(int state, bool ac) => state switch {
        BatState.Discharging => "Discharging",
        BatState.Charging => "Charging",
        _ => ac ? "Plugged in" : "Idle",
    };

    public static int Readings(Db db, long from, long to, string file) {
        using var w = Open(file);
        w.Write("Time,Charge %,State,On mains,Watts,Volts,Remaining mWh,Minutes remaining\r\n");
        return db.ReadSamples(from, to, s => w.Write(string.Join(",",
            Time(s.Ts), Num(s.Pct, "0.#"), State(s.State, s.Ac), s.Ac ? "Yes" : "No",
            Num(s.Watts, "0.00"), Num(s.Volts, "0.000"), Num(s.Mwh, "0"),
            s.Eta is { } eta ? (eta / 60).ToString(Inv) : "") + "\r\n"));
    }

    public static int Sessions(Db db, long from, long to, string file) {
        // Sessions leaves out spans shorter than two minutes, so they never show up in this file.
        var rows = db.Sessions(from, to); // newest first; a table reads better oldest first
        rows.Reverse();
        using var w = Open(file);
        w.Write("Type,Started,Ended,Minutes,Start %,End %,Change %,Average watts\r\n");
        foreach (var s in rows) w.Write(string.Join(",",
            s.Kind == BatState.Charging ? "Charge" : "Discharge", Time(s.Start), Time(s.End),
            (s.Seconds / 60d).ToString("0.#", Inv), Num(s.StartPct, "0.#"), Num(s.EndPct, "0.#"),
            Num(s.Change, "0.#"), Num(s.AvgWatts, "0.00")) + "\r\n");
        return rows.Count;
    }

    public static int Capacity(Db db, long from, long to, string file) {
        var rows = db.Capacities(from, to);
        using var w = Open(file);
        w.Write("Time,Design capacity mWh,Full-charge capacity mWh,Health %,Cycle count\r\n");
        foreach (var c in rows) w.Write(string.Join(",",
            Time(c.Ts), Num(c.DesignMwh, "0"), Num(c.FullMwh, "0"), Num(c.HealthPct, "0.0"),
            c.Cycles is { } cy ? cy.ToString(Inv) : "") + "\r\n");
        return rows.Count;
    }
}
