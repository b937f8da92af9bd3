namespace VALNOTRA.Desktop.Services;

/// The verb a command-line invocation asks for.
public enum CliVerb
{
    /// <summary>
    /// None is zero and means no verb was given.
    /// </summary>
    None,
    LaunchSquad,
    CloseSquad,
    Relaunch,
    List,
    Show,
}

/// How a starting instance proceeds: run a CLI command, start normally, or ask the
/// already-running app.
public enum StartPlan
{
    CliCommand,
    StartNormally,
    AskRunningApp,
}
