namespace VALNOTRA.Desktop.Services;

/// The result of a setup check.
public enum SetupStatus
{
    /// <summary>
    /// Severity rises from Pass to Blocked in declaration order.
    /// </summary>
    Pass,
    Warning,
    Blocked,
}
