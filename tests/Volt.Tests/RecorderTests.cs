/*
 * Runs the recorder in simulation at 600x speed for about 1.5 s of real time, then cancels it. The
 * test reopens the database to check that samples, a discharging session and a simulated "live"
 * snapshot were stored under the Simulated data folder.
 */
using Volt.Core;

namespace Volt.Tests;

[Collection("Env")]
public sealed class RecorderTests
{
    [Fact]
    public async Task Simulated_run_stores_samples_opens_a_session_and_publishes_the_live_snapshot()
    {
        using var data = new TempData();
        Sim.Init(["--simulate", "--sim-speed", "600"]);
        using var cts = new CancellationTokenSource();
        var run = Task.Run(() => new Recorder().Run(cts.Token));
        await Task.Delay(1500);
        cts.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(10));

        using var db = new Db();
        Assert.StartsWith(Path.Combine(data.Dir, "Simulated"), Paths.DbFile);
        Assert.True(db.SampleStats().Count >= 1);
        Assert.Equal(BatState.Discharging, db.LastSession()!.Kind);
        var live = db.GetState<Snapshot>("live")!;
        Assert.True(live.Simulated);
        Assert.True(live.R.Present);
    }
}
