namespace VALNOTRA.Desktop.Services;

/// Where one member's launch stands.
public enum LaunchStage
{
    /// <summary>
    /// Pending is the zero default. Declaration order is not launch order.
    /// </summary>
    Pending,
    Skipped,
    Launching,
    LoggingIn,
    WaitingInWorld,
    InWorld,
    Failed,
    Cancelled,
    Injected,
    AtLogin,
}

/// What kind of launch a report describes.
public enum LaunchReportKind
{
    Run,
    Aborted,
    CancelledBeforeStart,
}
