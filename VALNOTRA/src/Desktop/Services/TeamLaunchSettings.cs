namespace VALNOTRA.Desktop.Services;

/// <summary>Per-run launch settings: paths, the work area the layout is scaled to, pacing and the
/// in-world budget. <see cref="TeamLaunchTiming"/> is the persisted user intent these are filled from.</summary>
public sealed class TeamLaunchSettings
{
    public string ExePath { get; init; } = "";
    public string DllPath { get; init; } = "";
    public int ScreenWidth { get; init; } = 1920;
    public int ScreenHeight { get; init; } = 1080;
    public int OffsetX { get; init; }
    public int OffsetY { get; init; }
    public bool ApplyLayout { get; init; } = true;
    public int InWorldTimeoutSec { get; init; } = 180;
    public int InterLaunchDelayMs { get; init; } = 3000;
    /// <summary>Members whose marked client already runs are skipped instead of failing the run.</summary>
    public bool SkipAlreadyRunning { get; init; } = true;
    /// <summary>Seconds after which a member still loading is flagged slow; 0 = never.</summary>
    public int SlowAfterSec { get; init; } = 90;
    /// <summary>Poll step of the in-world wait.</summary>
    public int StepMs { get; init; } = 1000;
}
