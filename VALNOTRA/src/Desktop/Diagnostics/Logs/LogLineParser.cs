using System.Globalization;
using System.Text.RegularExpressions;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Diagnostics.Logs;

/// <summary>
/// Turns a raw log line into a level, an area and a message. Pure and side-effect free, so the
/// tail and the tests share one reading of the files.
/// </summary>
public static class LogLineParser
{
    /// <summary>A leading 2026-03-14 23:10:27.248, whether Play&apos;s or the Tauri log&apos;s own form.</summary>
    private static readonly Regex DateStamp = new(
        @"^\[?(?<t>\d{4}-\d{2}-\d{2}[ T]\d{2}:\d{2}:\d{2}(?:[.,]\d+)?(?:Z|[+-]\d{2}:\d{2})?)\]?",
        RegexOptions.CultureInvariant);

    /// <summary>The emulator&apos;s own [23:10:27.248].</summary>
    private static readonly Regex TimeOnly = new(
        @"^\[(?<t>\d{2}:\d{2}:\d{2}(?:\.\d+)?)\]", RegexOptions.CultureInvariant);

    // VALNOTRA.Logging: "INFO  [pid] message" / "DEBUG [pid:PSCache] ...".
    private static readonly Regex DesktopLine = new(
        @"^(?<lv>DEBUG|INFO|WARN|ERROR)\s+\[(?<area>[^\]]*)\]\s?(?<msg>.*)$",
        RegexOptions.CultureInvariant);

    // [PlayTracker] / [PythonScriptInterpreter] — a leading bracketed tag, which is an area.
    private static readonly Regex AreaTag = new(
        @"^\[(?<area>[^\]]{1,40})\]\s?(?<msg>.*)$", RegexOptions.CultureInvariant);

    private static readonly Regex ErrorTokens =
        new(@"\[(?:error|fatal|crit\w*)\]|\b(?:unhandled|fatal)\b|\w+Exception\b"
          + @"|\b(?:Type|Reference|Syntax|Range)Error\b|^ERROR\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The emulator writes &quot;[WARNING]&quot;, not &quot;[WARN]&quot;.</summary>
    private static readonly Regex LevelTag = new(@"^\[(?:warn(?:ing)?|error|fatal)\]\s*",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex WarnTokens = new(@"\[warn(?:ing)?\]|\bWARN(?:ING)?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Reads a leading timestamp off a line. The stamp may be preceded by a byte-order mark.
    /// </summary>
    public static bool TryParseStamp(string line, out DateTime local, out int length)
    {
        local = default;
        length = 0;
        if (string.IsNullOrEmpty(line)) return false;

        // The stamp pattern is anchored at the start, so a leading byte-order mark would stop it
        // matching; the mark is skipped here and counted back into length.
        int bom = line[0] == '\uFEFF' ? 1 : 0;
        Match m = DateStamp.Match(line[bom..]);
        if (!m.Success) return false;

        // A stamp with an offset names its own instant; one without is local.
        if (!DateTimeOffset.TryParse(m.Groups["t"].Value.Replace(',', '.'),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTimeOffset off))
            return false;

        local = off.LocalDateTime;
        // length is measured in the string as passed, so line[length..] starts right after the
        // stamp even when a mark came first.
        length = m.Length + bom;
        return true;
    }

    /// <summary>
    /// Judges a level from the words on the line. The emulator stamps no level, so for it the
    /// level has to come from what it wrote.
    /// </summary>
    public static LogLevel InferLevel(string message)
    {
        if (string.IsNullOrEmpty(message)) return LogLevel.Info;
        // Errors are tested before warnings, so a line holding both, such as "WARN
        // NullReferenceException", reads as an error.
        if (ErrorTokens.IsMatch(message)) return LogLevel.Error;
        if (WarnTokens.IsMatch(message)) return LogLevel.Warn;
        return LogLevel.Info;
    }

    /// <summary>Parses a line of a given log. <paramref name="fileTime"/> anchors a time-only stamp.</summary>
    public static ParsedLine Parse(LogKind kind, string line, DateTime fileTime)
    {
        line ??= "";
        // Parse drops the mark itself, so every slice below works on the line without it.
        if (line.Length > 0 && line[0] == '\uFEFF') line = line[1..];

        switch (kind)
        {
            case LogKind.Desktop:
                {
                    if (TryParseStamp(line, out DateTime t, out int n))
                    {
                        string rest = line[n..].TrimStart();
                        Match d = DesktopLine.Match(rest);
                        if (d.Success)
                        {
                            // The pattern admits only four words; INFO lands on the default arm.
                            LogLevel lv = d.Groups["lv"].Value switch
                            {
                                "DEBUG" => LogLevel.Debug,
                                "WARN" => LogLevel.Warn,
                                "ERROR" => LogLevel.Error,
                                _ => LogLevel.Info,
                            };
                            return new ParsedLine(t, lv, d.Groups["area"].Value, d.Groups["msg"].Value, true);
                        }
                        return new ParsedLine(t, InferLevel(rest), "", rest, true);
                    }

                    Match tm = TimeOnly.Match(line);
                    if (tm.Success && TimeSpan.TryParse(tm.Groups["t"].Value,
                        CultureInfo.InvariantCulture, out TimeSpan ts))
                    {
                        // A time on its own says nothing about the date; take it on the day the
                        // file was last written, and roll it back over midnight if that put it in
                        // the future.
                        DateTime when = fileTime.Date + ts;
                        // Allows one minute of slack. For example, with a file written at 00:05 on
                        // the 15th, a stamp of 23:58 first gives 23:58 on the 15th, which is later
                        // than 00:06, so it becomes 23:58 on the 14th.
                        if (when > fileTime.AddMinutes(1)) when = when.AddDays(-1);

                        string rest = line[tm.Length..].TrimStart();
                        Match a = AreaTag.Match(rest);
                        string area = a.Success ? a.Groups["area"].Value : "";
                        string msg = a.Success ? a.Groups["msg"].Value : rest;
                        return new ParsedLine(when, InferLevel(rest), area, msg, true);
                    }

                    // No stamp of either form: the line is a continuation, with no time and
                    // Stamped false.
                    return new ParsedLine(null, LogLevel.Info, "", line, false);
                }

            case LogKind.Payload:
            case LogKind.Echo:
            case LogKind.Breadcrumb:
                {
                    // These logs stamp every line. A level the line names is kept and its tag
                    // taken off the front; the echo log's lines are all read as info.
                    if (!TryParseStamp(line, out DateTime t, out int n))
                        return new ParsedLine(null, LogLevel.Info, "", line, false);
                    string rest = line[n..].TrimStart();

                    // The echo log never gets a level from its words.
                    LogLevel hinted = kind == LogKind.Echo ? LogLevel.Info : InferLevel(rest);
                    // The tag is stripped only when it leads the line; a level found elsewhere in
                    // the text leaves the message unchanged.
                    if (hinted != LogLevel.Info) rest = LevelTag.Replace(rest, "");
                    return new ParsedLine(t, hinted, "", rest, true);
                }

            // Runtime lines get a level from their words and every other kind is info. Lines here
            // never carry a time.
            default:                 // the client's own stdout and stderr
                return new ParsedLine(null,
                    kind == LogKind.Runtime ? InferLevel(line) : LogLevel.Info, "", line, false);
        }
    }

    /// <summary>
    /// Whether grouping continuation lines under their entry makes sense for this log.
    /// </summary>
    public static bool HasContinuations(LogKind kind) =>
        kind is LogKind.Desktop or LogKind.Payload or LogKind.Breadcrumb;
}
