using System.Collections.ObjectModel;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// The CRUD hotkey registry: a global list with Add row / per-row edit / remove / enable toggle, backed by
/// <see cref="BindStore"/> and pushed onto the live clients over the bind pipe. The store edits here are
/// synchronous; the pipe IO is the only awaited part.
/// </summary>
public sealed class BindManagerViewModel : ObservableBase
{
    /// <summary>A client gets at most this many late-join pushes.</summary>
    public const int MaxLateJoinAttempts = 3;

    private readonly BindStore _store;
    private readonly SessionRoster _roster;
    private readonly IBindTransport _transport;
    private readonly IDialogService _dialogs;
    private readonly Func<string, string>? _text;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Bind name (ignoring case) to pid to the latest result; only set results and reads are
    /// recorded.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, BindOpResult>> _sent = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pids that had a late-join push or have one in flight.
    /// </summary>
    private readonly HashSet<int> _synced = [];
    /// <summary>
    /// Late-join pushes made per pid.
    /// </summary>
    private readonly Dictionary<int, int> _attempts = [];
    /// <summary>
    /// Guards _sent, _synced and _attempts.
    /// </summary>
    private readonly object _stateLock = new();
    private string _status = "";

    public ObservableCollection<HotkeyRow> Rows { get; } = [];

    public BindManagerViewModel(BindStore store, SessionRoster roster, IBindTransport transport,
        IDialogService dialogs, Func<string, string>? text = null)
    {
        _store = store;
        _roster = roster;
        _transport = transport;
        _dialogs = dialogs;
        _text = text;
        AddCmd = new Cmd(AddAsync);
        // Parameters other than a row are ignored.
        EditCmd = new Cmd(p => p is HotkeyRow r ? EditAsync(r.Bind) : Task.CompletedTask);
        RemoveCmd = new Cmd(p => p is HotkeyRow r ? RemoveAsync(r.Bind) : Task.CompletedTask);
        ReplaceCmd = new Cmd(p => p is HotkeyBind b ? ReplaceAsync(b) : Task.CompletedTask);
        ReadBackCmd = new Cmd(ReadBackAsync);
        _roster.Refreshed += OnRosterRefreshed;
        Reload();
    }

    /// <summary>The shipped payload defaults.</summary>
    public IReadOnlyList<HotkeyBind> PayloadDefaults => BindValidation.PayloadDefaults;

    public bool HasRows => Rows.Count > 0;
    public bool HasNoRows => Rows.Count == 0;

    /// <summary>The last push result, one line per session.</summary>
    public string Status
    {
        get => _status;
        private set { if (Set(ref _status, value)) Raise(nameof(HasStatus)); }
    }

    public bool HasStatus => _status.Length > 0;

    public Cmd AddCmd { get; }
    public Cmd EditCmd { get; }
    public Cmd RemoveCmd { get; }
    public Cmd ReplaceCmd { get; }
    public Cmd ReadBackCmd { get; }

    /// <summary>Rebuild the rows from the store. The rows are snapshots that never diff themselves, they are
    /// replaced wholesale.</summary>
    public void Reload()
    {
        Rows.Clear();
        foreach (var b in _store.Binds) Rows.Add(new HotkeyRow(b, this));
        RefreshRows();
    }

    /// <summary>Re-evaluate every row's "where" badge (they snapshot it at build time) together with the
    /// empty-state flags. Called after a store change, a push result and a roster refresh.</summary>
    internal void RefreshRows()
    {
        foreach (var r in Rows) r.Refresh(StatusFor(r.Bind));
        Raise(nameof(HasRows));
        Raise(nameof(HasNoRows));
    }

