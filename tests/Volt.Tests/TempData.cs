using System.Globalization;
using Volt.Core;

namespace Volt.Tests;

/// <summary>Paths and Sim are static and read the environment, so their tests never run in parallel.</summary>
[CollectionDefinition("Env", DisableParallelization = true)]
public sealed class EnvCollection { }

/// <summary>A fresh VOLT_DATA_DIR for one test; Sim is put back as it was found afterwards.</summary>
public sealed class TempData : IDisposable
{
    static readonly string[] SimAsFound = ["--sim-speed", Sim.Speed.ToString(CultureInfo.InvariantCulture),
        "--sim-health", Sim.Health.ToString(CultureInfo.InvariantCulture), "--sim-days", Sim.Days.ToString(CultureInfo.InvariantCulture)];

    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "volt-test-" + Guid.NewGuid().ToString("N"));

    public TempData() => Environment.SetEnvironmentVariable("VOLT_DATA_DIR", Dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("VOLT_DATA_DIR", null);
        Environment.SetEnvironmentVariable("VOLT_SIMULATE", null);
        Sim.Init(SimAsFound);
        if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
    }
}
