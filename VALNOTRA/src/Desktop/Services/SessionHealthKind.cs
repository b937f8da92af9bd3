namespace VALNOTRA.Desktop.Services;

/// A change in a managed session's health.
public enum SessionHealthKind
{
    /// <summary>
    /// Closed and ClosedExternally are kept separate, so the two kinds of close are reported
    /// differently.
    /// </summary>
    Lost,
    BecameStale,
    Recovered,
    Closed,
    ClosedExternally,
}
