namespace VALNOTRA.Desktop.Services;

/// Result of pushing an input bind to a client.
public enum BindPushOutcome
{
    /// <summary>
    /// NotSupported stays separate from Failed. Unconfirmed means neither proven nor refused.
    /// </summary>
    Confirmed,
    Unconfirmed,
    Failed,
    NotSupported,
}
