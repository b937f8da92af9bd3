/*
 * Holds the outcome of one setup check and derives status flags and a label from it, passing
 * Lookup through for the label text.
 */
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Services;

public sealed record SetupCheckResult(
    string Id,
    string Title,
    SetupStatus Status,
    string Detail,
    string Remediation = "",
    string? Route = null,
    Func<string, string>? Lookup = null)
{
    public bool IsPass => Status == SetupStatus.Pass;
    public bool IsWarning => Status == SetupStatus.Warning;
    public bool IsBlocked => Status == SetupStatus.Blocked;
    public bool HasRemediation => Remediation.Length > 0;

    /// <summary>
    /// Blocked, and any other status that is neither Pass nor Warning, shows FIX. Each label passes
    /// a key and a default text to LocFormat.Text.
    /// </summary>
    public string StatusText => Status switch
    {
        SetupStatus.Pass => LocFormat.Text(Lookup, "Setup_StatusOk", "OK"),
        SetupStatus.Warning => LocFormat.Text(Lookup, "Setup_StatusCheck", "CHECK"),
        _ => LocFormat.Text(Lookup, "Setup_StatusFix", "FIX")
    };
}
