namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// The controller's outcome for one remote action: a closed localization key, never a
/// wire reason, a path, or a host message. Deliberately no authentication fields, so a
/// failure can be converted into a page notice without leaking.
/// </summary>
public sealed record RemoteActionResult(bool Ok, string Message)
{
    /// <summary>
    /// Success defaults to the "done" key.
    /// </summary>
    public static RemoteActionResult Done(string m = "done") => new(true, m);
    /// <summary>
    /// The message must be a closed key, not wire or host text.
    /// </summary>
    public static RemoteActionResult Fail(string m) => new(false, m);
}