    /// <summary>Localized fragments for the row "where" badge.</summary>
    public (string Text, HotkeyStatusKind Kind) StatusFor(HotkeyBind b)
    {
        // A disabled bind shows Off whatever the recorded results say.
        if (!b.Enabled) return (T("Bind_InClientsOff", "Turned off"), HotkeyStatusKind.Off);
        var entries = _roster.Entries.ToList();
        if (entries.Count == 0) return (T("Bind_InClientsNone", "No clients running"), HotkeyStatusKind.Off);
        List<RosterEntry> missing;
        lock (_stateLock)
        {
            _sent.TryGetValue(b.Name, out var per);
            // A pid with no result, or with anything but Confirmed (Unconfirmed included), counts
            // as missing.
            missing = entries.Where(e => per is null || !per.TryGetValue(e.Pid, out var r)
                || r.Outcome != BindPushOutcome.Confirmed).ToList();
        }
        // With 3 clients and 1 missing this reads "2 of 3. Not confirmed on" plus that session's
        // name.
        return missing.Count == 0
            ? (T("Bind_InClientsAllFmt", "All {0}", entries.Count), HotkeyStatusKind.Good)
            : (T("Bind_InClientsSomeFmt", "{0} of {1}. Not confirmed on {2}",
                entries.Count - missing.Count, entries.Count,
                string.Join(T("Common_ListSeparator", "; "), missing.Select(e => e.SessionName))),
                HotkeyStatusKind.Warn);
    }

    private string T(string key, string english, params object[] args)
        => LocFormat.Text(_text, key, english, args);

    /// <summary>Prefilled create/edit form; Validate rejects an invalid row and a name already bound to ANOTHER
    /// hotkey (the bind's own existing name never counts as a collision).</summary>
    private FormRequest BindForm(string title, HotkeyBind? existing, HotkeyBind? seed = null)
    {
        var b = existing ?? seed;
        return new FormRequest
        {
            Title = title,
            AcceptText = existing is null ? T("Common_Create", "Create") : T("Common_Save", "Save"),
            Message = T("Bind_FormMessage",
                "When the key combo is pressed in the game client, the payload runs the command (any console " +
                "command, e.g. 'eq2execute /follow', 'bradetro pause', 'run myscript'). Combo: modifiers + one key " +
                "joined by '+', no spaces (ctrl+shift+l, alt+f5, numlock). Using a built-in name (e.g. " +
                "enablecombatlog) replaces that default."),
            Fields =
            [
                new() { Key = "name", Label = BindValidation.NameLabel(_text), Value = b?.Name ?? "", Required = true },
                new() { Key = "combo", Label = BindValidation.ComboLabel(_text), Value = b?.Combo ?? "", Required = true },
                new() { Key = "command", Label = BindValidation.CommandLabel(_text), Value = b?.Command ?? "", Required = true },
                new()
                {
                    Key = "enabled",
                    Label = T("Bind_EnabledLabel", "Enabled"),
                    Kind = FormFieldKind.Toggle,
                    Value = b?.Enabled ?? true ? "true" : "false",
                },
            ],
            Validate = r =>
            {
                var problem = BindValidation.Validate(r.Get("name"), r.Get("combo"), r.Get("command"), _text);
                if (problem is not null) return problem;
                var found = _store.Find(r.Get("name"));
                // Identity, not name, excludes the bind being edited, so keeping its own name is
                // never a collision.
                return found is not null && !ReferenceEquals(found, existing)
                    ? T("Bind_NameExistsFmt", "A bind named '{0}' already exists.", r.Get("name").Trim()) : null;
            }
        };
    }

    private static HotkeyBind FromForm(FormResult f) => new()
    {
        Name = f.Get("name").Trim(),
        Combo = f.Get("combo").Trim(),
        Command = f.Get("command").Trim(),
        // key absent = enabled
        Enabled = !f.Values.ContainsKey("enabled") || f.Bool("enabled"),
    };

    private async Task AddAsync()
    {
        await CreateFromFormAsync(BindForm(T("Bind_NewTitle", "New hotkey"), existing: null));
    }

    /// <summary>"Replace" on a shipped default: edits the existing bind with that name when there is one,
    /// otherwise seeds a create form pre-filled with the shipped payload.</summary>
    private async Task ReplaceAsync(HotkeyBind builtIn)
    {
        var existing = _store.Find(builtIn.Name);
        if (existing is not null) await EditAsync(existing);
        else await CreateFromFormAsync(BindForm(T("Bind_NewTitle", "New hotkey"), existing: null, seed: builtIn));
    }

