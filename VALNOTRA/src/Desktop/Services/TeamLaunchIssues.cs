namespace VALNOTRA.Desktop.Services;

/// A problem found while preparing a squad launch.
public enum TeamLaunchIssueCode
{
    /// <summary>
    /// Each code names one preparation problem, and its severity is carried separately.
    /// </summary>
    NoMembers,
    AccountNotFound,
    DuplicateStationLogin,
    CharacterNotFound,
    NoStationLogin,
    NoPassword,
    PasswordUndecryptable,
    NoServer,
    SingleMember,
    MixedServers,
    LayoutNotFound,
    GameExeNotFound,
    PayloadNotFound,
    RelayHostFailed,
    RuntimeMissing,
    AlreadyRunning,
}

/// Whether a launch issue stops the launch or only warns.
public enum TeamLaunchIssueSeverity
{
    /// <summary>
    /// Blocker is zero, so an issue whose severity is never set stops the launch.
    /// </summary>
    Blocker,
    Warning,
}
