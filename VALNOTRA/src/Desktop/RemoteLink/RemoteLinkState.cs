namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>Drives the pair dialog's progress text. "Online" is not a link
/// state — it's the transport being up with no link — so it isn't here.</summary>
public enum RemoteLinkState
{
    /// <summary>
    /// The later members follow pairing order: waiting for a code, then waiting for approval, then
    /// connected.
    /// </summary>
    Idle,
    WaitingForCode,
    AwaitingApproval,
    Connected,
}
