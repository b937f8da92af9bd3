namespace VALNOTRA.Desktop.ViewModels;

/// The colour band of a status chip.
public enum ChipKind
{
    /// <summary>
    /// Idle is zero, the chip's neutral default band.
    /// </summary>
    Idle,
    Good,
    Info,
    Warn,
    Bad,
    Primary,
}

/// A session's overall health, worst first.
public enum HealthLevel
{
    /// <summary>
    /// Worst comes first, so the lowest value across sessions is the overall health.
    /// </summary>
    Down,
    Frozen,
    Degraded,
    Starting,
    Healthy,
}

/// The state shown for hotkeys.
public enum HotkeyStatusKind
{
    Good,
    Warn,
    Off,
}

/// Rows of the navigation footer.
public enum NavFooterRow
{
    LinkState,
    Bell,
}

/// What a navigation notice is about.
public enum NavNoticeKind
{
    RemoteLink,
    Health,
    Update,
}

/// The accent a navigation notice is drawn with.
public enum NavNoticeTone
{
    Remote,
    Warn,
    Bad,
    Info,
}

/// Tabs of the notifications page.
public enum NotificationsTab
{
    History,
    Services,
    ManageAlerts,
}

/// Steps of onboarding.
public enum OnboardingStepKind
{
    FindGame,
    AddCharacter,
    MakeSquad,
}

/// Which squad members the list shows.
public enum SquadFilter
{
    /// <summary>
    /// All is zero, so an unset filter shows every member.
    /// </summary>
    All,
    InWorld,
    NotInWorld,
    Problems,
    Selected,
}

/// How the squad list is grouped.
public enum SquadGrouping
{
    None,
    LinkGroup,
    Team,
    Server,
    Phase,
    Account,
}
