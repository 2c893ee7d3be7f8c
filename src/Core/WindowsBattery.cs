using System.Management;

namespace Volt.Core;

/// <summary>
/// The real battery, read from Windows through WMI: Win32_Battery for presence, charge, run time,
/// name and chemistry, and root\wmi's battery classes for mains, charging, power, voltage, the
/// capacities and the cycle count. A figure that Windows does not report stays null.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WindowsBattery : IBatterySource
{
    /// <summary>What Win32_Battery reports as the run time when it has none, in minutes.</summary>
    const double NoRunTime = 71_582_788;

    static readonly string[] Chemistries =
        ["", "", "", "Lead acid", "Nickel cadmium", "Nickel metal hydride", "Lithium-ion", "Zinc air", "Lithium polymer"];

    public Reading Read(long now)
    {
        var battery = First(@"root\cimv2", "Win32_Battery");
        if (battery is null) return new Reading { Present = false, Source = "Windows reports no battery" };

        var status = First(@"root\wmi", "BatteryStatus");
        bool charging = status?["Charging"] is true, discharging = status?["Discharging"] is true;
        // Run time while on battery, time to full while charging; both come in minutes.
        double? minutes = discharging ? Num(battery, "EstimatedRunTime") : charging ? Num(battery, "TimeToFullCharge") : null;
        int chemistry = (int)(Num(battery, "Chemistry") ?? 0);

        return new Reading
        {
            Present = true,
            Pct = Num(battery, "EstimatedChargeRemaining") ?? 0,
            State = charging ? BatState.Charging : discharging ? BatState.Discharging : BatState.Idle,
            OnAc = status?["PowerOnline"] is true,
            // The rates are in mW and the voltage in mV; Windows gives 0 where it has no figure.
            Watts = Positive(status, charging ? "ChargeRate" : "DischargeRate") / 1000,
            Volts = Positive(status, "Voltage") / 1000,
            RemainingMwh = Positive(status, "RemainingCapacity"),
            FullMwh = Positive(First(@"root\wmi", "BatteryFullChargedCapacity"), "FullChargedCapacity"),
            DesignMwh = Positive(First(@"root\wmi", "BatteryStaticData"), "DesignedCapacity"),
            Cycles = Num(First(@"root\wmi", "BatteryCycleCount"), "CycleCount") is double c ? (int)c : null,
            EtaSec = minutes is > 0 and < NoRunTime ? (long)minutes.Value * 60 : null,
            Name = (battery["Name"] as string)?.Trim() ?? "",
            Chemistry = chemistry < Chemistries.Length ? Chemistries[chemistry] : "",
            Source = status is null ? "Windows (Win32_Battery only)" : "Windows (Win32_Battery and the battery driver)",
        };
    }

    /// <summary>The first instance of a WMI class, or null when there is none or it cannot be read.</summary>
    static ManagementBaseObject? First(string scope, string cls)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(scope, $"SELECT * FROM {cls}");
            return searcher.Get().Cast<ManagementBaseObject>().FirstOrDefault();
        }
        catch (ManagementException) { return null; }
    }

    static double? Num(ManagementBaseObject? o, string property) => o?[property] is { } v ? Convert.ToDouble(v) : null;

    static double? Positive(ManagementBaseObject? o, string property) => Num(o, property) is > 0 and var v ? v : null;
}
