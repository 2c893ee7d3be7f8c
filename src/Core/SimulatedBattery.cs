namespace Volt.Core;

/// <summary>
/// A battery that is not there: believable readings, so the dashboard can be shown off without
/// one. It runs down on battery, is plugged in somewhere low, charges with the rate tapering near
/// full, rests on mains a while, is unplugged, and so on. It moves by the time passed between
/// readings, so it follows Clock's accelerated time, and it ages: each simulated day takes
/// Sim.Days days of ordinary wear off the full-charge capacity.
/// </summary>
public sealed class SimulatedBattery : IBatterySource
{
    /// <summary>Design capacity of a new simulated cell.</summary>
    const double NewDesignMwh = 57_000;
    /// <summary>Ordinary wear: about 5% of the design capacity a year.</summary>
    const double WearPerDay = 0.05 / 365;
    /// <summary>Time moves a minute at most per step, so the taper and the plug points stay smooth.</summary>
    const long StepSec = 60;
    const double MaxChargeWatts = 45;

    readonly Random _rnd;
    readonly double _design;
    double _full, _pct, _cycles, _draw, _plugAt, _rest;
    int _state;
    bool _onAc;
    long _ts;

    /// <summary>
    /// Continues from the last stored sample and capacity row when there are any, so its charts
    /// join the earlier history; with none, a new cell starts at health percent of its design
    /// capacity.
    /// </summary>
    public SimulatedBattery(SampleRow? last, CapacityRow? capacity, double health, int seed = 0)
    {
        _rnd = new Random(seed);
        _design = capacity?.DesignMwh ?? NewDesignMwh;
        _full = capacity?.FullMwh ?? _design * health / 100;
        _cycles = capacity?.Cycles ?? 0;
        _pct = last?.Pct ?? 60;
        _onAc = last?.Ac ?? false;
        // On mains the cell is either charging or resting full; off mains it runs down.
        _state = !_onAc ? BatState.Discharging : last!.State == BatState.Charging ? BatState.Charging : BatState.Idle;
        _draw = 6 + _rnd.NextDouble() * 6;
        _plugAt = PlugLevel();
        _rest = RestSec();
    }

    public Reading Read(long now)
    {
        // The first reading only sets the clock; after it the cell moves by the time passed.
        for (long dt = _ts == 0 ? 0 : now - _ts; dt > 0; dt -= StepSec) Step(Math.Min(dt, StepSec));
        _ts = now;

        double remaining = _pct / 100 * _full;
        double watts = _state switch { BatState.Discharging => _draw, BatState.Charging => ChargeWatts(), _ => 0 };
        return new Reading
        {
            Present = true, Pct = Math.Round(_pct, 1), State = _state, OnAc = _onAc,
            Watts = Math.Round(watts, 2),
            Volts = Math.Round(10.9 + 1.7 * _pct / 100 + (_state == BatState.Charging ? 0.25 : 0), 3),
            RemainingMwh = Math.Round(remaining), FullMwh = Math.Round(_full), DesignMwh = _design,
            Cycles = (int)_cycles,
            // Watts times 1000 is mW, and mWh / mW * 3600 is seconds.
            EtaSec = _state switch
            {
                BatState.Discharging => (long)(remaining * 3.6 / _draw),
                BatState.Charging => (long)((_full - remaining) * 3.6 / ChargeWatts()),
                _ => null,
            },
            Name = "Simulated battery", Chemistry = "Lithium-ion",
            Source = "Simulation: these figures are made up, not read from a battery",
        };
    }

    /// <summary>Where the charger goes in: somewhere between 10% and 35%.</summary>
    double PlugLevel() => 10 + _rnd.NextDouble() * 25;

    /// <summary>How long it rests full on mains before it is unplugged: 10 to 60 minutes.</summary>
    double RestSec() => 600 + _rnd.NextDouble() * 3000;

    /// <summary>Full rate up to 80%, then tapering towards a trickle at 100%.</summary>
    double ChargeWatts() => _pct < 80 ? MaxChargeWatts : 3 + (MaxChargeWatts - 3) * (100 - _pct) / 20;

    void Step(double dt)
    {
        switch (_state)
        {
            case BatState.Discharging:
                // The draw wanders like real use, between a light 4 W and a busy 25 W.
                _draw = Math.Clamp(_draw + (_rnd.NextDouble() - 0.5) * dt / 30, 4, 25);
                // Watts times seconds is joules, and 3.6 J is one mWh.
                double used = _draw * dt / 3.6;
                _pct -= used / _full * 100;
                _cycles += used / _full;
                if (_pct <= _plugAt) { _state = BatState.Charging; _onAc = true; }
                break;
            case BatState.Charging:
                _pct += ChargeWatts() * dt / 3.6 / _full * 100;
                if (_pct >= 100) { _pct = 100; _state = BatState.Idle; _rest = RestSec(); }
                break;
            default:
                if ((_rest -= dt) <= 0) { _state = BatState.Discharging; _onAc = false; _plugAt = PlugLevel(); }
                break;
        }
        // Never below a fifth of the design capacity, the lowest health Sim accepts.
        _full = Math.Max(_design * 0.2, _full - _design * WearPerDay * Sim.Days * dt / 86_400);
    }
}
