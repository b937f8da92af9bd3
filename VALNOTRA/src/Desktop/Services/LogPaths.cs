using System.IO;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Payload / native / self-test / desktop log file names and locations.
/// </summary>
public static class LogPaths
{
    /// <summary>Payload log file name in the payload dir.</summary>
    public const string PayloadLogName = "VALNOTRA.Payload.log";

    /// <summary>Native runtime log file name in the payload dir.</summary>
    public const string NativeLogName = "runtime.log";

    /// <summary>Per-game payload log glob in the user log dir (see UserLogDir).</summary>
    public const string EchoLogPattern = "VALNOTRA.Echo.*.log";

    /// <summary>Per-game native log glob in the user log dir.</summary>
    public const string NativeLogPattern = "runtime.*.log";

    public static string PayloadLog(string payloadDir) => Path.Combine(payloadDir, PayloadLogName);
    public static string NativeLog(string payloadDir) => Path.Combine(payloadDir, NativeLogName);

    /// <summary>Desktop host log.</summary>
    public static string DesktopLog => DesktopPaths.DesktopLog;

    /// <summary>Self-test result log.</summary>
    public static string SelfTestLog => DesktopPaths.SelfTestLog;

    /// <summary>
    /// User log dir: &lt;state override&gt;\logs, else &lt;LocalAppData&gt;\YukiSoft\logs;
    /// null when neither is known. Pure: takes the env/SpecialFolder values as params.
    /// </summary>
    public static string? UserLogDirFor(string? stateOverride, string? localAppData)
    {
        // A blank override falls through to LocalAppData. A non-blank override is trimmed, but the
        // LocalAppData value is used as given.
        if (!string.IsNullOrWhiteSpace(stateOverride)) return Path.Combine(stateOverride.Trim(), "logs");
        if (!string.IsNullOrEmpty(localAppData)) return Path.Combine(localAppData, "GarteTro", "logs");
        return null;
    }

    /// <summary>Production: UserLogDirFor over the real env var / LocalAppData; null on failure.</summary>
    public static string? UserLogDir()
    {
        try
        {
            // GetFolderPath can return "" when the folder is unknown, and UserLogDirFor then
            // returns null.
            return UserLogDirFor(
                Environment.GetEnvironmentVariable("YS_LOCAL_STATE_DIR"),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Newest matching log in dir by LastWriteTimeUtc; null when the dir is
    /// missing, nothing matches or enumeration fails.
    /// </summary>
    public static string? Newest(string? dir, string pattern)
    {
        try
        {
            // Access errors while listing the directory also give null, so callers can fall back
            // to fixed paths.
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return null;
            // OrderByDescending is stable, so files with the same write time keep the order they
            // were listed in.
            return new DirectoryInfo(dir).EnumerateFiles(pattern)
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => f.FullName)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Log pane selectors, order fixed: Payload, Native, Self-Test, Desktop.
    /// Payload/Native logs prefer the newest file in the user log dir (resolved
    /// via UserLogDir when userLogDir is null), falling back to the fixed
    /// payload-dir files.
    /// </summary>
    public static IReadOnlyList<LogFile> FromPayloadDir(string payloadDir, string? userLogDir = null)
    {
        // An explicit userLogDir skips the environment lookup, which lets tests pass a fixed
        // folder.
        userLogDir ??= UserLogDir();
        return
        [
            new LogFile("Payload", Newest(userLogDir, EchoLogPattern) ?? PayloadLog(payloadDir)),
            new LogFile("Native", Newest(userLogDir, NativeLogPattern) ?? NativeLog(payloadDir)),
            new LogFile("Self-Test", SelfTestLog),
            new LogFile("Desktop", DesktopLog),
        ];
    }

    /// <summary>Resolve the payload dir from the loaded config's Native DLL path, else &lt;app dir&gt;\Payload.</summary>
    public static IReadOnlyList<LogFile> ForSession(Models.GlobalConfig config)
        => FromPayloadDir(Path.GetDirectoryName(config.NativeDllPath)
            ?? Path.Combine(AppContext.BaseDirectory, "Payload"), null);

    /// <summary>
    /// Label is the pane title, and Path may name a file that does not exist yet.
    /// </summary>
    public readonly record struct LogFile(string Label, string Path);
}
