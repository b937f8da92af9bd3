namespace VALNOTRA.Desktop.Services;

/// Where the update flow stands.
public enum UpdateState
{
    /// <summary>
    /// Disabled is zero, so an unset state reads as the flow being off.
    /// </summary>
    Disabled,
    NotInstalled,
    Checking,
    UpToDate,
    Available,
    Downloading,
    ReadyToApply,
    Error,
}
