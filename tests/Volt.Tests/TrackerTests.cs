/*
 * Feeds hand-made readings to a Tracker backed by a fresh database in a temporary data folder. It
 * then checks what the Tracker stores: sessions, derived watts, capacity rows and alerts.
 * Timestamps are in seconds and rise from call to call. Settings are passed with each call, so the
 * alert tests switch an alert off or on between readings.
 */
using Volt.Core;

namespace Volt.Tests;

[Collection("Env")]
public sealed class TrackerTests
{
    /// <summary>
    /// Readings are always present and default to 10 W, so tests set only what they vary.
    /// </summary>
    static Reading R(double pct, int state, bool ac = false, double? mwh = null, double? watts = 10,
        double? full = null, double? design = null) =>
        new() { Present = true, Pct = pct, State = state, OnAc = ac, RemainingMwh = mwh, Watts = watts, FullMwh = full, DesignMwh = design };

    [Fact]
    public void Sessions_open_extend_and_close_on_a_state_change_on_idle_and_on_a_gap()
    {
        using var _ = new TempData();
        using var db = new Db();
        var t = new Tracker(db, live: false);
        var cfg = new Settings();

        t.Process(1000, R(50, BatState.Discharging), cfg);
        t.Process(1060, R(49, BatState.Discharging), cfg);
        var first = db.LastSession()!;
        Assert.Equal((1000L, 1060L, 50.0, 49.0), (first.Start, first.End, first.StartPct, first.EndPct));

        // A change of state ends the discharge and opens a session with the next id.
        t.Process(1120, R(49, BatState.Charging, ac: true), cfg);
        Assert.Equal(BatState.Charging, db.LastSession()!.Kind);
        Assert.Equal(first.Id + 1, db.LastSession()!.Id);

        // Idle opens no session; the next charging reading then starts a new one rather than
        // extending the earlier charge.
        t.Process(1180, R(50, BatState.Idle, ac: true), cfg);
        Assert.Equal(first.Id + 1, db.LastSession()!.Id);
        t.Process(1240, R(50, BatState.Charging, ac: true), cfg);
        Assert.Equal(first.Id + 2, db.LastSession()!.Id);

        // One second past GapSec after the last reading, the same state still starts a new
        // session.
        t.Process(1240 + Tracker.GapSec + 1, R(51, BatState.Charging, ac: true), cfg);
        Assert.Equal(first.Id + 3, db.LastSession()!.Id);
    }

    [Fact]
    public void Watts_are_derived_from_the_change_in_energy_and_noise_is_dropped()
    {
        using var _ = new TempData();
        using var db = new Db();
        var t = new Tracker(db, live: false);
        var cfg = new Settings();

        t.Process(1000, R(50, BatState.Discharging, mwh: 50_000, watts: null), cfg);
        // At 3.6 J per mWh, 500 mWh over 60 s gives 30 W.
        t.Process(1060, R(49, BatState.Discharging, mwh: 49_500, watts: null), cfg);   // 1800 J in 60 s
        t.Process(1120, R(49, BatState.Discharging, mwh: 49_499.99, watts: null), cfg); // under 0.2 W
        t.Process(1180, R(40, BatState.Discharging, mwh: 40_000, watts: null), cfg);    // over 300 W

        var watts = new List<double?>();
        db.ReadSamples(0, 2000, s => watts.Add(s.Watts));
        // The first sample has no earlier energy to difference, so its watts stay empty.
        Assert.Null(watts[0]);
        Assert.Equal(30, watts[1]!.Value, 6);
        // 0.01 mWh in 60 s is 0.0006 W and 9499.99 mWh in 60 s is about 570 W, so both are stored
        // as null.
        Assert.Null(watts[2]);
        Assert.Null(watts[3]);
    }

