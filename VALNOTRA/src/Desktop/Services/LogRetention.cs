/*
 * Measures and prunes *.log files across a set of log directories. Summarize and Prune both walk
 * the same lazily produced list from Files, which visits each distinct directory once and skips
 * anything it cannot read, so one bad path never stops a count or a cleanup.
 */
namespace VALNOTRA.Desktop.Services;

/// <summary>
/// 进程日志的体量统计与过期清理。
/// </summary>
public static class LogRetention
{
    /// <summary>一个或多个日志目录里 *.log 文件的条数与总字节数。</summary>
    public readonly record struct Summary(int Files, long Bytes);

    /// <summary>统计 <paramref name="dirs"/> 里 *.log 文件的条数与总字节数;读不到长度的文件不计入。</summary>
    public static Summary Summarize(IEnumerable<string> dirs)
    {
        var count = 0;
        long bytes = 0;
        foreach (var f in Files(dirs))
        {
            try
            {
                // Length is read before the count goes up, so a file that vanished after listing
                // adds neither to the count nor to the byte total.
                bytes += new FileInfo(f).Length;
                count++;
            }
            catch { /* 文件随后被删或读不到:不计入 */ }
        }
        return new Summary(count, bytes);
    }

    /// <summary>枚举 <paramref name="dirs"/> 里的 *.log 文件:重复目录去重,读不到的目录跳过、不抛。</summary>
    private static IEnumerable<string> Files(IEnumerable<string> dirs)
    {
        // Directories are keyed by full path with case ignored, so "logs" and "./LOGS" given
        // together are listed once and their files are not counted twice.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in dirs)
        {
            if (string.IsNullOrWhiteSpace(raw) || !Directory.Exists(raw)) continue;
            string d;
            try { d = Path.GetFullPath(raw); } catch { continue; }
            if (!seen.Add(d)) continue;
            string[] files;
            // Only the top level is listed; subfolders are never searched. The whole array is
            // taken before yielding, so Prune deleting files mid-loop does not disturb this
            // directory's listing.
            try { files = Directory.GetFiles(d, "*.log", SearchOption.TopDirectoryOnly); } catch { continue; }
            foreach (var f in files) yield return f;
        }
    }

    /// <summary>
    /// 默认的日志目录:DesktopPaths.LogDir,以及存在时的用户日志目录。
    /// </summary>
    public static IReadOnlyList<string> LogDirs()
    {
        var dirs = new List<string> { DesktopPaths.LogDir };
        var userDir = LogPaths.UserLogDir();
        if (userDir is not null) dirs.Add(userDir);
        return dirs;
    }

    /// <summary>
    /// 按最后写入时间清理:保留最近 <paramref name="keepDays"/> 天内写过的,更早的删掉。
    /// keepDays 非正数视为"关闭清理"直接返回 0 —— 而不是"清空一切":这份日志正是排查线上
    /// 问题的近因证据,误删不可逆。返回删除的文件数。
    /// 判据用最后写入时间而非创建时间:一个仍在长跑、今天还写着的旧会话日志绝不会被清。
    /// </summary>
    public static int Prune(IEnumerable<string> dirs, int keepDays, DateTime nowUtc)
    {
        if (keepDays < 1) return 0;
        // For example, nowUtc at noon on day 10 with keepDays 7 gives a cutoff of noon on day 3; a
        // file last written exactly then is kept, and one written a second earlier is deleted.
        var cutoff = nowUtc - TimeSpan.FromDays(keepDays);

        var removed = 0;
        // 当前进程正在写的日志(DesktopPaths.DesktopLog)始终跳过,不论新旧。
        var liveLog = FullOrNull(DesktopPaths.DesktopLog);
        foreach (var f in Files(dirs))
        {
            try
            {
                if (liveLog is not null && string.Equals(FullOrNull(f), liveLog, StringComparison.OrdinalIgnoreCase))
                    continue;
                DateTime lastWriteUtc;
                try { lastWriteUtc = File.GetLastWriteTimeUtc(f); } catch { continue; }
                if (lastWriteUtc >= cutoff) continue;
                File.Delete(f);
                removed++;
            }
            catch { /* 正在被写句柄独占的当前会话日志、文件随后被删了:这次放过 */ }
        }
        return removed;
    }

    /// <summary>
    /// 路径规整成绝对形态再做身份比较,规整失败返回 null。
    /// </summary>
    private static string? FullOrNull(string? p)
    {
        try { return Path.GetFullPath(p!); } catch { return null; }
    }
}
