using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>App-side handlers the remote controller reaches for. The one place it
/// touches app state — mirrors <c>SessionHealth</c>'s delegate pattern — so the
/// link itself stays free of session and service references and never grows a
/// "link layer sees the whole app" seam. The host (<c>MainViewModel</c>) implements
/// this; the executing window stays the caller's, so Tiler/WindowOps still act on
/// the controller's own UI window.</summary>
public interface IRemoteLinkActions
{
    /// <summary>Character names ranked by reverse length — for client-side
    /// close-command tokenizing (longest character wins).</summary>
    RemoteRosterData GetRoster();
    /// <summary>
    /// The two launch calls are the only asynchronous handlers. Every other action returns its
    /// RemoteActionResult synchronously.
    /// </summary>
    Task<RemoteActionResult> LaunchCharacterAsync(string character);
    Task<RemoteActionResult> LaunchSquadAsync(string squad);
    /// <summary>Close one managed session by display name, or the last-added
    /// managed session when <paramref name="session"/> is null or blank.</summary>
    RemoteActionResult CloseSession(string? session);
    /// <summary>
    /// Unlike CloseSession, this takes no name, and there is no fallback to the last-added session.
    /// </summary>
    RemoteActionResult CloseAll();
    /// <summary>Start/stop Bradetro (mode-specific), writing any persisted choice
    /// mutation back into the controller's settings so it survives relaunch.</summary>
    RemoteActionResult Bradetro(bool start, BradetroMode mode, string? session);
    /// <summary>Run the remote controller's merged squad-command action.</summary>
    RemoteActionResult Squad(SquadVerb verb, string? destination);
    /// <summary>Per-session live thumbnails for the thumbnails toggle.</summary>
    IReadOnlyList<(string Name, byte[] Bytes)> Thumbnails();
}
