namespace Volt.Core;

/// <summary>
/// The background loop. Reads the battery, hands the reading to the tracker,
/// records it, and publishes a snapshot for the dashboard to poll.
///
/// Publishing goes through the database rather than a pipe or an event, so
/// the dashboard is not tied to which process is running.
/// </summary>
public sealed class Recorder
{
    public const int IntervalSec = 60;

    readonly AutoResetEvent _wake = new(false);
    bool? _present;

    /// <summary>Asks for the next reading shortly rather than at the end of the interval.</summary>
    public void Wake() => _wake.Set();

    /// <summary>The polling loop. Runs until cancelled; never throws.</summary>
    public void Run(CancellationToken ct)
    {
        Db? db = null;
        try
        {
            db = new Db();
            // The simulated battery continues from the last stored sample and capacity, so its
            // charts join the earlier history.
            IBatterySource source = Sim.Enabled ? new SimulatedBattery(db.LastSample(), db.LastCapacity(), Sim.Health, 0) : new WindowsBattery();
            var tracker = new Tracker(db, live: true);
            Log.Write(Sim.Enabled ? $"Recorder started with a SIMULATED battery at {Sim.Speed:0.#}x speed." : "Recorder started.");

            var sw = new System.Diagnostics.Stopwatch();
            while (!ct.IsCancellationRequested)
            {
                sw.Restart();
                try { Tick(db, source, tracker); }
                catch (Exception ex) { Log.Write("Sample: " + ex); }

                // Wait out the rest of the interval, but wake early for a manual refresh.
                int period = (int)(IntervalSec * 1000.0 / (Sim.Enabled ? Sim.Speed : 1));
                // At least 100 ms of waiting, even when a tick overran its period. At 30x speed
                // the period is 60000 / 30 = 2000 ms.
                int wait = WaitHandle.WaitAny([ct.WaitHandle, _wake], Math.Max(100, period - (int)sw.ElapsedMilliseconds));
                // After a wake-up, the loop waits up to 2 s for a cancellation before the next
                // tick. This gives a shutdown that follows the wake-up time to arrive.
                if (wait == 0 || (wait == 1 && ct.WaitHandle.WaitOne(2000))) break;
            }
        }
        catch (Exception ex) { Log.Write("Recorder stopped: " + ex); }
        finally { db?.Dispose(); }
    }

    void Tick(Db db, IBatterySource source, Tracker tracker)
    {
        long ts = Fmt.Now;
        var r = source.Read(ts);

        // Readings without a battery still publish a snapshot but add nothing to the history.
        if (r.Present) tracker.Process(ts, r, db.LoadSettings());

        // Logs only on a change. _present starts null, so the first tick always logs.
        if (_present != r.Present)
        {
            _present = r.Present;
            Log.Write(r.Present
                ? $"Battery found: {r.Pct:0}%, {BatState.Name(r.State, r.OnAc).ToLowerInvariant()}."
                : "No battery found on this PC.");
        }

        db.SetState("live", new Snapshot
        {
            Ts = ts, Pid = Environment.ProcessId, Machine = Environment.MachineName,
            Simulated = Sim.Enabled, R = r,
        });
    }
}

/// <summary>
/// Turns a stream of readings into durable history: samples, sessions,
/// capacity trend points and alerts.
///
/// One instance per active sampler, so the live recorder and the dashboard's
/// fallback sampler never write the same open session and race through a
/// delete-and-create.
/// </summary>
public sealed class Tracker
{
    public const int GapSec = 300;

    readonly Db _db;
    readonly bool _live;
    SessionRow? _open;
    CapacityRow? _capacity;
    long _prevTs;
    double? _prevMwh;
    bool _upperArmed = true, _lowerArmed = true;

    public Tracker(Db db, bool live)
    {
        _db = db;
        _live = live;
        _capacity = db.LastCapacity();

        // Resume the session in progress after a restart, but only while the battery
        // is still in the state the session belongs to. Continuing a charge opened
        // before a night off would smear every day since into one impossible peak.
        _open = db.LastSession();
        // Seeds the previous energy reading, so the first reading after a restart can still derive
        // watts.
        var last = db.LastSample();
        if (last is not null) { _prevTs = last.Ts; _prevMwh = last.Mwh; }
    }

