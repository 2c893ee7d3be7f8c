using System.Windows.Controls;
using Volt.Core;

namespace Volt.Ui;

/// <summary>A page of the dashboard, shown one at a time in the main window.</summary>
public abstract class PageBase : ContentControl
{
    public abstract string Title { get; }

    /// <summary>The page was switched to.</summary>
    public abstract void Shown();

    /// <summary>Called every second while the page is visible.</summary>
    public abstract void Update(LiveData d);
}

/// <summary>What the pages are told each second: the recorder's latest snapshot and the settings.</summary>
public sealed class LiveData(Snapshot? snap, Settings cfg)
{
    /// <summary>The stored "live" snapshot, or null before the first reading.</summary>
    public Snapshot? Snap { get; } = snap;
    /// <summary>The snapshot's reading when a battery is present, else null.</summary>
    public Reading? Battery => Snap?.R is { Present: true } r ? r : null;
    public Settings Cfg { get; } = cfg;
    public long Now { get; } = Fmt.Now;
    /// <summary>The recorder is running: its snapshot is no older than two intervals on the app's clock.</summary>
    public bool Recording => Snap is not null && Now - Snap.Ts <= 2 * Recorder.IntervalSec;
}
