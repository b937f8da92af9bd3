namespace VALNOTRA.MultiBox.Input;

/// <summary>
/// How an input is distributed across managed sessions by
/// <see cref="IVirtualInputRouter"/>.
/// </summary>
public enum BroadcastPolicy
{
    /// <summary>Every non-destroyed session receives the event.</summary>
    BroadcastAll,
    /// <summary>Only the foreground session receives the event.</summary>
    ActiveOnly,
    /// <summary>Rotate through sessions, one per call.</summary>
    RoundRobin,
    /// <summary>Only explicitly-mapped sessions receive the event.</summary>
    MappedSet
}
