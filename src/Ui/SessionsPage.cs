using System.Linq;
using System.Windows.Controls;
using Volt.Core;

namespace Volt.Ui;

/// <summary>
/// How charging is being treated: the drain while on battery, the draw while
/// charging, and the running real-world life estimate, over a chosen period.
/// A session is a run of snapshots between two stops of charging.
/// </summary>
public sealed class SessionsPage : PageBase
{
    public override string Title => "Sessions";
    private const int MaxRows = 300;

    private readonly Stat _life = new("Real-world battery life");
    private readonly Stat _draw = new("Average draw on battery");
    private readonly Stat _chargeRate = new("Average charging power");
    private readonly Stat _count = new("Sessions");
    private readonly Table _table = SessionRows.New();
    private readonly TextBlock _note = Kit.T("", 12.5, Kit.Good);
    private readonly TextBlock _more = Kit.T("", 12, Kit.Faint);
    private int _days = 7;
    private long _loadedTs = -1;

    public SessionsPage()
    {
        var export = new Button { Content = "Export to CSV" };
        export.Click += (_, _) =>
        {
            var (from, to) = Period();
            Kit.RunExport(_note, "volt-sessions", "sessions",
                file => Export.Sessions(App.Data, from, to, file));
        };

        var periods = Kit.Pills([("24 hours", 1), ("7 days", 7), ("30 days", 30), ("All", 0)], _days,
            v => { _days = v; Load(); });

        Content = Kit.Stack(14,
            Kit.Bar(periods, export, _note),
            Kit.Tiles(_life, _draw, _chargeRate, _count),
            Kit.Titled("Charge and discharge sessions", Kit.Stack(10, _table, _more)));
    }

    private (long From, long To) Period()
    {
        var to = Fmt.Now;
        // Zero days means the whole history, so the period starts at 0 rather than a week or a
        // month back. Seven days starts at now minus 604,800 seconds.
        return (_days == 0 ? 0 : to - _days * 86400L, to);
    }

    public override void Shown() { _note.Text = ""; Load(); }

    public override void Update(LiveData d)
    {
        // A new snapshot can start or end a session, so the figures move with it.
        if (d.Snap != null && d.Snap.Ts != _loadedTs) Load();
    }

    private void Load()
    {
        var (from, to) = Period();
        // Remembers which live snapshot these figures reflect, so that Update reloads only when a
        // newer one arrives, not on every tick.
        _loadedTs = App.Data.GetState<Snapshot>("live")?.Ts ?? -1;

        var list = App.Data.Sessions(from, to);
        // The life estimate runs over a rolling week of readings, so it is the
        // same figure in every period.
        SessionRows.ShowLife(_life, LifeEstimate.From(App.Data.Sessions(to - 7 * 86400L, to)));

        var discharges = list.Where(s => s.Kind == SessionKind.Discharge).ToList();
        var charges = list.Where(s => s.Kind == SessionKind.Charge).ToList();

        // Sessions are weighted by how long they ran, or five short
        // discharges would carry the same weight as one all night.
        static double? Mean(IEnumerable<SessionRow> list)
        {
            // Rows with no wattage or no duration are left out, because they would add nothing to
            // the weighted sum and might divide by zero. If none remain, the tile gets null rather
            // than zero.
            var rows = list.Where(s => s.AvgWatts != null && s.Seconds > 0).ToList();
            return rows.Count == 0 ? null
                : rows.Sum(s => s.AvgWatts!.Value * s.Seconds) / rows.Sum(s => s.Seconds);
        }

        _draw.Set(Fmt.Watts(Mean(discharges)), $"over {discharges.Count} discharge session{(discharges.Count == 1 ? "" : "s")}");
        _chargeRate.Set(Fmt.Watts(Mean(charges)), $"over {charges.Count} charge session{(charges.Count == 1 ? "" : "s")}");
        _count.Set(list.Count.ToString("N0"), "in this period");

        // The table holds at most MaxRows sessions, but the tiles and the count still cover the
        // whole list.
        SessionRows.Fill(_table, [.. list.Take(MaxRows)], to, "No sessions in this period yet.");
        _more.Text = list.Count <= MaxRows ? "" : $"Showing the latest {MaxRows} of {list.Count:N0}. Export to CSV for all of them.";
        // The footnote collapses when every session fits, so it leaves no empty gap under the
        // table.
        _more.Visibility = _more.Text == "" ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }
}