    /// <summary>Record one reading.</summary>
    public void Process(long ts, Reading r, Settings cfg)
    {
        // Some batteries report no power figure. Derive it from the change in
        // stored energy over the interval.
        if (r.Watts is null && r.State != BatState.Idle
            && r.RemainingMwh is double now && _prevMwh is double prev
            && ts - _prevTs is > 0 and <= GapSec)
        {
            // The change in mWh times 3.6 gives joules, and dividing by seconds gives watts. For
            // example, 500 mWh over 60 s is 1800 J / 60 = 30 W.
            double w = Math.Abs(now - prev) * 3.6 / (ts - _prevTs);
            // Values outside 0.2 to 300 W are discarded as noise, and the reading keeps no watts.
            if (w > 0.2 && w < 300) r.Watts = w;
        }
        // Updated even when no watts were derived, so each derivation uses only the latest
        // interval.
        _prevTs = ts;
        _prevMwh = r.RemainingMwh;

        _db.InsertSample(new SampleRow
        {
            Ts = ts, Pct = r.Pct, State = r.State, Ac = r.OnAc,
            Watts = r.Watts, Volts = r.Volts, Mwh = r.RemainingMwh, Eta = r.EtaSec,
        });
        Capacity(ts, r);
        Session(ts, r);
        if (_live) Alerts(r, cfg);
    }

    void Capacity(long ts, Reading r)
    {
        // Nothing to record when the battery reports no capacity figures at all.
        if (r.FullMwh is null && r.DesignMwh is null && r.Cycles is null) return;

        // Only worth a row when something changed, or once a day otherwise.
        if (_capacity is not null
            && _capacity.FullMwh == r.FullMwh && _capacity.DesignMwh == r.DesignMwh
            && _capacity.Cycles == r.Cycles && ts - _capacity.Ts < 86_400) return;

        _capacity = new CapacityRow { Ts = ts, DesignMwh = r.DesignMwh, FullMwh = r.FullMwh, Cycles = r.Cycles };
        _db.AddCapacity(_capacity);
    }

    void Session(long ts, Reading r)
    {
        // Any gap long enough to matter, or any state change, ends the session in
        // progress. A session only ever describes one unbroken run.
        if (_open is not null && (r.State != _open.Kind || ts - _open.End > GapSec)) _open = null;
        // Idle closes any open session but never opens one.
        if (r.State == BatState.Idle) return;

        bool fresh = _open is null;
        _open ??= new SessionRow { Kind = r.State, Start = ts, StartPct = r.Pct, StartMwh = r.RemainingMwh };
        _open.End = ts;
        _open.EndPct = r.Pct;
        _open.EndMwh = r.RemainingMwh;
        if (r.Watts is double w) { _open.WattSum += w; _open.WattN++; }

        // A new session is inserted to get its Id. After that the same row is updated on every
        // reading.
        if (fresh) _open.Id = _db.OpenSession(_open); else _db.UpdateSession(_open);
    }

    void Alerts(Reading r, Settings cfg)
    {
        // The threshold crossings do the rate limiting: each fires once and must
        // be re-armed by coming back past the far side of the range, so a battery
        // hovering at the limit produces one notification, not a stream.
        if (r.OnAc && r.Pct >= cfg.Upper)
        {
            if (_upperArmed && cfg.UpperOn)
                _db.AddAlert("upper", 1, $"Battery at {r.Pct:0}%: unplug now",
                    $"The charge has reached your {cfg.Upper}% limit. Unplugging the charger now is kinder to the battery.", cooldownSec: 1800);
            _upperArmed = false;
        }
        else if (!r.OnAc || r.Pct < cfg.Upper - 1) _upperArmed = true;

        if (!r.OnAc && r.Pct <= cfg.Lower)
        {
            if (_lowerArmed && cfg.LowerOn)
                _db.AddAlert("lower", 1, $"Battery at {r.Pct:0}%: plug in",
                    $"The charge has fallen to your {cfg.Lower}% limit.{(r.EtaSec is long e ? " About " + Fmt.Span(e) + " left." : "")}"
                    , cooldownSec: 1800);
            _lowerArmed = false;
        }
        else if (r.OnAc || r.Pct > cfg.Lower + 1) _lowerArmed = true;

        // The health alert has no arming. It is added again on every live reading while health is
        // below the limit.
        if (cfg.HealthOn && Health.Pct(r.FullMwh, r.DesignMwh) is double hp && hp < cfg.Health)
            _db.AddAlert("health", 2, $"Battery health is down to {hp:0}%",
                $"A full charge now holds {Fmt.Wh(r.FullMwh)} of the original {Fmt.Wh(r.DesignMwh)}, which is below your {cfg.Health}% limit. Plan a replacement.", cooldownSec: 2_592_000);
    }
}
