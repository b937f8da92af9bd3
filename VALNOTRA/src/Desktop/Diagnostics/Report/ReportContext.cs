/*
 * Holds the build, language and optional machine-identity strings a report carries, and provides
 * helpers that shorten an informational version for display and keep only crash records this
 * desktop program wrote.
 */
using System;
using System.Linq;
using Ysd = VALNOTRA.Bradetro.Diagnostics;

namespace VALNOTRA.Desktop.Diagnostics.Report;

/// <summary>
/// 反馈弹窗与自动上报共用的"这台机器就地能知道的上下文"。
/// </summary>
public sealed record ReportContext(
    string AppBuild,
    string AddinBuild,
    string GameBuild,
    string Language,
    // 机器身份字段，可缺省为空。
    string InstallId = "",
    string Mg = "",
    string Hw = "");

public static class ReportBuild
{
    /// <summary>
    /// &lt;semver&gt;[+&lt;hash&gt;[.&lt;dirty&gt;]] 只显示 semver + 短哈希（取前 8 位，小写）。
    /// 例：2.0.0-preview.2+5d6984e4.dirty-76908a26 → 2.0.0-preview.2 (5d6984e4)。
    /// </summary>
    public static string Display(string informational)
    {
        var t = informational?.Trim() ?? "";
        var plus = t.IndexOf('+');
        // With no '+', the whole trimmed string is returned unchanged; a null input becomes an
        // empty string.
        if (plus < 0) return t;
        var semver = t[..plus].Trim();
        foreach (var p in t[(plus + 1)..].Split('.',
                     StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Each dot-separated part after '+' is tried in turn, and the first 7 to 64 character
            // hex run wins. For example, "1.4.0+ABCDEF1234" gives "1.4.0 (abcdef12)", while a part
            // like "dirty" is skipped. If no part qualifies, only the semver is returned.
            if (p.Length is >= 7 and <= 64 && p.All(Uri.IsHexDigit))
                return $"{semver} ({p[..Math.Min(8, p.Length)].ToLowerInvariant()})";
        }
        return semver;
    }

    /// <summary>
    /// 只有本程序自己写下的记录才做自动投寄；payload-* 种类的记录不算。
    /// </summary>
    public static bool IsDesktopWritten(Ysd.YsCrashRecord rec) =>
        rec != null && !(rec.Kind ?? "").StartsWith("payload-", StringComparison.Ordinal);
}
