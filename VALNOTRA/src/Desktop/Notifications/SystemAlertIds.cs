namespace VALNOTRA.Desktop.Notifications;

/// VALNOTRA-managed alert categories the user may choose to receive, mute, or silence.
/// Owned alerts appear in the Notifications Manage Alerts grid alongside the CLI's.
/// Users set the category/max-level; runtime delivery policy still decides whether
/// an individual event is suppressed or batched.
public static class SystemAlertIds
{
    /// <summary>
    /// Every id shares the "system." prefix. Each string is the key users set a category and max
    /// level against, so each must stay unique.
    /// </summary>
    public const string ClientLost = "system.client_lost";
    public const string ClientNotResponding = "system.client_not_responding";
    public const string ClientRelaunched = "system.client_relaunched";
    public const string RelaunchFailed = "system.relaunch_failed";
    public const string RemoteBundleTaken = "system.remote_bundle_taken";
    public const string UpdateAvailable = "system.update_available";
    public const string RemotePairRequest = "system.remote_pair_request";
}
