using System.Text.Json;

namespace Volt.Core;

/// <summary>
/// Preferences, stored as json in the db's state table: the alert thresholds with their on/off
/// switches, and the theme.
/// </summary>
public sealed class Settings {
    public bool UpperOn { get; set; } = true;
    /// <summary>
    /// Upper and Lower are charge percentages; Health is a percentage of design capacity.
    /// </summary>
    public int Upper { get; set; } = 80;
    public bool LowerOn { get; set; } = true;
    public int Lower { get; set; } = 20;
    public bool HealthOn { get; set; } = true;
    public int Health { get; set; } = 60;
    public string Theme { get; set; } = "system";
}
