using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Volt.Core;

namespace Volt.Ui;

/// <summary>
/// How a list of charges and discharges is laid out in a table.
/// </summary>
internal static class SessionRows
{
    /// <summary>The table's seven columns.</summary>
    public static Table New() => new(
        ("Type", 0.9, false), ("Started", 1.5, false), ("Ended", 1.0, false), ("Lasted", 0.9, false),
        ("Charge", 1.2, false), ("Change", 0.8, true), ("Average power", 1.0, true));

    /// <summary>Fills the table from the list loaded by the caller, which does its own reads.</summary>
    public static void Fill(Table table, List<SessionRow> sessions, long now, string empty)
    {
        // The highest Id counts as the newest session. Only it can show "in progress", and only if
        // it ended under 150 seconds before now.
        long latest = sessions.Count > 0 ? sessions.Max(s => s.Id) : 0;
        // The colour callback indexes sessions by row, so rows must stay in the list's order.
        table.SetRows(sessions.Select(s => new[]
        {
            s.Kind == SessionKind.Charge ? "Charge" : "Discharge",
            Fmt.Local(s.Start).ToString("ddd d MMM, HH:mm"),
            s.Id == latest && now - s.End < 150 ? "in progress" : Fmt.Local(s.End).ToString("HH:mm"),
            Fmt.Span(s.Seconds),
            $"{s.StartPct:0}% → {s.EndPct:0}%",
            (s.Change > 0 ? "+" : s.Change < 0 ? "−" : "") + System.Math.Abs(s.Change).ToString("0") + "%",
            Fmt.Watts(s.AvgWatts)
        }).ToList(),
            (r, c) => c == 0 ? (sessions[r].Kind == SessionKind.Charge ? Kit.Good : Kit.Accent) : null, empty);
    }

    /// <summary>Shows an estimated life tile, or says it cannot yet if there is no estimate.</summary>
    public static void ShowLife(Stat tile, LifeEstimate? e)
    {
        // With no estimate the tile shows a dash and what it is waiting for.
        if (e is null)
            tile.Set("–", "needs some time on battery in the last 7 days", null);
        else
            tile.Set(Fmt.Hours(e.FullHours), $"from full to empty, judged from {e.Sessions} session{(e.Sessions == 1 ? "" : "s")} and {e.Hours:0.#} hours on battery in the last 7 days", null);
    }
}
