/*
 * Shows how the battery charge moved over a picked span (today, 7 days or 30 days): a charge-level
 * chart split into on-battery and plugged-in lines, a power chart, four stat tiles and a CSV
 * export of readings. Choosing a pill sets _days and calls Load, and Shown also calls Load. Update
 * calls Load only when the live snapshot's timestamp differs from the one recorded at the last
 * load. Load turns _days into a period, a bucket size and a gap, then fills both charts, the
 * session totals and the low/high tiles. The export reuses Period, so it covers the same span as
 * the charts.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Volt.Core;

namespace Volt.Ui;

/// <summary>How the charge has moved, over a span the user picks.</summary>
public sealed class ChargePage : PageBase
{
    public override string Title => "Charge level";

    /// <summary>
    /// Drives both Period and the bucket choice in Load; any value other than 0 or 7 gets hourly
    /// buckets.
    /// </summary>
    private int _days = 0;            // 0 is today

    private readonly LineChart _level = new() { Height = 260, YMin = 0, YMax = 100, Format = v => v.ToString("0") + "%" };
    private readonly LineChart _power = new() { Height = 180, Format = v => Fmt.Watts(v) };
    private readonly Stat _onBattery = new("Time on battery", 24);
    private readonly Stat _charging = new("Time charging", 24);
    private readonly Stat _low = new("Lowest charge", 24);
    private readonly Stat _high = new("Highest charge", 24);
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);
    /// <summary>
    /// Timestamp of the "live" snapshot when Load last ran, or -1 if there was none; Update
    /// compares it to decide whether to reload.
    /// </summary>
    private long _loadedTs = -1;

    public ChargePage()
    {
        var csv = new Button { Content = "Export to CSV" };
        csv.Click += (_, _) =>
        {
            // The period is worked out at click time, so the export ends at the current moment
            // rather than at the last load.
            var (from, to) = Period();
            Kit.RunExport(_note, "volt-readings", "readings", f => Export.Readings(App.Data, from, to, f));
        };

        var pills = Kit.Pills([("Today", 0), ("7 days", 7), ("30 days", 30)], _days,
            v => { _days = v; Load(); });

        Content = Kit.Stack(14,
            Kit.Bar(pills, csv, _note),
            Kit.Titled("Charge level", _level),
            Kit.Tiles(_onBattery, _charging, _low, _high),
            Kit.Titled("Power  ·  watts going into the battery while charging, and drawn from it on battery", _power));
    }

    /// <summary>From when on: 0 is today, otherwise how many days back from now.</summary>
    private (long from, long to) Period()
    {
        long now = Fmt.Now;
        // For example, _days = 7 gives from = now − 604,800; the long literal keeps the product in
        // long arithmetic.
        return (_days == 0 ? Fmt.Unix(Fmt.Today) : now - _days * 86_400L, now);
    }

    public override void Shown() { _note.Text = ""; Load(); }

    public override void Update(LiveData d)
    {
        if (d.Snap != null && d.Snap.Ts != _loadedTs) Load();
    }

    private void Load()
    {
        var (from, now) = Period();
        // Read from the data store's "live" state rather than the LiveData passed to Update; a
        // missing state stores -1.
        _loadedTs = App.Data.GetState<Snapshot>("live")?.Ts ?? -1;

        // today at full resolution; longer spans are downsampled first
        var (bucket, gap) = _days switch { 0 => (0, 300), 7 => (600, 1800), _ => (3600, 7200) };
        var cfg = App.Data.LoadSettings();

        // The bucket from the switch is 0 for today, 600 s for 7 days and 3600 s otherwise.
        var s = App.Data.GetSeries(from, now, bucket);
        // Splits the percentages by AC state into two value arrays, both plotted against the same
        // s.Ts.
        var (onBatt, onMains) = Lines.Split(s.Pct, s.Ac);

        // The gap is 300 s for today, 1800 s for 7 days and 7200 s for longer spans, a few times
        // the bucket size each time.
        _level.GapSec = _power.GapSec = gap;
        _level.Refs = [(cfg.Upper, $"Upper limit {cfg.Upper}%"), (cfg.Lower, $"Lower limit {cfg.Lower}%")];
        // The axis end is at least an hour past from, so just after midnight the "today" chart
        // still spans an hour.
        _level.Set(s.Ts, from, Math.Max(now, from + 3600),
            new ChartSeries { Name = "On battery", Stroke = Kit.Accent, Values = onBatt, Fill = true },
            new ChartSeries { Name = "Plugged in", Stroke = Kit.Good, Values = onMains, Fill = true });
        _power.Set(s.Ts, from, Math.Max(now, from + 3600),
            new ChartSeries { Name = "Charging", Stroke = Kit.Good, Values = s.ChargeWatts },
            new ChartSeries { Name = "On battery", Stroke = Kit.Orange, Values = s.DischargeWatts });

        var sessions = App.Data.Sessions(from, now);
        // Each session is clipped to [from, now] before summing; for example, a session from 08:00
        // to 10:00 with from at 09:00 adds 3600 s, and Max(0, …) stops a session outside the
        // period from adding a negative amount.
        long Sum(int kind) => sessions.Where(x => x.Kind == kind)
            .Sum(x => Math.Max(0, Math.Min(x.End, now) - Math.Max(x.Start, from)));
        int N(int kind) => sessions.Count(x => x.Kind == kind);

        // The plural "s" is dropped only for exactly one session, so zero reads "0 sessions".
        _onBattery.Set(Fmt.Span(Sum(SessionKind.Discharge)), $"in {N(SessionKind.Discharge)} session{(N(SessionKind.Discharge) == 1 ? "" : "s")}");
        _charging.Set(Fmt.Span(Sum(SessionKind.Charge)), $"in {N(SessionKind.Charge)} session{(N(SessionKind.Charge) == 1 ? "" : "s")}");

        var (lo, hi) = App.Data.PctRange(from, now);
        // The lowest charge is flagged at or below the lower limit, but the highest only when it
        // is strictly above the upper limit.
        _low.Set(Fmt.Pct(lo), null, lo <= cfg.Lower ? Kit.Watch : null);
        _high.Set(Fmt.Pct(hi), null, hi > cfg.Upper ? Kit.Watch : null);
    }
}