    [Fact]
    public void A_capacity_row_is_added_only_on_a_change_or_once_a_day()
    {
        using var _ = new TempData();
        using var db = new Db();
        var t = new Tracker(db, live: false);
        var cfg = new Settings();

        t.Process(1000, R(50, BatState.Discharging, full: 50_000, design: 57_000), cfg);
        t.Process(1060, R(49, BatState.Discharging, full: 50_000, design: 57_000), cfg);
        // Repeating the same full and design capacity 60 s later adds no row.
        Assert.Single(db.Capacities(0, long.MaxValue));
        t.Process(1120, R(49, BatState.Discharging, full: 49_900, design: 57_000), cfg);
        Assert.Equal(2, db.Capacities(0, long.MaxValue).Count);
        // 86400 s later, the unchanged values are written again.
        t.Process(1120 + 86_400, R(49, BatState.Discharging, full: 49_900, design: 57_000), cfg);
        Assert.Equal(3, db.Capacities(0, long.MaxValue).Count);
    }

    [Fact]
    public void The_upper_alert_is_silent_when_off_and_fires_once_rearmed_only_below_the_limit()
    {
        using var _ = new TempData();
        using var db = new Db();
        var t = new Tracker(db, live: true);
        var on = new Settings();

        // Default Settings have the upper alert on; only this first reading at 80 is taken with it
        // off.
        t.Process(1000, R(80, BatState.Charging, ac: true), new Settings { UpperOn = false });
        t.Process(1060, R(81, BatState.Charging, ac: true), on);       // disarmed while off
        t.Process(1120, R(79.5, BatState.Charging, ac: true), on);     // not far enough back
        t.Process(1180, R(80, BatState.Charging, ac: true), on);
        Assert.Empty(db.TakeUnshownAlerts());

        // Falling to 78.9 rearms the alert where 79.5 did not, so the return to 80 queues one
        // alert of severity 1.
        t.Process(1240, R(78.9, BatState.Charging, ac: true), on);
        t.Process(1300, R(80, BatState.Charging, ac: true), on);
        var alert = Assert.Single(db.TakeUnshownAlerts());
        Assert.Equal(("upper", 1), (alert.Key, alert.Severity));
    }

    [Fact]
    public void The_lower_alert_is_silent_when_off_and_rearmed_by_plugging_in()
    {
        using var _ = new TempData();
        using var db = new Db();
        var t = new Tracker(db, live: true);
        var on = new Settings();

        t.Process(1000, R(20, BatState.Discharging), new Settings { LowerOn = false });
        // After the first reading with the alert off, neither 20.5 nor a fall to 19 raises the
        // lower alert.
        t.Process(1060, R(20.5, BatState.Discharging), on);
        t.Process(1120, R(19, BatState.Discharging), on);
        Assert.Empty(db.TakeUnshownAlerts());

        // Plugging in rearms the alert, and the next discharging reading at 19 fires it.
        t.Process(1180, R(19, BatState.Charging, ac: true), on);
        t.Process(1240, R(19, BatState.Discharging), on);
        Assert.Equal("lower", Assert.Single(db.TakeUnshownAlerts()).Key);
    }

    [Fact]
    public void The_health_alert_fires_below_its_limit_unless_switched_off()
    {
        using var _ = new TempData();
        using var db = new Db();
        var t = new Tracker(db, live: true);

        // With HealthOn false, even this low capacity raises nothing.
        t.Process(1000, R(50, BatState.Discharging, full: 34_000, design: 57_000), new Settings { HealthOn = false });
        t.Process(1060, R(50, BatState.Discharging, full: 35_000, design: 57_000), new Settings());   // 61%
        Assert.Empty(db.TakeUnshownAlerts());

        // Once the alert is back on and health is below the limit, one health alert of severity 2
        // is queued.
        t.Process(1120, R(50, BatState.Discharging, full: 34_000, design: 57_000), new Settings());   // 59.6%
        var alert = Assert.Single(db.TakeUnshownAlerts());
        Assert.Equal(("health", 2), (alert.Key, alert.Severity));
    }
}
