namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>purpose: stable ERROR codes → resource keys (the phone stores/shows the code, never raw text that may carry a name).
/// Strings render at the UI boundary.</summary>
public static class RemoteLinkErrors
{
    /// <summary>purpose: the link is missing or does not belong to this character.</summary>
    public const string Wrong = "RemoteLink_ErrWrongCode";
    /// <summary>purpose: this adventurer is at the relay's queue/session cap.</summary>
    public const string Busy = "RemoteLink_ErrBusy";
    /// <summary>purpose: too many wrong attempts recently.</summary>
    public const string Locked = "RemoteLink_ErrLocked";
    /// <summary>purpose: a safety prompt on the remote adventurer was declined or left unanswered past its timeout.</summary>
    public const string Denied = "RemoteLink_ErrDenied";
    /// <summary>purpose: the request or its reply waited past its time limit.</summary>
    public const string TimedOut = "RemoteLink_ErrTimedOut";
    /// <summary>purpose: this QR link has expired; generate a fresh one to add this device.</summary>
    public const string Expired = "RemoteLink_ErrExpired";
    /// <summary>purpose: the relay that carries this link could not be reached.</summary>
    public const string NoRelay = "RemoteLink_ErrNoRelay";
    /// <summary>purpose: a catch-all for an unclassified remote failure.</summary>
    public const string Generic = "RemoteLink_ErrGeneric";
    /// <summary>purpose: the selected adventurer's remote controller looks offline.</summary>
    public const string Offline = "RemoteLink_ErrOffline";
    /// <summary>purpose: the pasted value is not a QR link.</summary>
    public const string NotACode = "RemoteLink_ErrNotACode";
    /// <summary>purpose: the relay could not reach the adventurer you asked for.</summary>
    public const string PeerOffline = "RemoteLink_ErrPeerOffline";
    /// <summary>purpose: the relay refused the local adventurer before connecting.</summary>
    public const string NotTrusted = "RemoteLink_ErrNotTrusted";
    /// <summary>purpose: the chosen display name is reserved for an offline roster adventurer.</summary>
    public const string NameBlocked = "RemoteLink_ErrNameBlocked";

    /// <summary>purpose: map a stable relay ERROR code string to its localized resource key.</summary>
    public static string FromRelay(string code) => code switch
    {
        "link-invalid" => Wrong,
        "busy"         => Busy,
        "locked"       => Locked,
        "link-expired" => Expired,
        "peer-offline" => PeerOffline,
        "not-trusted"  => NotTrusted,
        _              => Generic,
    };
}
