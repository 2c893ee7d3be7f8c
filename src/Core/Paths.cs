namespace Volt.Core;

/// <summary>
/// All on-disk locations, relative to %LOCALAPPDATA%\Volt.
///
/// Everything is per-user and nothing is admin-only, so the app installs and
/// upgrades without elevation and a roaming profile never chases the database
/// between machines.
/// </summary>
public static class Paths
{
    /// <summary>
    /// The app's own data folder. VOLT_DATA_DIR overrides it.
    /// </summary>
    public static string BaseDir
    {
        get
        {
            string? fromEnv = Environment.GetEnvironmentVariable("VOLT_DATA_DIR");
            // An empty variable counts as unset and falls back to %LOCALAPPDATA%\Volt.
            return !string.IsNullOrEmpty(fromEnv)
                ? fromEnv
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Volt");
        }
    }

    /// <summary>Where the running instance keeps its own data. Simulation gets a separate database.</summary>
    public static string DataDir => Sim.Enabled ? Path.Combine(BaseDir, "Simulated") : BaseDir;

    public static string DbFile => Path.Combine(DataDir, "volt.db");
    public static string LogFile => Path.Combine(DataDir, "volt.log");
    /// <summary>
    /// This is under BaseDir, not DataDir, so simulated and real runs share one licence folder.
    /// </summary>
    public static string LicenceDir => Path.Combine(BaseDir, "Licence");

    public static void EnsureDataDir() => Directory.CreateDirectory(DataDir);
}

/// <summary>
/// The log is here to diagnose a machine that will not cooperate, and is
/// started afresh once it grows too large rather than grown without limit.
/// </summary>
public static class Log
{
    /// <summary>
    /// Serialises writers inside this process, so the size check and the append are never
    /// interleaved.
    /// </summary>
    static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                // Runs on every write because DataDir depends on Sim.Enabled, and the folder may
                // not exist yet.
                Paths.EnsureDataDir();
                var f = new FileInfo(Paths.LogFile);
                // Past 2,000,000 bytes the whole log is dropped before this line is appended. It
                // is not trimmed.
                if (f.Exists && f.Length > 2_000_000) f.Delete();
                File.AppendAllText(Paths.LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
        }
        catch { /* logging never takes the app down */ }
    }
}
