/*
 * Collects per-day usage counters, error tallies by area and duration statistics, keyed by UTC
 * date string and saved as JSON. Every update goes through Mutate, which locks, picks today's
 * bucket, applies the change, prunes old buckets and rewrites the file. When loading, malformed
 * day keys and unknown names are removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Diagnostics.Usage;

/// <summary>
/// 每日匿名使用统计：按 UTC 日分桶的计数、错误区域分布与耗时，保留 KeepDays 天。
/// 存的是名字不是枚举值；读到不认识的名字或日期就丢掉，读取失败的文件摆开留底。
/// </summary>
public sealed class UsageCounterStore
{
    public const int KeepDays = 30;

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// A non-blank YS_LOCAL_STATE_DIR replaces the local application-data folder, after surrounding
    /// spaces and quotes are trimmed.
    /// </summary>
    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetEnvironmentVariable("YS_LOCAL_STATE_DIR") is { } o
            && !string.IsNullOrWhiteSpace(o)
            ? o.Trim().Trim('"')
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteTro"),
        "usage.json");

    readonly string _path;
    readonly Func<DateTime> _now;
    readonly object _gate = new();
    readonly UsageDocument _doc;
    static UsageCounterStore? _default;
    /// <summary>
    /// Created on first access with the default path and clock.
    /// </summary>
    public static UsageCounterStore Default => _default ??= new();

    public UsageCounterStore(string? path = null, Func<DateTime>? now = null)
    {
        _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
        // The clock is injectable. Mutate converts its result to UTC, so a local-time clock still
        // buckets by UTC day.
        _now = now ?? (() => DateTime.UtcNow);
        _doc = Load();
    }

    UsageDocument Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                var d = JsonSerializer.Deserialize<UsageDocument>(File.ReadAllText(_path)) ?? new();
                Sanitize(d);
                return d;
            }
        }
        catch (Exception ex)
        {
            // A file that can't be read or parsed is handed to StoreFile.SetAside, and the store
            // starts from an empty document.
            StoreFile.SetAside(_path, ex);
        }
        return new();
    }

    static void Sanitize(UsageDocument d)
    {
        foreach (var k in d.Days.Keys.ToList())
        {
            // A key that isn't an exact yyyy-MM-dd date discards that whole bucket.
            if (!IsDay(k)) { d.Days.Remove(k); continue; }
            var day = d.Days[k];
            Filter(day.Counts, UsageNames.Counts);
            Filter(day.Errors, UsageNames.ErrorAreas);
            foreach (var n in day.Durations.Keys.Where(n => !UsageNames.Durations.Contains(n)).ToList())
                day.Durations.Remove(n);
        }
    }

    static void Filter(SortedDictionary<string, long> m, IReadOnlyList<string> allowed)
    {
        foreach (var n in m.Keys.Where(n => !allowed.Contains(n)).ToList()) m.Remove(n);
    }

    static bool IsDay(string s) =>
        s.Length == 10 && DateTime.TryParseExact(s, "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    public void Count(string name, long by = 1)
    {
        // Unknown names and non-positive increments are ignored, so counts only grow.
        if (!UsageNames.Counts.Contains(name) || by <= 0) return;
        Mutate(d => d.Counts[name] = d.Counts.GetValueOrDefault(name) + by);
    }

    /// <summary>按区域计错误；不认识的区域记到 other。</summary>
    public void Error(string area)
    {
        var a = UsageNames.ErrorAreas.Contains(area) ? area : "other";
        Mutate(d => d.Errors[a] = d.Errors.GetValueOrDefault(a) + 1);
    }

    public void Duration(string name, TimeSpan took)
    {
        if (!UsageNames.Durations.Contains(name) || took < TimeSpan.Zero) return;
        // Truncates to whole milliseconds, so 12.9 ms records 12.
        var ms = (long)took.TotalMilliseconds;
        Mutate(d =>
        {
            if (!d.Durations.TryGetValue(name, out var cur)) d.Durations[name] = cur = new();
            cur.Count++;
            cur.TotalMs += ms;
            if (ms > cur.MaxMs) cur.MaxMs = ms;
        });
    }

    void Mutate(Action<UsageDay> change)
    {
        // Any exception, including one from the change callback, is swallowed so that Mutate does
        // not throw to its callers.
        try
        {
            lock (_gate)
            {
                var now = _now().ToUniversalTime();
                var day = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                if (!_doc.Days.TryGetValue(day, out var bucket)) _doc.Days[day] = bucket = new();
                change(bucket);
                // The cutoff is today minus KeepDays-1 days, so with 30 it keeps today plus 29
                // earlier days. The ordinal string compare is valid because keys are zero-padded
                // yyyy-MM-dd.
                var cutoff = now.Date.AddDays(-(KeepDays - 1))
                    .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                foreach (var k in _doc.Days.Keys.Where(k => string.CompareOrdinal(k, cutoff) < 0).ToList())
                    _doc.Days.Remove(k);
                SaveLocked();
            }
        }
        catch { }
    }

    void SaveLocked()
    {
        try
        {
            StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(_doc, Json));
        }
        catch { }
    }

    public string ToJson()
    {
        // Serialized under the lock so a concurrent Mutate can't change the document
        // mid-serialization.
        lock (_gate) return JsonSerializer.Serialize(_doc, Json);
    }

    /// <summary>
    /// True when no day bucket exists, such as a fresh store before its first update.
    /// </summary>
    public bool IsEmpty { get { lock (_gate) return _doc.Days.Count == 0; } }
}
