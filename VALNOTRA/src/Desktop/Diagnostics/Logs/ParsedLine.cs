namespace VALNOTRA.Desktop.Diagnostics.Logs;

/// <summary>
/// One line of one of Play&apos;s three log files — either a fresh start (carries a timestamp and
/// level) or a continuation (a stack frame, a JSON object, a scenario path) that belongs to the
/// entry above it.
/// </summary>
/// <param name="Time">Null for a continuation — it has no stamp of its own.</param>
/// <param name="Stamped">Whether the line began with a parseable timestamp at all.</param>
public readonly record struct ParsedLine(
    DateTime? Time, VALNOTRA.Desktop.Services.LogLevel Level, string Area, string Message, bool Stamped);
