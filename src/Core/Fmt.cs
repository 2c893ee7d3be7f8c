namespace Volt.Core;

/// <summary>
/// Human formatting for the dashboard. Everything renders missing data as a
/// dash rather than hiding the card: a calm screen should not silently lose
/// content that would normally be there.
/// </summary>
public static class Fmt
{
    public static string Pct(double? v) => v is null || double.IsNaN(v.Value) ? "–" : v.Value.ToString("0") + "%";
    public static string Pct1(double? v) => v is null || double.IsNaN(v.Value) ? "–" : v.Value.ToString("0.0") + "%";

    /// <summary>
    /// Below 100 W one decimal is shown. For example, 12.34 gives "12.3 W" and 123.4 gives "123 W".
    /// </summary>
    public static string Watts(double? v) => v is null || double.IsNaN(v.Value) ? "–"
        : (v.Value >= 100 ? v.Value.ToString("0") : v.Value.ToString("0.0")) + " W";

    public static string Volts(double? v) => v is null || double.IsNaN(v.Value) ? "–" : v.Value.ToString("0.00") + " V";

    public static string Wh(double? mwh) => mwh is null || double.IsNaN(mwh.Value) ? "–" : (mwh.Value / 1000).ToString("0.0") + " Wh";

    public static string Size(double bytes)
    {
        if (double.IsNaN(bytes)) return "–";
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        int i = 0;
        // Stops at TB however large the value. For example, 1536 gives "1.5 KB" and 150000 gives
        // "146 KB".
        while (bytes >= 1024 && i < units.Length - 1) { bytes /= 1024; i++; }
        return bytes.ToString(i == 0 || bytes >= 100 ? "0" : "0.0") + " " + units[i];
    }

    public static string Span(long seconds)
    {
        // Negative durations show as "0s".
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // Only the largest units are shown. Seconds drop out once the value reaches a minute, and
        // 90061 s gives "1d 1h 1m".
        if (t.TotalDays >= 1) return $"{(int)t.TotalDays}d {t.Hours}h {t.Minutes}m";
        if (t.TotalHours >= 1) return $"{t.Hours}h {t.Minutes}m";
        if (t.TotalMinutes >= 1) return $"{t.Minutes}m";
        return $"{t.Seconds}s";
    }

    public static string Hours(double hours) => double.IsNaN(hours) ? "–" : Span((long)(hours * 3600));

    /// <summary>
    /// Rounds down to whole minutes. 59 s gives "just now" and 125 s gives "2m ago".
    /// </summary>
    public static string Ago(long seconds) => seconds < 60 ? "just now" : Span(seconds / 60 * 60) + " ago";

    /// <summary>Local time from a Unix timestamp, for axes and tooltips.</summary>
    public static DateTime Local(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).LocalDateTime;
    public static long Unix(DateTime local) => new DateTimeOffset(local).ToUnixTimeSeconds();
    public static long Now => Clock.Now;

    /// <summary>Today's local date, on the app's clock.</summary>
    public static DateTime Today => Local(Now).Date;
}
