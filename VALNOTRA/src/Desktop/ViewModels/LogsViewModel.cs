using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Diagnostics.Logs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>One visible line - the published snapshot. Immutable, never a live
/// <see cref="LogEntry"/>, so the UI thread reads it with no lock held.</summary>
public sealed class LogRow
{
    public string Time { get; init; } = "";
    public string Source { get; init; } = "";
    public string LevelText { get; init; } = "";
    public string Message { get; init; } = "";
    /// <summary>Severity, for the pen underneath the row.</summary>
    public bool IsError { get; init; }
    public bool IsWarn { get; init; }
    /// <summary>Warnings and errors of every source are drawn bold.</summary>
    public bool Bold { get; init; }
    /// <summary>Stable identity for the row-diff: the entry itself, never the rendered
    /// text, so two lines with the same text and time stay two rows.
    /// Reference equality: a key lives exactly as long as its entry.</summary>
    public object? Key { get; init; }
}

/// <summary>
/// Publishing a refresh without rebuilding what the reader is looking at.
///
/// The list is refreshed once a second, and usually only a few new lines have arrived. Rows
/// whose <see cref="LogRow.Key"/> is already on screen keep their place and their container;
/// new lines are inserted at the top, changed text is replaced in place and surplus rows are
/// removed from the end.
///
/// With no overlap at all - the window changed, the filters flipped - the list is cleared and
/// filled again.
/// </summary>
public static class LogRowDiff
{
    /// <summary>
    /// The head key is looked for only this far into the fresh list: 500 rows, or half the list
    /// once it is longer than 1000 (5000 fresh rows allow 2500). A head found further down, or not
    /// at all, falls through to a full reset.
    /// </summary>
    private static int MaxInsertsFor(int freshCount) => System.Math.Max(500, freshCount / 2);

    public static void Apply(IList<LogRow> target, IReadOnlyList<LogRow> fresh)
    {
        // Unchanged runs first, so a tick that brings no new lines raises no collection event at
        // all.
        if (Unchanged(target, fresh)) return; // the common tick: nothing appended

        if (target.Count > 0 && fresh.Count > 0)
        {
            int existingHead = -1;
            object? headKey = target[0].Key;
            // The bound is inclusive, so up to limit + 1 positions are checked. A null head key
            // never matches, so a keyless first row always leads to a reset.
            for (int i = 0, limit = MaxInsertsFor(fresh.Count); i < fresh.Count && i <= limit; i++)
                if (headKey is not null && fresh[i].Key == headKey) { existingHead = i; break; }

            // target[0] is fresh[k]: fresh[0..k) are new lines, inserted on top
            // instead of resetting every matched row.
            if (existingHead >= 0 && KeysMatchFrom(target, fresh, existingHead))
            {
                // Walking backwards and inserting at 0 each time leaves fresh[0..k) on top in
                // their fresh order.
                for (int i = existingHead - 1; i >= 0; i--) target.Insert(0, fresh[i]);
                // After the inserts, target and fresh line up by index. Only rows whose text
                // changed are replaced, so the rest keep their containers.
                for (int i = existingHead; i < Math.Min(target.Count, fresh.Count); i++)
                    if (!SameText(target[i], fresh[i])) target[i] = fresh[i];
                while (target.Count > fresh.Count) target.RemoveAt(target.Count - 1);
                // Trimming and appending make the count equal fresh.Count, so target ends as
                // exactly the fresh list.
                for (int i = target.Count; i < fresh.Count; i++) target.Add(fresh[i]);
                return;
            }
        }

        // Nothing already on screen kept its place, so start over.
        if (target.Count == 0 && fresh.Count == 0) return; // still nothing: raise no reset either
        // Clear raises one reset, and then each row is added on its own.
        target.Clear();
        foreach (var row in fresh) target.Add(row);
    }

