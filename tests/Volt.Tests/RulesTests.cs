/*
 * Exercises the rules for the life estimate, the health levels and the battery/mains split of a
 * chart series, plus the simulator's argument parsing and simulated battery. SimTests joins the
 * Env collection because it changes static Sim settings and environment variables.
 */
using Volt.Core;

namespace Volt.Tests;

public sealed class RulesTests
{
    /// <summary>
    /// Each session starts at time 0, so seconds is also its length.
    /// </summary>
    static SessionRow Run(int kind, long seconds, double from, double to, double wattSum = 0, int wattN = 0) =>
        new() { Kind = kind, Start = 0, End = seconds, StartPct = from, EndPct = to, WattSum = wattSum, WattN = wattN };

    [Fact]
    public void Life_estimate_follows_its_worked_example_and_weights_watts_by_time()
    {
        var e = LifeEstimate.From([
            Run(BatState.Discharging, 3600, 90, 70, 10, 1),
            Run(BatState.Discharging, 3600, 70, 50, 40, 2)])!;
        // 7200 s over a 40-point drop gives 5 hours on a full charge.
        Assert.Equal(5, e.FullHours, 9);
        Assert.Equal((2, 2.0, 40.0), (e.Sessions, e.Hours, e.Drop));
        // Watts are weighted by time. Averages of 10 W and 20 W over equal hours give 15, whereas
        // averaging the three samples would give 50/3.
        Assert.Equal(15, e.AvgWatts!.Value, 9);
    }

    [Fact]
    public void Life_estimate_leaves_out_charges_short_runs_and_flat_runs()
    {
        // A charge, a 599 s run and a 1.5-point drop are each left out, and with nothing left the
        // estimate is null.
        Assert.Null(LifeEstimate.From([
            Run(BatState.Charging, 3600, 20, 80),
            Run(BatState.Discharging, 599, 90, 70),
            Run(BatState.Discharging, 3600, 90, 88.5)]));
        // A kept run with no watt samples still yields an estimate, only without an average power.
        Assert.Null(LifeEstimate.From([Run(BatState.Discharging, 3600, 90, 70)])!.AvgWatts);
    }

    [Fact]
    public void Health_levels_change_at_their_boundaries()
    {
        // Good holds down to 80, Worn runs from below 80 down to 60, and Replace starts below 60.
        Assert.Equal([Health.Good, Health.Worn, Health.Worn, Health.Replace],
            new[] { 80, 79.9, 60, 59.9 }.Select(Health.Level));
        Assert.Equal(80, Health.Pct(40_000, 50_000));
        // A zero design capacity or an unknown full capacity gives no percentage.
        Assert.Null(Health.Pct(40_000, 0));
        Assert.Null(Health.Pct(null, 50_000));
    }

    [Fact]
    public void Split_puts_each_point_on_its_side_and_the_boundary_on_both()
    {
        // The second array gives each point's mains share. A point off a side becomes NaN so that
        // line breaks there, and the points at 0.5 and at the return to 0 after 1 appear on both
        // lines.
        var (batt, mains) = Lines.Split([10, 20, 30, 40, 50], [0, 0.2, 0.5, 1, 0]);
        Assert.Equal([10, 20, 30, double.NaN, 50], batt);
        Assert.Equal([double.NaN, double.NaN, 30, 40, 50], mains);
    }
}

[Collection("Env")]
public sealed class SimTests
{
    [Fact]
    public void Init_clamps_keeps_the_value_when_malformed_and_reads_the_variable()
    {
        using var _ = new TempData();
        Sim.Init(["--sim-speed", "9999", "--sim-health", "1", "--sim-days", "2.9"]);
        // A speed of 9999 is clamped to 600, a health of 1 is raised to 20 and 2.9 days becomes 2;
        // without --simulate, simulation stays off.
        Assert.Equal((false, 600.0, 20.0, 2), (Sim.Enabled, Sim.Speed, Sim.Health, Sim.Days));

        // An unreadable speed and a flag with no value leave the previous values in place.
        Sim.Init(["--sim-speed", "fast", "--sim-days"]);
        Assert.Equal((600.0, 2), (Sim.Speed, Sim.Days));

        // Through the variable, "1" switches simulation on but "true" does not.
        Environment.SetEnvironmentVariable("VOLT_SIMULATE", "true");
        Sim.Init([]);
        Assert.False(Sim.Enabled);
        Environment.SetEnvironmentVariable("VOLT_SIMULATE", "1");
        Sim.Init([]);
        Assert.True(Sim.Enabled);
        Assert.EndsWith("Simulated", Paths.DataDir);
    }

    [Fact]
    public void Simulated_battery_continues_from_the_last_sample_and_capacity_row()
    {
        var b = new SimulatedBattery(new SampleRow { Pct = 42, State = BatState.Charging, Ac = true },
            new CapacityRow { DesignMwh = 50_000, FullMwh = 40_000, Cycles = 123 }, 88);
        var r = b.Read(1_000_000);
        Assert.Equal((true, 42.0, BatState.Charging, true), (r.Present, r.Pct, r.State, r.OnAc));
        Assert.Equal((40_000.0, 50_000.0, 123), (r.FullMwh, r.DesignMwh, r.Cycles));
        // Remaining energy follows from the sample: 42% of 40000 mWh is 16800.
        Assert.Equal(16_800, r.RemainingMwh);
        Assert.Contains("Simulation", r.Source);

        var fresh = new SimulatedBattery(null, null, 80).Read(1_000_000);
        // With no stored capacity, the health argument sets full capacity against design capacity.
        Assert.Equal(80, Health.Pct(fresh.FullMwh, fresh.DesignMwh)!.Value, 1);
    }

    [Fact]
    public void Simulated_battery_moves_by_time_passed_not_by_calls()
    {
        var once = new SimulatedBattery(null, null, 88, 5);
        var often = new SimulatedBattery(null, null, 88, 5);
        var start = once.Read(1_000_000);
        often.Read(1_000_000);
        Assert.Equal(start.Pct, once.Read(1_000_000).Pct);

        for (long t = 1_000_060; t < 1_003_600; t += 60) often.Read(t);
        var a = once.Read(1_003_600);
        var b = often.Read(1_003_600);
        Assert.True(a.Pct < start.Pct);
        // An hour of reads a minute apart ends in the same state as a single read an hour later.
        Assert.Equal((a.Pct, a.Watts, a.State), (b.Pct, b.Watts, b.State));
    }

    [Fact]
    public void Simulated_battery_cycles_through_its_states_and_ages_by_sim_days()
    {
        using var _ = new TempData();
        Sim.Init(["--sim-days", "400"]);
        var b = new SimulatedBattery(null, null, 88, 1);
        var first = b.Read(1_000_000);
        var seen = new List<Reading>();
        for (long t = 1_000_060; t <= 1_000_000 + 86_400; t += 60) seen.Add(b.Read(t));

        // Order sorts the state constants by value, so the expected list follows that order.
        Assert.Equal([BatState.Idle, BatState.Charging, BatState.Discharging], seen.Select(r => r.State).Distinct().Order());
        Assert.Equal(100, seen.Max(r => r.Pct));
        Assert.InRange(seen.Min(r => r.Pct), 9, 36);
        // Charging tapers near full.
        var charging = seen.Where(r => r.State == BatState.Charging).ToList();
        Assert.True(charging.Last().Watts < charging.First().Watts / 2);
        // A day carries 400 days of wear: about 5% of the design capacity a year.
        Assert.InRange(first.FullMwh!.Value - seen[^1].FullMwh!.Value, 3100, 3150);
    }
}
