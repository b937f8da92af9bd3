using System;
using System.IO;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Data file locations: %LOCALAPPDATA%\YukiSoft\ unless a data directory override is given.
/// </summary>
public sealed class DesktopDataPaths
{
    public const string DataDirEnv  = "YS_DESKTOP_DATA_DIR";
    public const string SweepDirEnv = "YS_DESKTOP_SWEEP_DIR";

    public string DataDirOverride { get; }
    public string SweepDir { get; }
    public string LocalAppData { get; }

    public DesktopDataPaths(string? dataDirOverride, string? sweepDir = null, string? localAppData = null)
    {
        // Empty strings count as unset, so an empty environment variable gives no override.
        DataDirOverride = string.IsNullOrEmpty(dataDirOverride) ? null : dataDirOverride;
        SweepDir        = string.IsNullOrEmpty(sweepDir) ? null : sweepDir;
        // A given localAppData replaces the system folder.
        LocalAppData    = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    /// <summary>Build an instance from the two override environment variables.</summary>
    public static DesktopDataPaths FromEnvironment() => new(
        Environment.GetEnvironmentVariable(DataDirEnv),
        Environment.GetEnvironmentVariable(SweepDirEnv));

    /// <summary>
    /// An override is used as is, with no subfolder appended.
    /// </summary>
    public string DataDir => DataDirOverride ?? Path.Combine(LocalAppData, "GarteTro");
    /// <summary>
    /// Path.Combine returns an absolute name unchanged, ignoring DataDir.
    /// </summary>
    public string File(string name) => Path.Combine(DataDir, name);

    /// <summary>True when the data directory or the sweep directory is overridden.</summary>
    public bool IsSampleDataRun => DataDirOverride != null || SweepDir != null;
}