    /// <summary>Same rows in the same order with the same text. A row without a key never
    /// counts as unchanged unless it is the very same object.</summary>
    private static bool Unchanged(IList<LogRow> target, IReadOnlyList<LogRow> fresh)
    {
        // A different count is never unchanged, which also covers an empty list against a filled
        // one.
        if (target.Count != fresh.Count) return false;
        for (int i = 0; i < fresh.Count; i++)
        {
            var a = target[i]; var b = fresh[i];
            if (ReferenceEquals(a, b)) continue;
            // Keys are compared by reference: two different entries with identical text still
            // count as a change.
            if (a.Key is null || a.Key != b.Key || !SameText(a, b)) return false;
        }
        return true;
    }

    /// <summary>True when <c>fresh[k..]</c> starts with the same keys as <paramref name="target"/>.</summary>
    private static bool KeysMatchFrom(IList<LogRow> target, IReadOnlyList<LogRow> fresh, int k)
    {
        // Only the overlap is checked. Any target rows past fresh.Count - k are removed
        // afterwards, so their keys do not matter.
        int shared = Math.Min(target.Count, fresh.Count - k);
        for (int i = 0; i < shared; i++)
            if (target[i].Key != fresh[k + i].Key) return false;
        return true;
    }

    // Text only, not the Key: a row with its text unchanged needs no new container, and its identity
    // shows as a different object instead (a changed key fails the Key compare above).
    private static bool SameText(LogRow a, LogRow b)
        => a.Message == b.Message && a.Source == b.Source && a.LevelText == b.LevelText && a.Time == b.Time;
}

/// <summary>
/// The Logs tool: a time window, a source filter, a level filter and a search over the
/// live log store.
///
/// Returning to an already-loaded window only checks for new lines instead of re-reading the
/// files. Changing the window reads again, because it decides how far back the files are read.
///
/// Every value is computed on a thread-pool thread and only then set into the
/// observables, in one batch posted to the UI thread.
/// </summary>
public sealed class LogsViewModel : ObservableBase
{
    /// <summary>The newest lines one view may hold.</summary>
    public const int MaxRows = 5000;

    /// <summary>
    /// These four arrays and the two counts arrays are indexed together, in this order. A new
    /// window needs an entry in each of them.
    /// </summary>
    private static readonly int[] WindowMinutes = { 10, 60, -1, 24 * 60 }; // -1 = since midnight
    // Same convention as the log rows below: literal English, localized at display.
    private static readonly string[] WindowKeys = { "Logs_Win10m", "Logs_Win1h", "Logs_WinToday", "Logs_Win24h" };
    private static readonly string[] WindowEnglish =
        { "Last 10 minutes", "Last hour", "Today", "Last 24 hours" };
    // "{0}" and "{1}" are the two counts, in place each language gives them.
    private static readonly string[] CountsKeys =
        { "Logs_Counts10m", "Logs_Counts1h", "Logs_CountsToday", "Logs_Counts24h" };
    private static readonly string[] CountsEnglish =
        { "{0} and {1} in the last 10 minutes.", "{0} and {1} in the last hour.",
          "{0} and {1} today.", "{0} and {1} in the last 24 hours." };

    public static readonly TimeSpan MinTickInterval = TimeSpan.FromSeconds(1);

    private readonly LogStore _store;
    private readonly LogPidNames _names;
    private readonly IUiDispatcher _ui;
    private readonly Func<string, string>? _text;
    private readonly Func<DateTime> _now;
    private readonly Action<string>? _openFolder;
    private readonly Func<int, Task>? _openReport;
    private readonly string? _folder;

    /// <summary>
    /// This lock serializes Publish calls, so the _gen check and the snapshot read happen as one
    /// step.
    /// </summary>
    private readonly object _gate = new();
    private Timer? _timer;            // the follow timer while active
    private volatile bool _active;    // read from the timer and worker threads
    /// <summary>
    /// 1 while a tick's read runs. It is set by CompareExchange and cleared in the tick's finally.
    /// </summary>
    private int _busy;                // so ticks do not queue up when a read runs long
    /// <summary>
    /// Every reload, refresh, rebuild and deactivation increments it. A Publish carrying an older
    /// value does nothing.
    /// </summary>
    private int _gen;                 // a newer request supersedes a queued refresh
    private bool _suppress;           // re-selecting a prior selection must not refetch
    private DateTime _lastTick = DateTime.MinValue; // when the last tick started a read (throttle basis)

