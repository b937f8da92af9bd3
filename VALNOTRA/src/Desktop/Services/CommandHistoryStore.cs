/*
 * Keeps a newest-first, capacity-capped history of typed commands and scripts, saved as indented
 * JSON at one path after every change. Record masks secrets, drops an earlier entry of the same
 * kind and text, inserts the new one at the front, trims and saves. Load masks again any secret
 * read from the file and rewrites it once. An unreadable file goes to StoreFile.SetAside, and when
 * that returns false every save is skipped until a later Load succeeds. All list access holds one
 * lock, and the list properties return copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VALNOTRA.Desktop.Services;

public sealed record CommandHistoryEntry(string Kind, string Text, DateTimeOffset TimestampUtc);

public sealed class CommandHistoryStore
{
    public const int DefaultCapacity = 50;
    public const string KindCommand = "command";
    public const string KindScript = "script";

    public static string DefaultPath { get; } = DesktopPaths.DataFile("command-history.json");
    private readonly string _path;
    private readonly int _capacity;
    private bool _saveBlocked;   // set when load set the file aside; never overwrite the original
    private readonly List<CommandHistoryEntry> _entries = new();
    private readonly object _gate = new();
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
    /// <summary>
    /// Matches at the start of the text: optional spaces, an optional '/' or '.', one of the two
    /// listed prefixes before "pushover", whitespace, then "set" as a whole word, ignoring case.
    /// </summary>
    private static readonly Regex SecretLine = new(
        @"^\s*[/.]?(?:ogre|bradetro)pushover\s+set\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public CommandHistoryStore(string path, int capacity = DefaultCapacity, bool autoLoad = true)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A history file path is required.", nameof(path));
        _path = path;
        // Capacity is clamped to at least 1, so 0 becomes 1.
        _capacity = Math.Max(1, capacity);
        if (autoLoad) Load();
    }

    public string Path => _path;
    public IReadOnlyList<CommandHistoryEntry> Entries { get { lock (_gate) return new List<CommandHistoryEntry>(_entries); } }
    public IReadOnlyList<string> RecentCommands { get { lock (_gate) { var r = new List<string>(); foreach (var e in _entries) if (e.Kind == KindCommand) r.Add(e.Text); return r; } } }
    /// <summary>
    /// Entries are newest first, so the first script found is the most recent.
    /// </summary>
    public string? LastScript { get { lock (_gate) { foreach (var e in _entries) if (e.Kind == KindScript) return e.Text; return null; } } }

    public void Record(string kind, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        text = MaskSecrets(text);                          // secrets never reach disk
        lock (_gate)
        {
            // Duplicates are matched by kind and exact text; the same text under the other kind is
            // kept. With capacity 50, the 51st entry is cut from the end.
            _entries.RemoveAll(e => e.Kind == kind && string.Equals(e.Text, text, StringComparison.Ordinal));
            _entries.Insert(0, new CommandHistoryEntry(kind, text, DateTimeOffset.UtcNow));
            if (_entries.Count > _capacity) _entries.RemoveRange(_capacity, _entries.Count - _capacity);
            SaveCore();
        }
    }

    /// <summary>Replace everything after a `pushover set` command with "***", so its secret never
    /// lands in the history file.</summary>
    public static string MaskSecrets(string text)
    {
        var m = SecretLine.Match(text ?? string.Empty);
        if (!m.Success) return text ?? string.Empty;
        // The match is anchored at the start, so its length is the prefix to keep, e.g.
        // "ogrepushover set key 123" becomes "ogrepushover set ***".
        return text!.Substring(0, m.Length) + " ***";
    }

    public void Clear() { lock (_gate) { _entries.Clear(); SaveCore(); } }

    public void Load()
    {
        lock (_gate)
        {
            _entries.Clear();
            // Clearing the block here lets a later good read re-enable saving.
            _saveBlocked = false;
            bool remasked = false;
            try
            {
                if (File.Exists(_path))
                {
                    var dto = JsonSerializer.Deserialize<StoreDto>(File.ReadAllText(_path), JsonOpts);
                    if (dto?.Entries != null)
                        foreach (var e in dto.Entries)
                            if (!string.IsNullOrWhiteSpace(e.Text))
                            {
                                string masked = MaskSecrets(e.Text);        // scrub a secret saved by an older build
                                if (!string.Equals(masked, e.Text, StringComparison.Ordinal)) remasked = true;
                                _entries.Add(new CommandHistoryEntry(e.Kind, masked, e.TimestampUtc));
                            }
                }
            }
            catch (Exception ex)
            {
                _entries.Clear();
                _saveBlocked = !StoreFile.SetAside(_path, ex);   // failed rename ⇒ don't silently overwrite
            }
            // A file holding more entries than the capacity is cut to the newest ones in memory;
            // the file itself changes on the next save.
            if (_entries.Count > _capacity) _entries.RemoveRange(_capacity, _entries.Count - _capacity);
            if (remasked) SaveCore();                  // rewrite the file once if any secret was masked
        }
    }

    public void Save() { lock (_gate) SaveCore(); }

    private void SaveCore()
    {
        if (_saveBlocked) return;      // preserve a quarantined original; don't recreate an empty store
        try
        {
            StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(new StoreDto
            {
                Entries = _entries.Select(e => new EntryDto { Kind = e.Kind, Text = e.Text, TimestampUtc = e.TimestampUtc }).ToList()
            }, JsonOpts));
        }
        catch { /* never let a broken history store break the app */ }
    }

    // serialization DTO
    private sealed class StoreDto { public List<EntryDto>? Entries { get; set; } }
    private sealed class EntryDto
    {
        /// <summary>
        /// This default applies when a stored entry has no kind.
        /// </summary>
        public string Kind { get; set; } = KindCommand;
        public string Text { get; set; } = "";
        public DateTimeOffset TimestampUtc { get; set; }
    }
}
