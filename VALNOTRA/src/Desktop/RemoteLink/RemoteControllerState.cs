namespace VALNOTRA.Desktop.RemoteLink;

/// What the Main View's dedicated controller link-state control shows.
public enum RemoteControllerState
{
    /// <summary>
    /// This follows the same progression as RemoteLinkState, but for the Main View's controller
    /// control.
    /// </summary>
    Idle,
    Connecting,
    WaitingForApproval,
    Connected,
}