    private int _sourceIndex;
    private readonly ObservableCollection<LogRow> _rowsOc = new(); // not Set()'d: the recycling collection stays
    private DateTime _loadedStart = DateTime.MaxValue; // MaxValue = nothing loaded yet, so the first Activate reads
    private int _loadedWindowIndex = -1;
    private int _levelIndex = 1;
    private int _windowIndex = 1;
    private string _search = "";
    private bool _follow = true;

    private IReadOnlyList<LogSource> _sources = new[] { new LogSource("", "All") };
    private string _countsLine = "";
    private string _shownLine = "";
    private bool _isEmpty = true;
    private string _folderNote = "";
    private bool _loaded;
    // The counts line in parts: before text | errors | and | warnings | after.
    // The order of the parts comes from each language's format string.
    private string _cPre = "", _cErr = "", _cMid = "", _cWarn = "", _cPost = "";

    /// <param name="text">The localized text lookup, by key.</param>
    /// <param name="now">The clock, so a test can put a clock under the windows. The UI passes the default.</param>
    public LogsViewModel(LogStore store, LogPidNames names, IUiDispatcher ui,
        Func<string, string>? text = null, Func<DateTime>? now = null, Action<string>? openFolder = null,
        Func<int, Task>? openReport = null, string? folder = null)
    {
        _store = store;
        _names = names;
        _ui = ui;
        _text = text;
        // A null clock falls back to local time, so the windows and "Today" follow the local day.
        _now = now ?? (() => DateTime.Now);
        _openFolder = openFolder;
        _openReport = openReport;
        _folder = folder;

        _sources = new[] { new LogSource("", T("Logs_AllSources", "All sources")) };
        SourceLabels = _sources.Select(s => s.Label).ToList();
        LevelLabels = new[] { T("Logs_LevelWarn", "Warnings and errors"), T("Logs_LevelAll", "Everything"),
                              T("Logs_LevelError", "Errors only") };
        WindowLabels = Enumerable.Range(0, WindowKeys.Length)
            .Select(i => T(WindowKeys[i], WindowEnglish[i])).ToList();

        OpenFolderCmd = new Cmd(() =>
        {
            if (string.IsNullOrEmpty(_folder) || _openFolder is null)
            { FolderNote = T("Logs_FolderUnknown", "The log folder is not known yet."); return; }
            FolderNote = "";
            _openFolder(_folder);
        });
        ReportCmd = new Cmd(async () =>
        {
            if (_openReport is not null) await _openReport(CurrentMinutes());
        });
    }

    private string T(string key, string english, params object[] args) =>
        Localization.LocFormat.Text(_text, key, english, args);
    // The count vocabulary, per noun.
    private string Plural(int n, string oneKey, string oneEnglish, string manyKey, string manyEnglish)
        => n == 1 ? T(oneKey, oneEnglish) : T(manyKey, manyEnglish, n);

    public IReadOnlyList<string> SourceLabels { get; private set; }
    public IReadOnlyList<string> LevelLabels { get; private set; }
    public IReadOnlyList<string> WindowLabels { get; private set; }

    /// <summary><c>All</c>, this app, then one entry per tool the log has lines from.
    /// Changing a filter rebuilds from what is already loaded.</summary>
    public int SelectedSourceIndex
    {
        get => _sourceIndex;
        // _suppress is set while the code itself writes the selections, so those writes do not
        // start another rebuild.
        set { if (Set(ref _sourceIndex, value) && !_suppress) RebuildAsync(); }
    }

    public int SelectedLevelIndex
    {
        get => _levelIndex;
        set { if (Set(ref _levelIndex, value) && !_suppress) RebuildAsync(); }
    }