    private async Task CreateFromFormAsync(FormRequest form)
    {
        var f = await _dialogs.ShowFormAsync(form);
        if (f is null) return;
        var bind = FromForm(f);
        // On failure nothing is reloaded or pushed.
        if (!_store.Add(bind))
        {
            await _dialogs.AlertAsync(T("Bind_HotkeysTitle", "Hotkeys"), T("Bind_CouldNotAdd", "Could not add the hotkey."),
                AlertLevel.Error);
            return;
        }
        // Reload first so the new row exists when SendAsync refreshes the badges.
        Reload();
        await SendAsync([bind], []);
    }

    private async Task EditAsync(HotkeyBind b)
    {
        var f = await _dialogs.ShowFormAsync(BindForm(T("Bind_EditTitleFmt", "Edit hotkey '{0}'", b.Name), existing: b));
        if (f is null) return;
        var oldName = b.Name;
        if (!_store.Update(oldName, FromForm(f)))
        {
            await _dialogs.AlertAsync(T("Bind_HotkeysTitle", "Hotkeys"), T("Bind_CouldNotSave", "Could not save the hotkey."),
                AlertLevel.Error);
            return;
        }
        // Compares against b.Name after the store update, so a rename is detected only when the
        // update changed this same instance; otherwise no clear goes out under the old name.
        var renamed = !string.Equals(oldName, b.Name, StringComparison.OrdinalIgnoreCase);
        if (renamed)
        {
            // the clear goes out under the OLD name; the new one is fresh news to every client
            lock (_stateLock) _sent.Remove(oldName);
        }
        Reload();
        await SendAsync([b], renamed ? [oldName] : []);
    }

    private async Task RemoveAsync(HotkeyBind b)
    {
        if (!await _dialogs.ConfirmAsync(T("Bind_DeleteTitleQ", "Delete the hotkey '{0}'?", b.Name), T("Bind_DeleteConfirmFmt", "Key combo {0}. It is removed from the running clients too.", b.Combo),
            T("Bind_DeleteAccept", "Delete hotkey"), T("Common_Cancel", "Cancel"), ConfirmKind.FarReaching)) return;
        _store.Remove(b.Name);
        // Dropping the entry keeps old confirmations from showing on a later bind with the same
        // name, because clear results are never recorded.
        lock (_stateLock) _sent.Remove(b.Name);
        Reload();
        await SendAsync([], [b.Name]);
    }

    /// <summary>Enable toggle: pushes the change to the running clients right away.</summary>
    public async Task SetEnabledAsync(HotkeyBind b, bool on)
    {
        // An unchanged state sends nothing.
        if (b.Enabled == on) return;
        _store.SetEnabled(b.Name, on);
        RefreshRows();
        await SendAsync([b], []);
    }

    /// <summary>Push <paramref name="clear"/> then <paramref name="set"/> to every live client over the bind
    /// pipe. Status is one line per session; results are recorded for the "Where" column.</summary>
    public async Task SendAsync(IReadOnlyList<HotkeyBind> set, IReadOnlyList<string> clear)
    {
        var roster = _roster.Entries.ToList();
        // Even with nothing to push, refresh so the badges follow the store edit.
        if (roster.Count == 0 || (set.Count == 0 && clear.Count == 0)) { RefreshRows(); return; }
        var snapshot = set.Select(b => b.Clone()).ToList();   // decouple the worker from store edits
        // One push at a time across SendAsync and SyncNewAsync, so their calls never interleave on
        // the pipe.
        await _gate.WaitAsync();
        try
        {
            // The transport calls are synchronous; they run one client after another on a worker
            // thread, in roster order.
            var done = await Task.Run(() => roster.Select(e => (e, results: Push(e.Pid, snapshot, clear))).ToList());
            // _sent is also read by StatusFor and pruned by OnRosterRefreshed, so all writes take
            // _stateLock.
            lock (_stateLock)
                foreach (var (e, results) in done)
                    Record(e.Pid, results, snapshot);
            // Status is replaced, listing only the sessions in this push.
            Status = string.Join("\n", done.Select(l => SessionLine(l.e, l.results, _text)));
        }
        finally { _gate.Release(); }
        RefreshRows();
    }

