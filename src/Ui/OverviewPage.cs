/*
 * The landing page puts two headline cards (health and charge), four stat tiles, today's charge
 * chart and the last 24 hours of sessions on one screen. A "no battery" card takes the place of
 * the body when recording is on and the latest snapshot reports no battery present. Update
 * rewrites the text, meters and tiles on every call, but refetches the chart, the life estimate
 * and the session table only when the snapshot timestamp changes. Shown sets _loadedTs to -1 so
 * that the next Update with a battery does that refetch.
 */
using System.Windows;
using System.Windows.Controls;
using Volt.Core;
using Orientation = System.Windows.Controls.Orientation;

namespace Volt.Ui;

/// <summary>The landing page: health, current charge and the last day on one screen.</summary>
public sealed class OverviewPage : PageBase
{
    public override string Title => "Overview";

    /// <summary>
    /// _none and _body are toggled together in Update, so only one of them is visible at a time.
    /// </summary>
    private readonly Border _none;
    private readonly StackPanel _body;

    private readonly TextBlock _health = Kit.T("–", 40, b: true);
    private readonly TextBlock _verdict = Kit.T("", 17, b: true);
    private readonly TextBlock _healthSub = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly TextBlock _pct = Kit.T("–", 40, b: true);
    private readonly TextBlock _state = Kit.T("", 17, b: true);
    private readonly TextBlock _stateSub = Kit.T("", 12.5, Kit.Dim, wrap: true);
    private readonly Meter _healthMeter = new(8);
    private readonly Meter _pctMeter = new(8);

    private readonly Stat _life = new("Real-world battery life", 24);
    private readonly Stat _cycles = new("Cycle count", 24);
    private readonly Stat _power = new("Power right now", 24);
    private readonly Stat _volts = new("Voltage", 24);

    private readonly LineChart _chart = new()
    {
        Height = 210, YMin = 0, YMax = 100, Format = v => v.ToString("0") + "%"
    };

    private readonly Table _sessions = SessionRows.New();
    private long _loadedTs = -1;

    public OverviewPage()
    {
        _none = Kit.Card(Kit.Stack(6,
            Kit.T("No battery found on this PC", 17, b: true),
            Kit.T("Volt tracks a laptop's battery, and Windows reports none here. It will start by itself if one appears.",
                13, Kit.Dim, wrap: true)), 20);
        // Hidden until Update finds recording on and no battery present.
        _none.Visibility = Visibility.Collapsed;

        _body = Kit.Stack(14,
            Kit.Row(
                Kit.Card(Headline("Battery health", _health, _verdict, _healthMeter, _healthSub)),
                Kit.Card(Headline("Charge", _pct, _state, _pctMeter, _stateSub))),
            Kit.Tiles(_life, _cycles, _power, _volts),
            Kit.Titled("Charge level today", _chart),
            Kit.Titled("Latest sessions  ·  last 24 hours", _sessions));

        Content = Kit.Stack(0, _none, _body);
    }

    /// <summary>A headline stat: a caption, a big figure beside a word, a bar, then a note.</summary>
    private static UIElement Headline(string caption, TextBlock big, TextBlock side, Meter meter,
        TextBlock sub)
    {
        // The smaller word sits against the bottom of the row, raised 9 units, beside the big
        // figure.
        side.VerticalAlignment = VerticalAlignment.Bottom;
        side.Margin = new Thickness(14, 0, 0, 9);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(big);
        row.Children.Add(side);

        meter.Margin = new Thickness(0, 6, 0, 0);
        return Kit.Stack(0,
            Kit.Caption(caption),
            row,
            meter,
            Kit.Stack(10, new Border(), sub));
    }

    public override void Shown() => _loadedTs = -1;      // refresh the chart on the way in

