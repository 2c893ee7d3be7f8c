/*
 * Tracks battery wear as full-charge capacity over design capacity. Update refreshes the four
 * tiles from every live battery reading and calls Load when 600 seconds have passed since the last
 * load; Shown and the span pills also call Load. Load keeps capacity readings that have a health
 * value, reduces them to the last one of each local day, and charts only the days inside the
 * picked span. The insight text and the month table use the whole history whatever span is picked.
 * The CSV export always covers every capacity reading from time 0 to now.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Volt.Core;

namespace Volt.Ui;

/// <summary>Full-charge capacity as a share of the design capacity: one number a day, only when it changes.</summary>
public sealed class HealthPage : PageBase
{
    public override string Title => "Battery health";

    /// <summary>
    /// With 0 the chart starts at the first daily reading rather than a fixed number of days back.
    /// </summary>
    private int _days = 90;           // 0 is all of it
    /// <summary>
    /// Starts at 0, so the first Update after construction meets the 600-second test and loads.
    /// </summary>
    private long _loadedAt;

    private readonly Stat _health = new("Battery health", 24);
    private readonly Stat _full = new("Full-charge capacity", 24);
    private readonly Stat _design = new("Design capacity", 24);
    private readonly Stat _cycles = new("Cycle count", 24);
    private readonly TextBlock _insight = Kit.T("", 13.5, wrap: true);
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);

    /// <summary>
    /// Points are a day or more apart, so GapSec is set to the largest double rather than a span in
    /// seconds.
    /// </summary>
    private readonly LineChart _chart = new()
    {
        Height = 260, Markers = true, GapSec = double.MaxValue, Format = v => v.ToString("0.#") + "%"
    };

    private readonly Table _table = new(("Month", 1.4, false), ("Full-charge capacity", 1.2, true),
        ("Health", 0.8, true), ("Change", 0.8, true), ("Cycle count", 0.8, true));

    public HealthPage()
    {
        var csv = new Button { Content = "Export to CSV" };
        csv.Click += (_, _) => Kit.RunExport(_note, "volt-capacity", "capacity readings",
            f => Export.Capacity(App.Data, 0, Fmt.Now, f));

        var pills = Kit.Pills([("3 months", 90), ("1 year", 365), ("All", 0)], _days, v => { _days = v; Load(); });

        Content = Kit.Stack(14,
            Kit.Tiles(_health, _full, _design, _cycles),
            Kit.Bar(pills, csv, _note),
            Kit.Card(_insight),
            Kit.Titled("Full-charge capacity over time  ·  as a share of the design capacity", _chart),
            Kit.Titled("Month by month", _table));
    }

    public override void Shown() { _note.Text = ""; Load(); }

    public override void Update(LiveData d)
    {
        var b = d.Battery;
        if (b != null)
        {
            var h = Health.Pct(b.FullMwh, b.DesignMwh);
            // Health.Pct returns a nullable value, and without one the tile shows a dash and a
            // note instead of a colour.
            if (h is { } p) _health.Set($"{p:0.0}%", Health.Verdict(p), Kit.HealthColor(p));
            else _health.Set("–", "not reported by this battery");

            _full.Set(Fmt.Wh(b.FullMwh), "what a full charge holds today");
            _design.Set(Fmt.Wh(b.DesignMwh), "what it held when new");
            _cycles.Set(b.Cycles?.ToString() ?? "–",
                b.Cycles == null ? "not reported by this battery" : null);
        }
        // Throttles the database work to once every ten minutes, while the tiles above update on
        // every call.
        if (d.Now - _loadedAt >= 600) Load();
    }

    private void Load()
    {
        long now = Fmt.Now;
        _loadedAt = now;
        var cfg = App.Data.LoadSettings();

        // keep the last reading of each day
        var all = App.Data.Capacities(0, now).Where(c => c.HealthPct != null)
            .GroupBy(c => Fmt.Local(c.Ts).Date).Select(g => g.Last()).ToList();
        // For example, _days = 90 gives from = now − 7,776,000; with "All" and no readings yet,
        // from falls back to one day ago.
        long from = _days == 0 ? (all.Count > 0 ? all[0].Ts : now - 86_400) : now - _days * 86_400L;
        var pts = all.Where(c => c.Ts >= from).ToList();

        var vals = pts.Select(c => c.HealthPct!.Value).ToArray();
        if (vals.Length > 0)
        {
            // The bounds are rounded outward to multiples of 5 with at least 10 points between
            // them; for example, a single value of 98.5 gives lo 95 and hi 100, then YMin =
            // min(95, 90) = 90. With no values, the previous bounds stay.
            double lo = Math.Floor((vals.Min() - 2) / 5) * 5;
            double hi = Math.Ceiling((vals.Max() + 1) / 5) * 5;
            _chart.YMin = Math.Max(0, Math.Min(lo, hi - 10));
            _chart.YMax = hi;
        }
        _chart.Refs = [(cfg.Health, $"Alert below {cfg.Health}%")];
        // The axis spans at least one day, so a single reading still has room.
        _chart.Set(pts.Select(c => c.Ts).ToArray(), from, Math.Max(now, from + 86_400),
            new ChartSeries { Name = "Health", Stroke = Kit.Accent, Values = vals, Fill = true });

        _insight.Foreground = Kit.Fg;
        // At least two daily readings spread over 14 days are needed, counted over all history and
        // not just the charted span.
        if (all.Count < 2 || all[^1].Ts - all[0].Ts < 14 * 86_400L)
        {
            _insight.Foreground = Kit.Dim;
            _insight.Text = "Wear shows over weeks and months, not days. Volt notes the battery's capacity every day; after a couple of weeks this page shows how fast it is falling.";
        }
        else
        {
            double first = all[0].HealthPct!.Value, last = all[^1].HealthPct!.Value;
            double days = (all[^1].Ts - all[0].Ts) / 86_400.0;
            // Works out the linear drop per 30 days; for example, 95% falling to 93% over 60 days
            // gives 2 / 60 × 30 = 1.0 point a month.
            double perMonth = (first - last) / days * 30;
            string span = $"since {Fmt.Local(all[0].Ts):d MMM yyyy}";

            // Any rate below 0.05, including a rise, reads as steady. The projection is added only
            // while last is above the limit; for example, 93% at 1.0 a month against an 80% limit
            // gives Months(13), or "13 months".
            _insight.Text = perMonth < 0.05
                ? $"Health has held steady {span}: {first:0.0}% then, {last:0.0}% now."
                : $"Health has fallen from {first:0.0}% to {last:0.0}% {span}, about {perMonth:0.0} points a month." +
                  (last > cfg.Health ? $" At that pace it reaches your {cfg.Health}% limit in roughly {Months((last - cfg.Health) / perMonth)}." : "");
        }

        // Groups the daily readings by local calendar month and keeps the last one of each, in the
        // order the readings arrive.
        var months = all.GroupBy(c => new DateTime(Fmt.Local(c.Ts).Year, Fmt.Local(c.Ts).Month, 1))
            .Select(g => (g.Key, Row: g.Last())).ToList();
        var rows = new List<string[]>();
        // Builds the rows newest first; the change is measured against the previous entry in the
        // list, which is not always the previous calendar month when months are missing.
        for (int i = months.Count - 1; i >= 0; i--)
        {
            var (key, r) = months[i];
            double? change = i > 0 && r.HealthPct != null && months[i - 1].Row.HealthPct != null
                ? r.HealthPct.Value - months[i - 1].Row.HealthPct!.Value : null;
            // A change within ±0.04 shows without a sign, matching its rounding to 0.0, and a fall
            // uses the Unicode minus sign.
            rows.Add([key.ToString("MMMM yyyy"), Fmt.Wh(r.FullMwh), Fmt.Pct1(r.HealthPct),
                change == null ? "–" : (change > 0.04 ? "+" : change < -0.04 ? "−" : "") +
                    Math.Abs(change!.Value).ToString("0.0"), r.Cycles?.ToString() ?? "–"]);
        }
        _table.SetRows(rows, emptyText: "No capacity readings yet.");
    }

    /// <summary>
    /// For example, 36 gives "3 years", 10 gives "10 months", and anything under 1.5 gives "a
    /// month".
    /// </summary>
    private static string Months(double months) =>
        months >= 24 ? $"{months / 12:0} years" : months >= 1.5 ? $"{months:0} months" : "a month";
}
