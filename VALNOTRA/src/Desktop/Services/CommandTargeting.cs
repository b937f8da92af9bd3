namespace VALNOTRA.Desktop.Services;

/// Which sessions a command is aimed at.
public enum CommandTargetKind
{
    All,
    Selected,
    Group,
}

/// Who receives a sent command.
public enum SendTo
{
    /// <summary>
    /// Others leaves out the sending session. Everyone includes it.
    /// </summary>
    Others,
    Everyone,
    Ticked,
}
