using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Serialization;

namespace VALNOTRA.Bradetro.Diagnostics;

/// <summary>One offset value a health check healed: field name and the old/new values (hex text).</summary>
public sealed class YsHealedValue
{
    [JsonPropertyName("field")] public string Field { get; set; } = "";
    [JsonPropertyName("old")] public string Old { get; set; } = "";
    [JsonPropertyName("new")] public string New { get; set; } = "";
}

/// <summary>
/// One crash or health record as filed by <see cref="YsCrashStore"/> (<c>crash-*.json</c>). The desktop,
/// the client-exit recorder and the health service all write this shape; the auto reporter reads it.
/// </summary>
public sealed class YsCrashRecord
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("source")] public string Source { get; set; } = "";
    [JsonPropertyName("fatal")] public bool Fatal { get; set; }
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    /// <summary>UTC time in the round-trip ("o") format.</summary>
    [JsonPropertyName("timeUtc")] public string TimeUtc { get; set; } = "";
    [JsonPropertyName("pid")] public int Pid { get; set; }
    [JsonPropertyName("process")] public string Process { get; set; } = "";
    [JsonPropertyName("exceptionType")] public string ExceptionType { get; set; } = "";
    [JsonPropertyName("message")] public string Message { get; set; } = "";
    [JsonPropertyName("stack")] public string Stack { get; set; } = "";
    [JsonPropertyName("frames")] public string[] Frames { get; set; } = [];
    [JsonPropertyName("fingerprint")] public string Fingerprint { get; set; } = "";
    [JsonPropertyName("gameBuild")] public string? GameBuild { get; set; }
    [JsonPropertyName("healed")] public YsHealedValue[]? Healed { get; set; }
    [JsonPropertyName("exitCode")] public string? ExitCode { get; set; }
    [JsonPropertyName("exitCodeName")] public string? ExitCodeName { get; set; }
    [JsonPropertyName("lastLogLines")] public string[]? LastLogLines { get; set; }

    /// <summary>
    /// Reduces an exception to a record: its type, message, full stack and the top
    /// <paramref name="maxFrames"/> frames ("Type.Method"), fingerprinted over type, frames and version.
    /// </summary>
    public static YsCrashRecord FromException(Exception ex, string kind, string source, string version, bool fatal,
        DateTime utcNow, int pid, string process, int maxFrames)
    {
        var frames = new List<string>();
        try
        {
            foreach (var f in new StackTrace(ex, false).GetFrames())
            {
                if (frames.Count >= maxFrames) break;
                var m = f.GetMethod();
                if (m == null) continue;
                frames.Add((m.DeclaringType?.FullName is { } t ? t + "." : "") + m.Name);
            }
        }
        catch { }
        var type = ex.GetType().FullName ?? ex.GetType().Name;
        var arr = frames.ToArray();
        return new YsCrashRecord
        {
            Kind = kind ?? "", Source = source ?? "", Fatal = fatal, Version = version ?? "",
            TimeUtc = utcNow.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture),
            Pid = pid, Process = process ?? "", ExceptionType = type, Message = ex.Message ?? "",
            Stack = ex.ToString(), Frames = arr,
            Fingerprint = YsCrashFingerprint.Compute(type, arr, version ?? ""),
        };
    }
}

/// <summary>Stable id of "the same crash": a hash of type, frames and version, never the message.</summary>
public static class YsCrashFingerprint
{
    public static string Compute(string type, IReadOnlyList<string> frames, string version)
    {
        var text = (type ?? "") + "\n" + string.Join("\n", frames ?? []) + "\n" + (version ?? "");
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text));
        return Convert.ToHexStringLower(hash)[..16];
    }
}
