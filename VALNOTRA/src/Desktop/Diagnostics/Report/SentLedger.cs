/*
 * Keeps a JSON-backed ledger of sent entries, handled record file names and per-fingerprint daily
 * failure counts. The file is loaded once in the constructor and rewritten after each change.
 * Reads and writes share one lock. Load and save errors are swallowed, so an unreadable file
 * yields an empty in-memory ledger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VALNOTRA.Desktop.Diagnostics.Report;

/// <summary>
/// 已投寄台账：手动投寄列表的来源 + 自动上报的去重键（指纹）+ 每稿尝试次数。
/// 「已处理」标记是粘性的。
/// </summary>
public sealed class SentLedger
{
    /// <summary>
    /// Sent entries are appended, so index 0 is the oldest. Add removes from the front past this
    /// cap; at 201 entries, one is dropped.
    /// </summary>
    public const int MaxEntries = 200;
    /// <summary>
    /// MarkHandled drops the earliest-added names once the list exceeds this cap.
    /// </summary>
    public const int MaxHandled = 500;

    public static string DefaultPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GarteTro",
        "sent-reports.json");

    readonly string _path;
    readonly object _gate = new();
    Data _d;

    /// <summary>台账新增投寄记录时触发，GUI 据此刷新列表。</summary>
    public event Action Changed;

    public SentLedger(string path = null)
    {
        _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
        _d = Load();
    }

    Data Load()
    {
        try
        {
            // A missing file, invalid JSON or a literal JSON null all lead to a fresh empty Data.
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<Data>(File.ReadAllText(_path)) ?? new Data();
        }
        catch { }
        return new Data();
    }

    void Save()
    {
        try
        {
            // Creates the parent folder on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_d, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>新→旧。</summary>
    public IReadOnlyList<SentEntry> Entries()
    {
        // Sent is stored oldest first, so it is reversed into a new list that callers can keep
        // after the lock is released.
        lock (_gate) return _d.Sent.AsEnumerable().Reverse().ToList();
    }

    public void Add(SentEntry e)
    {
        lock (_gate)
        {
            _d.Sent.Add(e);
            if (_d.Sent.Count > MaxEntries) _d.Sent.RemoveRange(0, _d.Sent.Count - MaxEntries);
            Save();
        }
        // Raised after the lock is released, so handlers can call back into the ledger.
        Changed?.Invoke();
    }

    /// <summary>UTC 当日已自动投过该指纹（每日一封下限）。</summary>
    public bool SentToday(string fingerprint, DateTime utcNow)
    {
        // The day stamp is matched against the start of TimeUtc, so only entries whose TimeUtc
        // begins with a yyyy-MM-dd date count. Only Auto entries are considered, so manual sends
        // never block an automatic one.
        var day = utcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        lock (_gate)
            return _d.Sent.Any(s => s.Auto && s.Fingerprint == fingerprint
                                    && s.TimeUtc.StartsWith(day, StringComparison.Ordinal));
    }

    /// <summary>UTC 当日该稿自动投寄的累计失败次数。</summary>
    public int FailedToday(string fingerprint, DateTime utcNow)
    {
        var day = utcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        lock (_gate)
            return _d.Attempts.TryGetValue(fingerprint, out var v) && v.StartsWith(day + "|", StringComparison.Ordinal)
                   && int.TryParse(v[(day.Length + 1)..], out var n) ? n : 0;
    }

    public void NoteFailure(string fingerprint, DateTime utcNow)
    {
        var day = utcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        lock (_gate)
        {
            // FailedToday re-enters the same lock, which a Monitor allows on the owning thread. A
            // count left from an earlier day restarts at 1.
            _d.Attempts[fingerprint] = day + "|" + (FailedToday(fingerprint, utcNow) + 1);
            // Removes every fingerprint whose count belongs to another day, so after a failure is
            // noted the map holds only today's counts.
            foreach (var k in _d.Attempts.Where(kv => !kv.Value.StartsWith(day + "|", StringComparison.Ordinal))
                                         .Select(kv => kv.Key).ToList())
                _d.Attempts.Remove(k);
            Save();
        }
    }

    public bool IsHandled(string recordFile)
    {
        lock (_gate) return _d.Handled.Contains(recordFile);
    }

    public void MarkHandled(string recordFile)
    {
        lock (_gate)
        {
            // A duplicate returns before saving, so its original position and the file are left as
            // they were.
            if (_d.Handled.Contains(recordFile)) return;
            _d.Handled.Add(recordFile);
            if (_d.Handled.Count > MaxHandled) _d.Handled.RemoveRange(0, _d.Handled.Count - MaxHandled);
            Save();
        }
    }

    /// <summary>
    /// Shape of the ledger file; the JsonPropertyName values are the keys stored on disk.
    /// </summary>
    public sealed class Data
    {
        [JsonPropertyName("sent")]
        public List<SentEntry> Sent { get; set; } = new();

        [JsonPropertyName("handled")]
        public List<string> Handled { get; set; } = new();

        [JsonPropertyName("attempts")]
        public Dictionary<string, string> Attempts { get; set; } = new();
    }
}

/// <summary>
/// One recorded report. TimeUtc is a string, and SentToday matches it by its date prefix.
/// </summary>
public sealed class SentEntry
{
    [JsonPropertyName("time")]
    public string TimeUtc { get; set; } = "";

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("code")]
    public string Code { get; set; } = "";

    [JsonPropertyName("fp")]
    public string Fingerprint { get; set; } = "";

    [JsonPropertyName("usage")]
    public string Usage { get; set; } = "";

    [JsonPropertyName("auto")]
    public bool Auto { get; set; }
}
