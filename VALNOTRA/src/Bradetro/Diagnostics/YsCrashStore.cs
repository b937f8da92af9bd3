using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Bradetro.Diagnostics;

/// <summary>
/// The rotating crash-record folder: <c>crash-&lt;utc stamp&gt;-&lt;pid&gt;-&lt;n&gt;.json</c>, newest
/// <c>keep</c> files kept. Its parent is the user log folder that holds the payload logs.
/// </summary>
public static class YsCrashStore
{
    static readonly Regex PidRx = new(@"^crash-\d{8}T\d{9}Z-(\d+)-[0-9a-f]+\.json$", RegexOptions.IgnoreCase);
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary><c>&lt;user log dir&gt;/crashes</c> (<see cref="LogPaths.UserLogDir"/>).</summary>
    public static string DefaultDir() =>
        Path.Combine(LogPaths.UserLogDir() ?? Path.Combine(Path.GetTempPath(), "GarteTro", "logs"), "crashes");

    /// <summary>Writes the record (temp file, then move) and prunes to the newest <paramref name="keep"/>.
    /// Returns the path, or null when the folder is unwritable.</summary>
    public static string? Write(string dir, YsCrashRecord rec, int keep = 50)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmssfff'Z'", CultureInfo.InvariantCulture);
            var path = Path.Combine(dir, $"crash-{stamp}-{rec.Pid}-{Guid.NewGuid().ToString("N")[..6]}.json");
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(rec, Json));
            File.Move(tmp, path);
            foreach (var old in Directory.GetFiles(dir, "crash-*.json").OrderByDescending(f => f, StringComparer.OrdinalIgnoreCase).Skip(Math.Max(1, keep)))
            {
                try { File.Delete(old); } catch { }
            }
            return path;
        }
        catch { return null; }
    }

    /// <summary>The record in <paramref name="json"/>, or null when it is not one.</summary>
    public static YsCrashRecord? Deserialize(string json)
    {
        try { return JsonSerializer.Deserialize<YsCrashRecord>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>The pid a record's file name carries, or null.</summary>
    public static int? TryGetPid(string fileName)
    {
        var m = PidRx.Match(Path.GetFileName(fileName ?? ""));
        return m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) ? pid : null;
    }
}
