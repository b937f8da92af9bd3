namespace VALNOTRA.Desktop.Services;

/// Severity of a log entry.
public enum LogLevel
{
    /// <summary>
    /// Severity rises in declaration order, so filtering by threshold can compare values
    /// numerically.
    /// </summary>
    Debug,
    Info,
    Warn,
    Error,
}

/// Why the log directory was chosen.
public enum LogDirReason
{
    DataFolder,
    UserTemp,
    InstallFolder,
}
