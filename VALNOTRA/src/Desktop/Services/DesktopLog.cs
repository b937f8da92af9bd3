using System.Globalization;
using System.Text;

namespace VALNOTRA.Desktop.Services;

/// <summary>The folder the desktop log went to: a fallback says why the data folder was not used.</summary>
public sealed record LogDirChoice(string Dir, LogDirReason Reason, string Detail, bool IsFallback);

/// <summary>The process-wide desktop log.</summary>
public static class DesktopLog
{
    public static DesktopLogger Default { get; } = new(DesktopPaths.DesktopLog);
}

/// <summary>
/// Appends "2026-03-14 23:10:27.248 INFO  [area] message" lines to one file (the shape the log
/// viewer reads). Logging never throws into the caller.
/// </summary>
public sealed class DesktopLogger
{
    private readonly object _gate = new();

    public DesktopLogger(string path) => Path = path;

    public string Path { get; }

    /// <summary>When off, debug-level lines are dropped.</summary>
    public bool Detailed { get; set; }

    public void Info(string area, string message) => Write(LogLevel.Info, area, message);

    public void Warn(string area, string message) => Write(LogLevel.Warn, area, message);

    public void Error(string area, string message, Exception? ex = null) =>
        Write(LogLevel.Error, area, ex is null ? message : message + Environment.NewLine + ex);

    /// <summary>Records a text that was shown to the user.</summary>
    public void Shown(string area, string text, LogLevel level = LogLevel.Info) => Write(level, area, "shown: " + text);

    /// <summary>A diagnostics text for copying: the given text plus where this log is.</summary>
    public string Diagnostics(string text) => text + Environment.NewLine + "Log: " + Path;

    /// <summary>The last <paramref name="lines"/> lines of the log; empty when it cannot be read.</summary>
    public IReadOnlyList<string> Tail(int lines)
    {
        try
        {
            lock (_gate)
            {
                if (!File.Exists(Path)) return [];
                using var fs = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(fs);
                var queue = new Queue<string>();
                while (reader.ReadLine() is { } line)
                {
                    queue.Enqueue(line);
                    if (queue.Count > lines) queue.Dequeue();
                }
                return queue.ToList();
            }
        }
        catch { return []; }
    }

    /// <summary>The block written at start and copied with the diagnostics.</summary>
    public static string StartBlock(string version, string nativeDllPath, string operatingSystem, string dataDir)
    {
        var sb = new StringBuilder();
        sb.AppendLine("---- start ----");
        sb.AppendLine("version: " + version);
        sb.AppendLine("payload: " + nativeDllPath);
        sb.AppendLine("os: " + operatingSystem);
        sb.Append("data: " + dataDir);
        return sb.ToString();
    }

    private void Write(LogLevel level, string area, string message)
    {
        if (level == LogLevel.Debug && !Detailed) return;
        var word = level.ToString().ToUpperInvariant();
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " "
            + word.PadRight(5) + " [" + area + "] " + message + Environment.NewLine;
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path))!);
                File.AppendAllText(Path, line);
            }
        }
        catch { /* logging never throws */ }
    }
}
