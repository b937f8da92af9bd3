using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Services;

/// <summary>One problem found while preparing a launch. It carries its code and arguments, not only
/// display text, so each surface renders it in the operator's language; <see cref="Message"/> is the
/// English line.</summary>
public sealed class TeamLaunchIssue
{
    public TeamLaunchIssue(TeamLaunchIssueSeverity severity, TeamLaunchIssueCode code, string[] args, string message)
    {
        Severity = severity; Code = code; Args = args ?? Array.Empty<string>(); Message = message ?? "";
    }

    public TeamLaunchIssueSeverity Severity { get; }
    public TeamLaunchIssueCode Code { get; }
    public string[] Args { get; }
    public string Message { get; }
    public bool IsBlocker => Severity == TeamLaunchIssueSeverity.Blocker;

    /// <summary>The line in the operator's language: the catalogue's "TeamIssue_&lt;Code&gt;" format
    /// filled with <see cref="Args"/>, else the English <see cref="Message"/>.</summary>
    public string Text(Func<string, string>? text)
        => LocFormat.TryLookup(text, "TeamIssue_" + Code) is { } f ? LocFormat.Format(f, Args) : Message;

    public override string ToString() => Message;
}
