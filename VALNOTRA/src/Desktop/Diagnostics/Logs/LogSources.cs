using System.Globalization;

namespace VALNOTRA.Desktop.Diagnostics.Logs;

/// <summary>How the log pane names the sources it can filter by.</summary>
public static class LogSources
{
    /// <summary>The app&apos;s own log — the one entry that is always in the list.</summary>
    public const string AppId = "app";

    /// <summary>A running client, by its Windows PID.</summary>
    public static string PidId(int pid) => "pid:" + pid.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// "pid:4120" gives 4120. The app id, null, or anything without an integer after "pid:" gives
    /// null.
    /// </summary>
    public static int? TryPid(string? id) =>
        id is not null && id.StartsWith("pid:", StringComparison.Ordinal)
            && int.TryParse(id.AsSpan(4), out int pid) ? pid : null;
}