    /// <summary>Clears (in order) then sets for one client.</summary>
    private List<(string Name, BindOpResult Result)> Push(int pid, IReadOnlyList<HotkeyBind> set, IReadOnlyList<string> clear)
    {
        var ordered = new List<(string, BindOpResult)>();
        // Clears go out before sets, so on a rename the old name is removed before the new one is
        // set.
        foreach (var name in clear) ordered.Add((name, _transport.ClearBind(pid, name)));
        foreach (var b in set) ordered.Add((b.Name, _transport.SetBind(pid, b)));
        return ordered;
    }

    /// <summary>Merge <paramref name="results"/> into the per-bind-name map the rows read.</summary>
    private void Record(int pid, List<(string Name, BindOpResult Result)> results, IReadOnlyList<HotkeyBind> set)
    {
        foreach (var b in set)
        {
            // Last never throws here because Push adds one entry per bind in set; if a name is
            // both cleared and set, the set result comes later and wins.
            var r = results.Last(x => string.Equals(x.Name, b.Name, StringComparison.OrdinalIgnoreCase)).Result;
            if (!_sent.TryGetValue(b.Name, out var per)) _sent[b.Name] = per = [];
            per[pid] = r;
        }
    }

    private void OnRosterRefreshed()
    {
        var live = _roster.Entries.Select(e => e.Pid).ToHashSet();
        List<RosterEntry> fresh;
        lock (_stateLock)
        {
            // Pids that left the roster lose their synced mark and their recorded results; their
            // badges then count only live clients.
            _synced.RemoveWhere(p => !live.Contains(p));
            foreach (var per in _sent.Values)
                foreach (var pid in per.Keys.Where(p => !live.Contains(p)).ToList()) per.Remove(pid);
            // Only clients at Present or a later state are pushed; earlier ones are picked up on a
            // later refresh.
            fresh = _roster.Entries.Where(e => e.Status.State >= VALNOTRA.Desktop.Models.SessionState.Connected
                && !_synced.Contains(e.Pid) && _attempts.GetValueOrDefault(e.Pid) < MaxLateJoinAttempts).ToList();
            // Marked synced before the push starts, so a second roster refresh during the push
            // does not queue the same pid again.
            foreach (var e in fresh) _synced.Add(e.Pid);
        }
        if (fresh.Count == 0) { RefreshRows(); return; }
        // Fire-and-forget; SyncNewAsync catches every exception itself.
        _ = SyncNewAsync(fresh);
    }

    /// <summary>Push the current set to clients that joined after it was pushed (sets only, no clears), best-
    /// effort: a pid that got no bind delivered loses its synced mark (bounded by the attempt cap) and
    /// rejoins on the next roster refresh.</summary>
    public async Task SyncNewAsync(IReadOnlyList<RosterEntry> fresh)
    {
        try
        {
            var set = _store.Binds.Select(b => b.Clone()).ToList();
            // With an empty store the pids stay marked and no attempt is counted; binds added
            // later reach them through SendAsync.
            if (set.Count == 0) { RefreshRows(); return; }
            await _gate.WaitAsync();
            try
            {
                var done = await Task.Run(() => fresh.Select(e => (e, results: Push(e.Pid, set, []))).ToList());
                lock (_stateLock)
                    foreach (var (e, results) in done)
                    {
                        Record(e.Pid, results, set);
                        // Every late-join push counts, success or not; once a pid reaches
                        // MaxLateJoinAttempts (for example three failed pushes), OnRosterRefreshed
                        // never picks it again.
                        _attempts[e.Pid] = _attempts.GetValueOrDefault(e.Pid) + 1;
                        // Only a push with no delivered result at all un-marks the pid; one
                        // delivered bind is enough to count the client as synced.
                        if (!results.Any(r => r.Result.Delivered)) _synced.Remove(e.Pid);
                    }
                Status = string.Join("\n", done.Select(l => SessionLine(l.e, l.results, _text)));
            }
            finally { _gate.Release(); }
            RefreshRows();
        }
        catch (Exception ex) { CmdErrors.LogOnce("hotkeys.latejoin", ex); }
    }

