namespace Volt.Core;

/// <summary>
/// Anything that can report the battery. Two implementations: the real one
/// reads Windows, and <see cref="Volt.Core.SimulatedBattery"/> produces
/// believable readings so the app can be shown off without one.
/// </summary>
public interface IBatterySource
{
    /// <summary>
    /// The caller passes the time in, so a simulated source follows Clock's accelerated time.
    /// </summary>
    Reading Read(long now);
}
