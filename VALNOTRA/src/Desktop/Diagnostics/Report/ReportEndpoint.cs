/*
 * Normalises a configured report address by trimming whitespace and trailing slashes, then returns
 * it or substitutes Production.
 */
using System;

namespace VALNOTRA.Desktop.Diagnostics.Report;

/// <summary>
/// 上报地址。配置值只在是 https 绝对地址（或本机回环的 http）时采用，
/// 否则回落到 Production。
/// </summary>
public static class ReportEndpoint
{
    /// <summary>正式上报地址。</summary>
    public const string Production = "https://report.example";

    /// <summary>预发布上报地址。</summary>
    public const string Staging = "https://report-staging.example";

    public static string Resolve(string configured)
    {
        // Trailing slashes are stripped before the checks, so a value with or without a final '/'
        // returns the same string.
        var trimmed = (configured ?? "").Trim().TrimEnd('/');
        if (trimmed.Length == 0) return Production;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)) return Production;
        if (uri.Scheme == Uri.UriSchemeHttps) return trimmed;
        // Plain http passes only for a loopback host; any other http host falls back.
        if (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) return trimmed;
        return Production;
    }
}