    public override void Update(LiveData d)
    {
        // A null snapshot or a null R leaves this false, so the body stays visible.
        var missing = d.Recording && d.Snap?.R is { Present: false };
        _none.Visibility = missing ? Visibility.Visible : Visibility.Collapsed;
        _body.Visibility = missing ? Visibility.Collapsed : Visibility.Visible;

        var b = d.Battery;
        // Returning here skips the chart and tables and leaves _loadedTs as it was, so they load
        // once a battery reading arrives.
        if (b == null) { _stateSub.Text = missing ? "" : "Waiting for the first reading."; return; }

        var health = Health.Pct(b.FullMwh, b.DesignMwh);
        if (health is { } h)
        {
            _health.Text = $"{h:0}%";
            // The health colour is shared by the figure, the verdict word and the meter.
            _health.Foreground = _verdict.Foreground = Kit.HealthColor(h);
            _verdict.Text = Health.Verdict(h);
            _healthMeter.Set(h, Kit.HealthColor(h));
            _healthSub.Text = $"{Health.Explain(h)} A full charge is now {Fmt.Wh(b.FullMwh)}; it was {Fmt.Wh(b.DesignMwh)} when new.";
        }
        else
        {
            _health.Text = "–"; _health.Foreground = _verdict.Foreground = Kit.Dim;
            _verdict.Text = "Not reported";
            // Without a health figure the meter is emptied and called without a colour.
            _healthMeter.Set(0);
            _healthSub.Text = "This battery does not tell Windows its design or full-charge capacity, so its health cannot be worked out.";
        }

        var cfg = d.Cfg;
        bool charging = b.State == BatState.Charging, discharging = b.State == BatState.Discharging;
        _pct.Text = Fmt.Pct(b.Pct);
        _state.Text = BatState.Name(b.State, b.OnAc);
        _state.Foreground = charging ? Kit.Good : discharging ? Kit.Accent : Kit.Dim;
        // The bar turns red only while discharging at or below the lower limit; for example, 18%
        // against a 20% limit shows red on battery but green while charging.
        _pctMeter.Set(b.Pct, discharging && b.Pct <= cfg.Lower ? Kit.Bad : charging ? Kit.Good : Kit.Accent);
        // EtaSec is optional and appended only when present: as time to full while charging, and
        // as time left while discharging.
        _stateSub.Text = charging
            ? $"{Fmt.Watts(b.Watts)} going in" + (b.EtaSec is { } e ? $"  ·  full in about {Fmt.Span(e)}" : "")
            : discharging
                ? $"{Fmt.Watts(b.Watts)} being drawn" + (b.EtaSec is { } r ? $"  ·  about {Fmt.Span(r)} left at this rate" : "")
                : "On mains power; the battery is neither charging nor discharging.";

        _cycles.Set(b.Cycles?.ToString() ?? "–",
            b.Cycles == null ? "not reported by this battery" : "full charges' worth of use so far");
        _power.Set(Fmt.Watts(b.Watts), charging ? "into the battery" : discharging ? "out of the battery" : "battery at rest");
        _volts.Set(Fmt.Volts(b.Volts), b.Volts == null ? "not reported by this battery" : null);

        if (d.Snap.Ts == _loadedTs) return;              // the chart only moves with a new snapshot
        // Recorded before the fetches so that later Updates carrying this same snapshot skip them.
        _loadedTs = d.Snap.Ts;

        // Bucket 0 fetches today's readings unbucketed, as ChargePage does for its "today" span.
        long from = Fmt.Unix(Fmt.Today);
        var s = App.Data.GetSeries(from, d.Now, 0);
        var (onBatt, onMains) = Lines.Split(s.Pct, s.Ac);
        _chart.Refs = [(cfg.Upper, $"Upper limit {cfg.Upper}%"), (cfg.Lower, $"Lower limit {cfg.Lower}%")];
        // The axis runs at least an hour past the start of today, as on ChargePage.
        _chart.Set(s.Ts, from, Math.Max(d.Now, from + 3600),
            new ChartSeries { Name = "On battery", Stroke = Kit.Accent, Values = onBatt, Fill = true },
            new ChartSeries { Name = "Plugged in", Stroke = Kit.Good, Values = onMains, Fill = true });

        // The life estimate uses the past seven days of sessions and, like the chart, refreshes
        // only with a new snapshot.
        SessionRows.ShowLife(_life, LifeEstimate.From(App.Data.Sessions(d.Now - 7 * 86_400, d.Now)));
        SessionRows.Fill(_sessions, App.Data.Sessions(d.Now - 86_400, d.Now, 6), d.Now,
            "No charge or discharge sessions yet.");
    }
}