    /// <summary>"Read hotkeys": one list round trip per live client, compared to the registry. Refreshes
    /// the "Where" column too; a failed read becomes a status line.</summary>
    private async Task ReadBackAsync()
    {
        var roster = _roster.Entries.ToList();
        if (roster.Count == 0)
        {
            Status = LocFormat.Text(_text, "Bind_NoLiveSessions", "No live sessions.");
            await _dialogs.AlertAsync(T("Bind_ReadTitle", "Read hotkeys"), Status + LocFormat.Text(_text, "Bind_SelectHint", " Select sessions on the Control Center, or refresh after launching."), AlertLevel.Warning);
            return;
        }
        var results = await Task.Run(() => roster.Select(e => (e, reply: _transport.ListBinds(e.Pid))).ToList());
        var lines = new List<string>();
        foreach (var (e, reply) in results)
        {
            // A failed read leaves that client's recorded results as they were.
            if (reply.Outcome != BindPushOutcome.Confirmed)
            {
                lines.Add(T("Common_NameDetailFmt", "{0}: {1}", e.SessionName, reply.Message));
                continue;
            }
            lock (_stateLock)
                foreach (var b in _store.Binds.Where(b => b.Enabled))
                {
                    var found = reply.Binds.FirstOrDefault(x => string.Equals(x.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                    // The combo matches ignoring case, the command must match exactly, and a bind
                    // turned off in the client counts as not held.
                    var held = found is { Enabled: true } && string.Equals(found.Combo, b.Combo, StringComparison.OrdinalIgnoreCase)
                        && found.Command == b.Command;
                    if (!_sent.TryGetValue(b.Name, out var per)) _sent[b.Name] = per = [];
                    // Read results overwrite push results, so the badge reflects what the client
                    // reports holding.
                    per[e.Pid] = held ? new BindOpResult(BindPushOutcome.Confirmed, "read") : new BindOpResult(BindPushOutcome.Failed, "read");
                }
            // An empty list uses the count-only format, with no trailing list.
            lines.Add(reply.Binds.Count == 0
                ? T("Bind_ReadCountFmt", "{0}: {1} bind(s)", e.SessionName, reply.Binds.Count)
                : T("Bind_ReadListFmt", "{0}: {1} bind(s) - {2}", e.SessionName, reply.Binds.Count, string.Join(T("Common_ListSeparator", "; "), reply.Binds.Select(x => x.Enabled ? T("Bind_ReadEntryFmt", "{0} {1} -> {2}", x.Name, x.Combo, x.Command) : T("Bind_ReadEntryOffFmt", "{0} {1} -> {2} (off)", x.Name, x.Combo, x.Command)))));
        }
        Status = string.Join("\n", lines);
        RefreshRows();
    }

    /// <summary>Result copy for one session, bind-hotkeys flavored (localized; defaults are the English).</summary>
    public static string SessionLine(RosterEntry e, IReadOnlyList<(string Name, BindOpResult Result)> results,
        Func<string, string>? text = null)
    {
        string T(string key, string english, params object[] args) => LocFormat.Text(text, key, english, args);
        var ok = results.Count(r => r.Result.Outcome == BindPushOutcome.Confirmed);
        var unconfirmed = results.Where(r => r.Result.Outcome == BindPushOutcome.Unconfirmed).ToList();
        // Failed is judged by Delivered, not by outcome, so it is counted apart from the confirmed
        // and unconfirmed groups.
        var failed = results.Where(r => !r.Result.Delivered).ToList();
        var parts = new List<string>();
        if (ok > 0) parts.Add(T("Bind_LineConfirmedFmt", "{0} confirmed", ok));
        // Only the first unconfirmed message is shown.
        if (unconfirmed.Count > 0) parts.Add(T("Bind_LineUnconfirmedFmt", "{0} sent, unconfirmed ({1})", unconfirmed.Count, unconfirmed[0].Result.Message));
        if (failed.Count > 0) parts.Add(T("Bind_LineFailedFmt", "{0} failed ({1})", failed.Count, string.Join(T("Common_ListSeparator", "; "), failed.Select(f => T("Common_NameDetailFmt", "{0}: {1}", f.Name, f.Result.Message)))));
        return T("Common_NameDetailFmt", "{0}: {1}", e.SessionName, string.Join(T("Health_BadgeSeparator", ", "), parts));
    }
}
