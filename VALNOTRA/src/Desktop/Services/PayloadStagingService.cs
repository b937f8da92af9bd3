using System.Globalization;
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Services;

/// <summary>What a bundle's BUNDLE.txt says: key=value lines Staged (UTC, round-trip form),
/// Config, Native (true/false), Files, Release and Source (the build folder it was staged from).</summary>
public sealed record BundleInfo(bool Found, bool Native, string Config, int FileCount, DateTime StagedUtc,
    string Release, string Source);

public sealed record StalenessResult(bool IsStale, string Reason);

/// <summary>Reads the staged payload bundle's manifest and compares the staged payload with the
/// build it was staged from.</summary>
public sealed class PayloadStagingService
{
    public const string ManifestName = "BUNDLE.txt";
    public const string PayloadDllName = "VALNOTRA.Payload.dll";

    public BundleInfo ReadBundleInfo(string payloadDir)
    {
        var none = new BundleInfo(false, false, "", 0, default, "", "");
        Dictionary<string, string> kv;
        try
        {
            var path = Path.Combine(payloadDir ?? "", ManifestName);
            if (!File.Exists(path)) return none;
            kv = File.ReadAllLines(path)
                .Select(l => l.Split('=', 2))
                .Where(p => p.Length == 2)
                .GroupBy(p => p[0].Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Last()[1].Trim(), StringComparer.OrdinalIgnoreCase);
        }
        catch { return none; }
        string Get(string k) => kv.TryGetValue(k, out var v) ? v : "";
        DateTime.TryParse(Get("Staged"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var staged);
        int.TryParse(Get("Files"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var files);
        return new BundleInfo(true, bool.TryParse(Get("Native"), out var native) && native, Get("Config"), files,
            staged, Get("Release"), Get("Source"));
    }

    /// <summary>Stale when the build folder named in the manifest holds a newer payload DLL than the
    /// staged one.</summary>
    public StalenessResult CheckStale(string payloadDir, Func<string, string>? text)
    {
        var info = ReadBundleInfo(payloadDir);
        var staged = Path.Combine(payloadDir ?? "", PayloadDllName);
        if (!info.Found || info.Source.Length == 0 || !File.Exists(staged))
            return new StalenessResult(false, LocFormat.Text(text, "Stale_NoSource", "No source build is recorded for the staged payload; nothing to compare."));
        var source = Path.Combine(info.Source, PayloadDllName);
        if (!File.Exists(source))
            return new StalenessResult(false, LocFormat.Text(text, "Stale_SourceGoneFmt", "The source build {0} is not there; nothing to compare.", source));
        var stagedTime = File.GetLastWriteTime(staged);
        var sourceTime = File.GetLastWriteTime(source);
        return sourceTime > stagedTime
            ? new StalenessResult(true, LocFormat.Text(text, "Stale_OlderFmt",
                "STALE PAYLOAD: staged {0} ({1:yyyy-MM-dd HH:mm:ss}) is OLDER than the source build ({2:yyyy-MM-dd HH:mm:ss}, {3}). Staged payload older than source - re-stage to avoid stale payload behavior.",
                PayloadDllName, stagedTime, sourceTime, info.Config))
            : new StalenessResult(false, LocFormat.Text(text, "Stale_UpToDateFmt",
                "Staged payload ({0:yyyy-MM-dd HH:mm:ss}) is up to date with the source build ({1:yyyy-MM-dd HH:mm:ss}, {2}).",
                stagedTime, sourceTime, info.Config));
    }
}

/// <summary>One reading of a process's resources; CPU use comes from two readings.</summary>
public sealed record ProcessSample(DateTime SampledUtc, TimeSpan TotalProcessorTime, long WorkingSetBytes);
