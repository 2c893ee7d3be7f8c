// A stand-in for Mint.Client, the maker's own store client for licences, install counting and
// updates. No package registry serves it and its store server cannot be reached from here, so this
// keeps only what Volt calls. Volt is a free app and nothing in it is locked; this unlocks nothing.
// The install-count switch is real and saved; pings send nothing and answer false; update checks
// and downloads fail as the store being unreachable.
using System.Diagnostics;

namespace Mint.Client;

public sealed class MintOptions
{
    public string ServerUrl { get; set; } = "";
    public string Product { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public DateOnly ReleasedOn { get; set; }
    public string LicencePublicKey { get; set; } = "";
    public string ReleasePublicKey { get; set; } = "";
    public bool IsFreeApp { get; set; }
    public string DataDirectory { get; set; } = "";
}

/// <summary>A release the store offers.</summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    /// <summary>In bytes.</summary>
    public long Size { get; set; }
    public string Notes { get; set; } = "";
}

public sealed class UpdateCheckResult
{
    /// <summary>The release to install, or null when there is none this copy can take.</summary>
    public UpdateInfo? Update { get; set; }
    public string LatestVersion { get; set; } = "";
    public bool UpdateAvailable { get; set; }
}

/// <summary>A download or release that failed its signature check.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>The store could not be reached.</summary>
public sealed class MintUnreachableException(string message) : Exception(message);

public sealed class MintClient(MintOptions options) : IDisposable
{
    /// <summary>The install count is on until switched off; this file records that it is off.</summary>
    string CountingOffFile => Path.Combine(options.DataDirectory, "install-count-off");

    public bool IsInstallCountingEnabled => !File.Exists(CountingOffFile);

    public void SetInstallCountingEnabled(bool on)
    {
        if (on) { File.Delete(CountingOffFile); return; }
        Directory.CreateDirectory(options.DataDirectory);
        File.WriteAllText(CountingOffFile, "");
    }

    /// <summary>There is no store to count with, so nothing is sent.</summary>
    public Task<bool> PingIfDueAsync() => Task.FromResult(false);

    public Task<bool> PingRemovedAsync() => Task.FromResult(false);

    public Task<UpdateCheckResult> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheckResult>(Unreachable());

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double>? progress = null) =>
        Task.FromException<string>(Unreachable());

    public void LaunchInstaller(string file, UpdateInfo update, string args) =>
        Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = true });

    MintUnreachableException Unreachable() => new($"The store at {options.ServerUrl} cannot be reached.");

    public void Dispose() { }
}
