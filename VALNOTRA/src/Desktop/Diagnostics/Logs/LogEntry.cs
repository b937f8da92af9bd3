/*
 * Immutable record of one log viewer line (time, source, kind, level, area), except that Message
 * can be replaced after creation and FilePath can only be set through an initializer inside this
 * assembly.
 */
using System;

namespace VALNOTRA.Desktop.Diagnostics.Logs;

/// <summary>One entry of the log viewer.</summary>
public sealed class LogEntry
{
    public LogEntry(DateTime time, string sourceId, LogKind kind, VALNOTRA.Desktop.Services.LogLevel level,
                    string area, string message)
    {
        Time = time; SourceId = sourceId; Kind = kind; Level = level; Area = area; Message = message;
    }
    public DateTime Time { get; }
    public string SourceId { get; }
    public LogKind Kind { get; }
    public VALNOTRA.Desktop.Services.LogLevel Level { get; }
    public string Area { get; }
    public string Message { get; set; }
    internal string FilePath { get; init; }
}