    /// <summary>The time window is the one filter that wants the files read again, because
    /// it decides how far back they are read at all.</summary>
    public int SelectedWindowIndex
    {
        get => _windowIndex;
        set { if (Set(ref _windowIndex, value) && !_suppress) ReloadAsync(); }
    }

    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value ?? "") && !_suppress) RebuildAsync(); }
    }

    /// <summary>Follow new lines. Turning it back on checks for new lines at once;
    /// turning it off stops the follow ticks.</summary>
    public bool Follow
    {
        get => _follow;
        // Only turning it on reads at once. Turning it off leaves the timer running, but the timer
        // callback skips the tick.
        set { if (Set(ref _follow, value) && value) TickAsync(); }
    }

    /// <summary>Rows in the order the query returns them.</summary>
    public IReadOnlyList<LogRow> Rows => _rowsOc;

    public string CountsLine { get => _countsLine; private set => Set(ref _countsLine, value); }
    public string CountsPre { get => _cPre; private set => Set(ref _cPre, value); }
    public string CountsErrors { get => _cErr; private set => Set(ref _cErr, value); }
    public string CountsMid { get => _cMid; private set => Set(ref _cMid, value); }
    public string CountsWarnings { get => _cWarn; private set => Set(ref _cWarn, value); }
    public string CountsPost { get => _cPost; private set => Set(ref _cPost, value); }
    public string ShownLine { get => _shownLine; private set => Set(ref _shownLine, value); }
    public bool IsEmpty
    {
        get => _isEmpty;
        private set { if (Set(ref _isEmpty, value)) { Raise(nameof(HasRows)); Raise(nameof(ShowEmpty)); } }
    }
    public bool HasRows => !_isEmpty;
    public bool ShowEmpty => _loaded && _isEmpty;
    public string EmptyText
    {
        get
        {
            // These are the defaults from ResetForNextOpen (all sources, Everything, no search).
            // Any other choice means the filters hid the lines.
            if (Search.Trim().Length > 0 || SelectedSourceIndex != 0 || SelectedLevelIndex != 1)
                return T("Logs_NothingHere", "Nothing in the logs for these filters.");
            return T("Logs_NoLinesYet", "No log lines in this time range yet.");
        }
    }

    /// <summary>Shown when the log folder cannot be opened because it is not yet known.</summary>
    public string FolderNote { get => _folderNote; private set { if (Set(ref _folderNote, value)) Raise(nameof(HasFolderNote)); } }
    public bool HasFolderNote => _folderNote.Length > 0;

    public Cmd OpenFolderCmd { get; }
    public Cmd ReportCmd { get; }

    /// <summary>The minutes the current window covers, for the report that goes with it. The window's own floor,
    /// not the loaded one, so a report right after changing the window describes the right span.</summary>
    public int CurrentMinutes()
        => Math.Max(1, (int)Math.Ceiling((_now() - WindowStart()).TotalMinutes));

    /// <summary>The start the current window asks the files for.</summary>
    private DateTime WindowStart()
    {
        int minutes = WindowMinutes[Math.Clamp(_windowIndex, 0, WindowMinutes.Length - 1)];
        var now = _now();
        // For "Today" at 14:30:20 the start is 00:00, so CurrentMinutes gives 871. A fixed window
        // gives its own length, and the result is at least 1.
        return minutes < 0 ? now.Date : now.AddMinutes(-minutes);
    }

    /// <summary>Start watching and poll while active. The first activation reads the whole window on
    /// a thread-pool thread; with <paramref name="poll"/> a once-a-second timer follows new lines.
    /// Returning to an already-loaded window only checks for new lines.</summary>
    public Task Activate(bool poll = true)
    {
        // This runs before any read is queued, so the first publish already builds its labels in
        // the current language.
        Relabel();
        // This is set before the first read, because TickAsync and the tick's publish both check
        // it.
        _active = true;
        // Keep the loaded window while it is the same window; "Today" is re-read once
        // the day it was loaded on has passed.
        var first = CanKeepLoaded() ? RefreshAsync() : ReloadAsync();
        // The old timer is disposed first, so calling Activate twice never leaves two timers
        // running.
        _timer?.Dispose();
        if (poll)
        {
            _timer = new Timer(_ =>
            {
                if (_follow) _ = TickAsync();
            }, null, MinTickInterval, MinTickInterval);
        }
        return first;
    }

    public bool IsActive => _active;

    /// <summary>Stop watching while hidden.</summary>
    public void Deactivate()
    {
        _active = false;
        _timer?.Dispose();
        _timer = null;
        _gen++;
    }

    /// <summary>Forget the selections, so the next opening starts from the defaults.</summary>
    public void ResetForNextOpen()
    {
        _suppress = true;
        try
        {
            SelectedSourceIndex = 0; SelectedLevelIndex = 1; SelectedWindowIndex = 1;
            // _follow is written directly because the Follow setter would start a tick. The Raise
            // keeps the view in step.
            Search = ""; _follow = true; Raise(nameof(Follow)); FolderNote = "";
        }
        finally { _suppress = false; }
    }

    /// <summary>Rebuild the filter lists in the current language. Their positions are kept.</summary>
    private void Relabel()
    {
        var levels = new[] { T("Logs_LevelWarn", "Warnings and errors"), T("Logs_LevelAll", "Everything"),
                             T("Logs_LevelError", "Errors only") };
        // Only the level labels are compared to decide whether the language changed. The window
        // labels are rebuilt together with them.
        if (levels.SequenceEqual(LevelLabels)) return;
        // Replacing a bound list may write a new selection back through the setters. The saved
        // positions are restored after the swap.
        int level = _levelIndex, window = _windowIndex;
        LevelLabels = levels;
        WindowLabels = Enumerable.Range(0, WindowKeys.Length).Select(i => T(WindowKeys[i], WindowEnglish[i])).ToList();
        _suppress = true;
        try
        {
            Raise(nameof(LevelLabels)); Raise(nameof(WindowLabels));
            _levelIndex = level; _windowIndex = window;
            Raise(nameof(SelectedLevelIndex)); Raise(nameof(SelectedWindowIndex));
        }
        finally { _suppress = false; }
    }

    /// <summary>Read again and rebuild. Superseded by the next request.</summary>
    public Task ReloadAsync()
    {
        int gen = ++_gen;
        return Task.Run(() =>
        {
            var start = WindowStart(); // off the UI thread: reads the clock
            _names.Reset(); // before the reload, so the read already names what it naturally can
            _store.Reload(start);
            // The loaded start and window are recorded only after the reload, so CanKeepLoaded
            // never trusts a read that is still running.
            _loadedStart = start;
            _loadedWindowIndex = _windowIndex;
            Publish(gen);
        });
    }

    /// <summary>True while what is loaded still serves the current window: the same window, and for
    /// the from-midnight window the same day.</summary>
    private bool CanKeepLoaded()
    {
        bool loadedAlready = _loadedStart != DateTime.MaxValue;
        int minutes = WindowMinutes[Math.Clamp(_windowIndex, 0, WindowMinutes.Length - 1)];
        // A fixed window loaded earlier started further back than its current start, so the loaded
        // lines still cover it. For example, 60 minutes loaded at 10:00 reads from 09:00, and at
        // 10:30 the window needs 09:30. "Today" stays valid only while its midnight is unchanged.
        return loadedAlready && _loadedWindowIndex == _windowIndex && (minutes >= 0 || _loadedStart == WindowStart());
    }

    /// <summary>Check the loaded files for new lines and publish.</summary>
    private Task RefreshAsync()
    {
        int gen = ++_gen;
        return Task.Run(() =>
        {
            _store.Refresh();
            Publish(gen);
        });
    }

    /// <summary>Check for new lines; publish only when the store reports a change.</summary>
    /// <remarks>
    /// Returns without queueing when a tick is already in flight or the last one started
    /// less than <see cref="MinTickInterval"/> ago.
    /// </remarks>
    public Task TickAsync()
    {
        // Nothing is followed until a first Reload has set _loadedStart.
        if (!_active || _loadedStart == DateTime.MaxValue) return Task.CompletedTask;

        var now = _now();
        // If the clock went backwards, now < _lastTick and the throttle does not block. A tick at
        // 12:00:01.2 after one at 12:00:00.5 is skipped.
        if (now >= _lastTick && now - _lastTick < MinTickInterval) return Task.CompletedTask;

        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return Task.CompletedTask;
        // This is written only after winning _busy, so a skipped call does not move the throttle
        // basis.
        _lastTick = now;

        return Task.Run(() =>
        {
            // A tick passes the current _gen instead of taking a new one, so it never supersedes a
            // reload or rebuild already queued.
            try
            { if (_store.Refresh() && _active) Publish(_gen); }
            finally { Volatile.Write(ref _busy, 0); }
        });
    }

    /// <summary>Rebuild from what is already loaded, for the filters that do not need the disk.</summary>
    /// <remarks>
    /// Filtering an already-parsed snapshot is cheap; only the window reads the files again,
    /// because what it reads is bounded by its own start.
    /// </remarks>
    public Task RebuildAsync()
    {
        int gen = ++_gen;
        return Task.Run(() => Publish(gen));
    }

    private void Publish(int gen)
    {
        // Everything is computed under the lock and only then posted to the UI thread,
        // where the observables are set. A newer request supersedes this one through _gen.
        string? selectedId;
        bool sameSources;
        List<LogSource> sources;
        int newIndex;
        List<LogRow> rows;
        string countsLine;
        string[] seg; // before : errors : and : warnings : after
        string shown;

        lock (_gate)
        {
            if (gen != _gen) return; // a newer request was made after this one
            var all = _store.Snapshot();
            var files = _store.Files();
            var from = WindowStart();

            sources = new List<LogSource> { new("", T("Logs_AllSources", "All sources")) };
            if (_store.HasApp()) sources.Add(new LogSource("app", T("Logs_ThisApp", "This app")));
            foreach (int pid in _store.Pids())
                sources.Add(new LogSource(LogSources.PidId(pid), _names.Label(pid, files)));

            var byId = sources.ToDictionary(s => s.Id, s => s.Label);
            // The selection is carried by Id, read from the previously published list, so it
            // survives tools appearing or reordering.
            selectedId = _sourceIndex >= 0 && _sourceIndex < _sources.Count ? _sources[_sourceIndex].Id : "";
            // A source that has disappeared gives -1, which falls back to 0, "All sources".
            newIndex = Math.Max(0, sources.FindIndex(s => s.Id == selectedId));

            // An empty Id, the "All sources" entry, becomes a null source, which means no source
            // filter.
            var filter = new LogFilter(
                string.IsNullOrEmpty(sources[newIndex].Id) ? null : sources[newIndex].Id,
                LevelOf(_levelIndex), from, _search.Trim());

            int total;
            var filtered = LogQuery.Apply(all, filter, MaxRows, out total);
            var counts = LogQuery.Count(all, from);

            rows = new List<LogRow>(filtered.Count);
            foreach (var entry in filtered)
                rows.Add(new LogRow
                {
                    // Lines from another day carry their date, so a day of warnings in the
                    // 24-hour window is not a wall of identical times.
                    Time = entry.Time.ToString(entry.Time.Date == _now().Date ? "HH:mm:ss" : "MM-dd HH:mm"),
                    Source = byId.TryGetValue(entry.SourceId, out var label) ? label : entry.SourceId,
                    LevelText = entry.Level switch
                    {
                        LogLevel.Error => T("Logs_LvError", "ERROR"),
                        LogLevel.Warn => T("Logs_LvWarn", "WARN"),
                        LogLevel.Debug => T("Logs_LvDebug", "DEBUG"),
                        _ => T("Logs_LvInfo", "INFO"),
                    },
                    IsError = entry.Level >= LogLevel.Error,
                    IsWarn = entry.Level == LogLevel.Warn,
                    Bold = entry.Level >= LogLevel.Warn,
                    Message = entry.Message,
                    Key = entry, // unique per line
                });

            // Each language places the two counts where its grammar wants them, so the line is
            // split at marker characters formatted into the localized string.
            int wi = Math.Clamp(_windowIndex, 0, CountsKeys.Length - 1);
            // A count of 1 uses the singular text with no number argument. Any other count,
            // including 0, uses the plural format.
            string errN = Plural(counts.Errors, "Logs_ErrorsOne", "1 error", "Logs_ErrorsMany", "{0} errors");
            string warnN = Plural(counts.Warnings, "Logs_WarningsOne", "1 warning", "Logs_WarningsMany", "{0} warnings");

            countsLine = T(CountsKeys[wi], CountsEnglish[wi], errN, warnN);
            // The same localized format is filled with two marker characters, so their positions
            // show where that language puts each count.
            string marked = T(CountsKeys[wi], CountsEnglish[wi], "\x01", "\x02"); // markers only
            int a = marked.IndexOf('\x01'), b = marked.IndexOf('\x02');
            // If a marker is missing or warnings come before errors, the whole line goes into the
            // first part. Otherwise "\x01 and \x02 today." splits into "", errors, " and ",
            // warnings, " today.".
            seg = a < 0 || b <= a
                ? new[] { countsLine, "", "", "", "" }
                : new[] { marked[..a], errN, marked[(a + 1)..b], warnN, marked[(b + 1)..] };

            // For example, 7200 matching lines with MaxRows 5000 give "Showing the newest 5000 of
            // 7200 lines.".
            shown = total > filtered.Count
                ? T("Logs_ShownCappedFmt", "Showing the newest {0} of {1} lines.", filtered.Count, total)
                : filtered.Count == 1
                    ? T("Logs_LinesShownOne", "1 line shown")
                    : T("Logs_LinesShownFmt", "{0} lines shown", filtered.Count);

            // Labels are compared as well as Ids, so a tool whose name resolves later still
            // republishes the list.
            sameSources = sources.Count == _sources.Count
                          && sources.Select(s => s.Id + "|" + s.Label).SequenceEqual(_sources.Select(s => s.Id + "|" + s.Label));
        }

        _ui.Post(() =>
        {
            // The writes below go through the setters, and _suppress keeps them from queueing
            // another rebuild.
            _suppress = true;
            try
            {
                if (!sameSources)
                {
                    _sources = sources;
                    SourceLabels = sources.Select(s => s.Label).ToList();
                    Raise(nameof(SourceLabels));
                }
                // When the list was replaced but the index stayed the same, the index is raised
                // anyway so the dropdown shows the new label.
                if (_sourceIndex != newIndex) { _sourceIndex = newIndex; Raise(nameof(SelectedSourceIndex)); }
                else if (!sameSources) Raise(nameof(SelectedSourceIndex)); // dropdown's selected label

                // Diff in place, so rows already on screen keep their containers.
                LogRowDiff.Apply(_rowsOc, rows);
                _loaded = true;
                IsEmpty = rows.Count == 0;
                // This is raised explicitly because _loaded just changed, even when IsEmpty kept
                // its value.
                Raise(nameof(ShowEmpty));
                Raise(nameof(EmptyText));

                CountsLine = countsLine;
                CountsPre = seg[0]; CountsErrors = seg[1]; CountsMid = seg[2];
                CountsWarnings = seg[3]; CountsPost = seg[4];
                ShownLine = shown;
            }
            finally { _suppress = false; }
        });
    }

    /// <summary>
    /// The indices follow the LevelLabels order. Index 0 and any out-of-range index mean warnings
    /// and errors.
    /// </summary>
    private static LogLevelFilter LevelOf(int i) => i switch
    {
        1 => LogLevelFilter.Everything,
        2 => LogLevelFilter.ErrorsOnly,
        _ => LogLevelFilter.WarningsAndErrors,
    };
}
