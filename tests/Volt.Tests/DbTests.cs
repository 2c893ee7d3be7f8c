using Volt.Core;

namespace Volt.Tests;

[Collection("Env")]
public sealed class DbTests
{
    static SampleRow S(long ts, double pct, int state, bool ac, double? watts) =>
        new() { Ts = ts, Pct = pct, State = state, Ac = ac, Watts = watts, Volts = 12 };

    [Fact]
    public void Series_are_bucketed_and_watts_split_by_charging_and_discharging()
    {
        using var _ = new TempData();
        using var db = new Db();
        db.InsertSample(S(1000, 50, BatState.Charging, true, 20));
        db.InsertSample(S(1100, 40, BatState.Discharging, false, 10));
        db.InsertSample(S(1300, 30, BatState.Discharging, false, 6));

        var b = db.GetSeries(0, 2000, 300);
        Assert.Equal([900L, 1200L], b.Ts);
        Assert.Equal([45.0, 30.0], b.Pct);
        Assert.Equal([0.5, 0.0], b.Ac);
        Assert.Equal([20.0, double.NaN], b.ChargeWatts);
        Assert.Equal([10.0, 6.0], b.DischargeWatts);

        var raw = db.GetSeries(1100, 1300);
        Assert.Equal([1100L, 1300L], raw.Ts);
        Assert.Equal([double.NaN, double.NaN], raw.ChargeWatts);
    }

    [Fact]
    public void Sessions_overlapping_a_span_come_newest_first_without_the_short_ones()
    {
        using var _ = new TempData();
        using var db = new Db();
        long Add(long start, long end) => db.OpenSession(new SessionRow { Kind = BatState.Discharging, Start = start, End = end });
        long a = Add(1000, 2000), b = Add(3000, 4000);
        Add(5000, 5100);
        long d = Add(6000, 7000);

        Assert.Equal([b, a], db.Sessions(1500, 5500).Select(s => s.Id));
        Assert.Equal([d], db.Sessions(0, 10_000, limit: 1).Select(s => s.Id));
    }

    [Fact]
    public void Alerts_respect_their_cooldown_and_are_taken_once()
    {
        using var _ = new TempData();
        using var db = new Db();
        Assert.True(db.AddAlert("upper", 1, "a", "m", cooldownSec: 600));
        Assert.False(db.AddAlert("upper", 1, "b", "m", cooldownSec: 600));
        Assert.True(db.AddAlert("lower", 1, "c", "m", cooldownSec: 600));

        Assert.Equal(["a", "c"], db.TakeUnshownAlerts().Select(a => a.Title));
        Assert.Empty(db.TakeUnshownAlerts());
    }

    [Fact]
    public void Unreadable_settings_fall_back_to_the_defaults()
    {
        using var _ = new TempData();
        using var db = new Db();
        db.SetState("settings", "not settings");
        var s = db.LoadSettings();
        Assert.Equal((80, 20, 60, "system"), (s.Upper, s.Lower, s.Health, s.Theme));
    }
}
