namespace VALNOTRA.Desktop.Services;

/// What a tray menu entry does.
public enum TrayAction
{
    /// <summary>
    /// None is zero, the action of an entry that does nothing.
    /// </summary>
    None,
    Open,
    LaunchSquad,
    LaunchCharacter,
    Sessions,
    RemoteLink,
    ReportProblem,
    Quit,
    ToggleToasts,
    ToggleAutoRelaunch,
}

/// The kind of row a tray menu entry is.
public enum TrayEntryKind
{
    Status,
    Item,
    Submenu,
    Separator,
    Toggle,
}

/// Keys the tray menu navigates with.
public enum TrayKey
{
    Up,
    Down,
    Home,
    End,
    Enter,
    Escape,
    Left,
    Right,
}

/// What a tray menu key press results in.
public enum TrayNavKind
{
    /// <summary>
    /// Handled keeps the menu open, Close dismisses it, and Invoke runs the entry.
    /// </summary>
    None,
    Handled,
    Close,
    Invoke,
}
