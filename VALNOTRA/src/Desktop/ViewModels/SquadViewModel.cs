using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Control;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// Squad management tab - the running EQ2 sessions as groupable,
/// rank-free squads.
///
/// The owner's model: there is no leader or officer, only squads. A
/// squad is a collection of sessions - logged-in characters spread
/// across any number of EQ2 client instances. Whether that is 8
/// characters on one PC or one character on each of 8 PCs is invisible
/// here; a session is a session.
///
/// That is what distinguishes this page from both of its neighbours:
///
///   * the link tabs drive a squad through party COMMANDS
///     (/delegate, /assist, /retrieve_delegation, /say ...);
///   * the RUNNING tabs drive it through the agent (scripts, taskmgr);
///   * this page drives it at the PROCESS level - focus a client, close
///     it, press REVIVE through the control pipe, select a squad and
///     hand it to the fleet pages.
///
/// Grouping comes from three things the app already owns:
///   * link groups (Linking tab) - a session's broadcast squad;
///   * teams (Groups tab) - a person's characters; offline members of
///     a team are shown too, greyed;
///   * server / account / phase - self-inferring, zero setup.
///
/// A character belonging to several systems is listed once per squad it
/// is in, because "my raid squad" and "my travel squad" are different
/// questions about the same session.
/// </summary>
public sealed class SquadViewModel : ObservableBase, IDisposable
{
    public const string NoLinkGroup  = "(not in a squad)";
    public const string NoTeam       = "(no squad)";
    public const string NoServer     = "(unknown server)";
    public const string NoAccount    = "(unknown character)";
    public const string AllSessionsGroup = "All sessions";
    public const string NewGroupLabel    = "<New squad...>";

    readonly SessionRoster _roster;
    readonly SessionActions _actions;
    readonly SessionCommandRouter _router;
    readonly CommandSendFlow _sendFlow;
    readonly LinkConfigStore _links;
    readonly TeamStore _teams;
    readonly IDialogService _dialogs;
    readonly SessionHealthMonitor _health;
    readonly IUiDispatcher _ui;
    readonly Func<int, ISessionControl> _controlFor;
    readonly Action? _ensurePolling;
    readonly HashSet<RosterEntry> _watched = new();
    readonly Func<string, string>? _text;
    string T(string key, string english, params object[] args) => LocFormat.Text(_text, key, english, args);

    string ActFocus       => T("Fleet_ActFocus", "Focus");
    string ActStopScripts => T("Fleet_ActStopScripts", "Stop scripts");
    string NewGroupText   => T("Fleet_NewGroupChoice", NewGroupLabel);

    int _total, _inWorld, _loading, _problems, _selected, _visible;
    public int TotalCount    { get => _total;    private set => Set(ref _total, value); }
    public int InWorldCount  { get => _inWorld;  private set => Set(ref _inWorld, value); }
    public int LoadingCount  { get => _loading;  private set => Set(ref _loading, value); }
    public int ProblemCount  { get => _problems; private set => Set(ref _problems, value); }
    public int SelectedCount { get => _selected; private set => Set(ref _selected, value); }
    public int VisibleCount  { get => _visible;  private set => Set(ref _visible, value); }

    /// <summary>
    /// One group per squad, rebuilt only when the shape of the squads
    /// changes.
    /// </summary>
    public ObservableCollection<SquadGroup> Groups { get; } = new();

    public IReadOnlyList<string> GroupingOptions { get; } = Enum.GetNames(typeof(SquadGrouping));
    public IReadOnlyList<string> FilterOptions   { get; } = Enum.GetNames(typeof(SquadFilter));

    string _grouping = nameof(SquadGrouping.LinkGroup);
    public string Grouping
    {
        get => _grouping;
        // An unrecognised name falls back to None, not to the LinkGroup default. A rebuild happens
        // only when the stored value actually changes.
        set { if (Set(ref _grouping, Enum.TryParse<SquadGrouping>(value, out _) ? value : nameof(SquadGrouping.None))) Rebuild(true); }
    }
    public SquadGrouping GroupingKind => Enum.TryParse<SquadGrouping>(_grouping, out var g) ? g : SquadGrouping.None;

    string _filter = nameof(SquadFilter.All);
    public string Filter
    {
        get => _filter;
        // An unrecognised name falls back to All.
        set { if (Set(ref _filter, Enum.TryParse<SquadFilter>(value, out _) ? value : nameof(SquadFilter.All))) Rebuild(true); }
    }
    public SquadFilter FilterKind => Enum.TryParse<SquadFilter>(_filter, out var f) ? f : SquadFilter.All;

    string _search = "";
    public string SearchText
    {
        get => _search;
        // Null is stored as "", so the Trim calls in Matches and Rebuild never see null.
        set { if (Set(ref _search, value ?? "")) Rebuild(true); }
    }

    string _summary = "";
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    string _status = "";
    public string Status { get => _status; private set => Set(ref _status, value); }

    public bool HasSelection => SelectedCount > 0;

    public Cmd RefreshCmd { get; }

    public Cmd SelectAllVisibleCmd { get; }
    public Cmd SelectNoneCmd { get; }
    public Cmd InvertSelectionCmd { get; }
    public Cmd SelectProblemsCmd { get; }
    public Cmd FocusCmd { get; }
    public Cmd FocusNextCmd { get; }
    public Cmd SendCommandCmd { get; }

    /// <summary>
    /// Squads are rosters, not leadership, so anything decided at squad
    /// level is decided by asking whoever is in the squad - not by
    /// setting a flag somewhere. Each of these is the same idea as a
    /// leader's party button, pointed at the squad instead: combat log,
    /// stop scripts, revive.
    /// </summary>
    public Cmd CombatLogCmd { get; }
    public Cmd StopScriptsCmd { get; }
    public Cmd ReviveCmd { get; }
    public Cmd CloseSelectedCmd { get; }
    public Cmd AddToGroupCmd { get; }
    public Cmd RemoveFromGroupCmd { get; }

    public SquadViewModel(
        SessionRoster roster, SessionActions actions, SessionCommandRouter router,
        LinkConfigStore links, TeamStore teams, IDialogService dialogs,
        SessionHealthMonitor health, CommandHistoryStore history, IUiDispatcher? ui = null,
        Func<int, ISessionControl>? controlFor = null, Action? ensurePolling = null, Func<string, string>? text = null)
    {
        _text = text;
        _roster  = roster;
        _actions = actions;
        _router  = router;
        _links   = links;
        _teams   = teams;
        _dialogs = dialogs;
        _health  = health;
        // The history store is required and throws ArgumentNullException when null. The other
        // services are taken as given.
        _sendFlow = new CommandSendFlow(router, history ?? throw new ArgumentNullException(nameof(history)));
        _ui      = ui ?? VALNOTRA.Desktop.Services.InlineUiDispatcher.Instance;
        _controlFor = controlFor ?? (ControlClientAdapter.ForPid);
        _ensurePolling = ensurePolling;

        RefreshCmd = new Cmd(() => _roster.RefreshAsync());
        SelectAllVisibleCmd = new Cmd(() => { foreach (var e in Visible()) e.IsSelected = true; });
        // This clears the whole roster, whereas Select all and Invert touch only the visible
        // entries.
        SelectNoneCmd       = new Cmd(() => { foreach (var e in _roster.Entries) e.IsSelected = false; });
        InvertSelectionCmd  = new Cmd(() => { foreach (var e in Visible()) e.IsSelected = !e.IsSelected; });
        // Every entry in the roster is overwritten, hidden ones included, so any non-stale
        // selection is cleared.
        SelectProblemsCmd   = new Cmd(() => { foreach (var e in _roster.Entries) e.IsSelected = e.IsStale; });

        FocusCmd = new Cmd(async p =>
        {
            // A parameter that is not a RosterEntry is ignored silently.
            if (p is RosterEntry e) await RunOneAsync(ActFocus, () => _actions.Focus(e));
        });
        FocusNextCmd = new Cmd(FocusNextSelectedAsync);
        SendCommandCmd = new Cmd(SendCommandToSelectedAsync);

        CombatLogCmd = new Cmd(() => BulkAsync(T("ControlCenter_CombatLog", "Combat log"), e => _actions.EnableCombatLog(e)));
        StopScriptsCmd = new Cmd(StopScriptsAsync);
        ReviveCmd = new Cmd(() => BulkAsync(T("Fleet_ActRevive", "Revive"), Revive));
        CloseSelectedCmd = new Cmd(CloseSelectedAsync);
        AddToGroupCmd = new Cmd(AddSelectedToGroupAsync);
        RemoveFromGroupCmd = new Cmd(RemoveSelectedFromGroupAsync);

        _roster.Entries.CollectionChanged += OnEntriesChanged;
        _roster.Refreshed += OnRefreshed;
        // Subscribing before the first Rebuild means selection flips on existing entries update
        // the counters from the start.
        Watch();
        Rebuild(force: true);
    }

    /// <summary>
    /// Called after construction, deliberately not from it - the
    /// liveness pass must not fire while the app is still wiring up.
    /// </summary>
    public void Start()
    {
        // A polling failure is logged once and does not stop the rebuild.
        try { _ensurePolling?.Invoke(); }
        catch (Exception ex) { CmdErrors.LogOnce("squad-polling", ex); }
        Rebuild(force: true);
    }

    public void Dispose()
    {
        _roster.Entries.CollectionChanged -= OnEntriesChanged;
        _roster.Refreshed -= OnRefreshed;
        foreach (var e in _watched) e.PropertyChanged -= OnEntryChanged;
        _watched.Clear();
    }

    // Entries come and go and flip liveness while the user is choosing a
    // squad - subscribe to whatever is on screen now, or the headline
    // counters never learn the roster changed.
    void OnEntriesChanged(object? s, NotifyCollectionChangedEventArgs a) { Watch(); Rebuild(); }
    void OnRefreshed() { Watch(); Rebuild(); }

    void OnEntryChanged(object? s, PropertyChangedEventArgs a)
    {
        // Only IsSelected is handled here. Other entry changes reach the counters through the
        // roster's Refreshed and CollectionChanged events.
        if (a.PropertyName == nameof(RosterEntry.IsSelected))
        {
            UpdateCounts();
            // Only the Selected filter needs a rebuild on a selection
            // flip; normally the flip is the row's own event.
            if (FilterKind == SquadFilter.Selected) Rebuild();
        }
    }

    void Watch()
    {
        // Unsubscribe from entries that left the roster, subscribe to the
        // ones that joined it.
        var live = _roster.Entries.ToHashSet();
        // The stale entries are copied with ToList first, because removing from _watched while
        // enumerating it would throw.
        foreach (var e in _watched.Where(w => !live.Contains(w)).ToList())
        { e.PropertyChanged -= OnEntryChanged; _watched.Remove(e); }
        // HashSet.Add is true only for an entry not yet watched, so each entry gets exactly one
        // handler however often Watch runs.
        foreach (var e in live.Where(l => _watched.Add(l))) e.PropertyChanged += OnEntryChanged;
    }

    bool Matches(RosterEntry e)
    {
        bool byState = FilterKind switch
        {
            SquadFilter.InWorld    => e.Status.InWorld,
            SquadFilter.NotInWorld => !e.Status.InWorld,
            SquadFilter.Problems   => e.IsStale,
            SquadFilter.Selected   => e.IsSelected,
            _                      => true,
        };
        if (!byState) return false;

        // The search is trimmed, so " bob " matches "Bob". Empty or whitespace-only text matches
        // everything that passed the state filter.
        var q = _search.Trim();
        if (q.Length == 0) return true;
        return Contains(e.Character, q) || Contains(e.Server, q)
            || Contains(e.Account, q)   || Contains(e.Status.Zone, q)
            || e.Pid.ToString().Contains(q, StringComparison.Ordinal);
    }

    /// <summary>
    /// A null or empty field never matches, even an empty query. Callers only reach this with a
    /// non-empty query.
    /// </summary>
    static bool Contains(string s, string q)
        => !string.IsNullOrEmpty(s) && s.Contains(q, StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<RosterEntry> Visible() => _roster.Entries.Where(Matches).ToList();

    /// <summary>
    /// The group(s) a session falls under for the active grouping. A
    /// session is a member of every squad it is in, so it repeats under
    /// each - which is the point of squads being rosters, not assignments.
    /// </summary>
    public IReadOnlyList<string> KeysFor(RosterEntry e, SquadGrouping g) => g switch
    {
        SquadGrouping.LinkGroup => _links.Groups
                                    .Where(lg => lg.Group.Members.Any(m => string.Equals(m, e.SessionName, StringComparison.OrdinalIgnoreCase)))
                                    .Select(lg => lg.Name).ToList() is { Count: > 0 } r ? r : [NoLinkGroup],
        SquadGrouping.Team      => _teams.Teams
                                    .Where(t => !string.IsNullOrEmpty(e.Character) &&
                                                t.Members.Any(m => string.Equals(m.CharacterName, e.Character, StringComparison.OrdinalIgnoreCase)))
                                    .Select(t => t.Name).ToList() is { Count: > 0 } r ? r : [NoTeam],
        SquadGrouping.Server    => [string.IsNullOrEmpty(e.Server)  ? NoServer  : e.Server],
        SquadGrouping.Phase     => [e.PhaseId],
        SquadGrouping.Account   => [string.IsNullOrEmpty(e.Account) ? NoAccount : e.Account],
        _                       => [AllSessionsGroup],
    };

    void Rebuild(bool force = false)
    {
        var vis = Visible();
        var g = GroupingKind;
        // Keys compare case-insensitively, so "Raid A" and "raid a" share one bucket. The sentinel
        // strings are keys too, so a real squad whose name matches one of them, in any case, lands
        // in the sentinel's bucket.
        var buckets = new Dictionary<string, List<RosterEntry>>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Add(string k, RosterEntry? e)
        {
            // Order is first-seen order. The pre-seeded link groups or teams come first, in store
            // order, then keys met while walking the visible entries in roster order. A null entry
            // only creates an empty bucket.
            if (!buckets.TryGetValue(k, out var b)) { buckets[k] = b = new(); order.Add(k); }
            if (e is not null) b.Add(e);
            // The display name is the squad's own, NOT the grouping key -
            // two different teams can share a display name and would
            // otherwise collapse into one.
            if (!names.ContainsKey(k))
            {
                // The display name is fixed by the first Add for a key. For Phase the key is
                // PhaseId but the label is the first member's Phase. For other groupings, sentinel
                // keys get their localized text and everything else shows the key itself.
                names[k] = g == SquadGrouping.Phase && e is not null
                    ? e.Phase
                    : SquadText.SentinelDisplay(_text, g, k) ?? k;
            }
        }

        // Squads that have nobody running right now still exist - an
        // empty squad is not a deleted one. Without this, a squad with
        // nobody running would vanish from the list.
        if (g == SquadGrouping.LinkGroup && FilterKind == SquadFilter.All && _search.Trim().Length == 0)
            foreach (var lg in _links.Groups) Add(lg.Name, null);
        // Empty squads are pre-seeded only with the All filter and no search text. Under any
        // filter or search, a squad with no matching sessions would look like a match, so it is
        // left out.
        if (g == SquadGrouping.Team && FilterKind == SquadFilter.All && _search.Trim().Length == 0)
            foreach (var t in _teams.Teams) Add(t.Name, null);

        // One entry may be added under several keys. This is the only place a session can appear
        // more than once.
        foreach (var e in vis) foreach (var k in KeysFor(e, g)) Add(k, e);

        // Who ISN'T here? A team whose absent members simply drop out of
        // the list hides that someone has not logged in. Empty squads
        // above name what exists; this names who has to show up.
        var missing = new Dictionary<string, IReadOnlyList<string>>(StringComparer.OrdinalIgnoreCase);
        if (g == SquadGrouping.Team)
        {
            // Missing members are measured against the whole roster, not the visible list. A team
            // member who is running but hidden by the filter is therefore not reported as missing.
            var running = _roster.Entries.Select(e => e.Character)
                                 .Where(c => !string.IsNullOrEmpty(c)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var t in _teams.Teams)
                missing[t.Name] = t.Members.Select(m => m.CharacterName)
                                   .Where(c => !string.IsNullOrWhiteSpace(c) && !running.Contains(c)).ToList();
        }

        // Sentinels last, after the real names - same rule as the roster.
        foreach (var s in new[] { NoLinkGroup, NoTeam, NoServer, NoAccount })
            if (order.Remove(s)) order.Add(s);

        // The shape includes what the group MAPS TO, not only what it
        // displays - otherwise a change in which members are shown or
        // missing would never reach the screen.
        var signature = g + "|" + string.Join(";", order.Select(k =>
            k + "=" + names[k] + ":" + string.Join(",", buckets[k].Select(e => e.Pid))
              + (missing.TryGetValue(k, out var m) ? "!" + string.Join(",", m) : "")));
        // The signature covers group keys, display names, member pids and missing names, but not
        // selection or liveness. For example "LinkGroup|Raid A=Raid A:1200,1344;(not in a
        // squad)=...:2001" stays the same from poll to poll, so Groups is only cleared and
        // refilled when that text changes or a caller forces it.
        if (force || signature != _signature)
        {
            _signature = signature;
            Groups.Clear();
            foreach (var key in order)
                Groups.Add(new SquadGroup(names[key], buckets[key],
                    missing.TryGetValue(key, out var m) ? m : null, key, _text));
        }
        // VisibleCount counts distinct entries, not rows. A session listed under two squads shows
        // twice in Groups but is counted once here, and the headline counters are likewise taken
        // from the whole roster, not from the buckets.
        VisibleCount = vis.Count;
        UpdateCounts();
    }

    /// <summary>
    /// Shape only - names and members, never selection or state. Two
    /// refreshes of the same sessions produce the same signature, so
    /// the control does not flicker on every poll.
    /// </summary>
    string _signature = "";

    void UpdateCounts()
    {
        var all = _roster.Entries.ToList();
        TotalCount    = all.Count;
        InWorldCount  = all.Count(e => e.Status.InWorld);
        ProblemCount  = all.Count(e => e.IsStale);
        // Loading is whatever is neither in world nor stale. For example, 10 sessions with 6 in
        // world and 1 stale give 3 loading. The figure is only right while no entry counts as both
        // in world and stale.
        LoadingCount  = TotalCount - InWorldCount - ProblemCount;
        SelectedCount = all.Count(e => e.IsSelected);
        // HasSelection has no setter of its own, so its change must be raised explicitly whenever
        // SelectedCount is recomputed.
        Raise(nameof(HasSelection));
        Summary = string.Join(" - ", SquadText.Sessions(_text, TotalCount), SquadText.InWorld(_text, InWorldCount),
            SquadText.Loading(_text, LoadingCount), SquadText.Problems(_text, ProblemCount), SquadText.Selected(_text, SelectedCount));

        // The per-group footers repeat the arithmetic for their own
        // members; refresh them too.
        foreach (var g in Groups) g.RefreshSummary();
    }

    /// <summary>
    /// Selection is roster-wide. Sessions hidden by the filter or search stay selected and are
    /// acted on by every bulk command.
    /// </summary>
    List<RosterEntry> SelectedEntries() => _roster.Entries.Where(e => e.IsSelected).ToList();

    async Task<List<RosterEntry>?> RequireSelectionAsync(string title)
    {
        var sel = SelectedEntries();
        if (sel.Count > 0) return sel;
        await _dialogs.AlertAsync(title,
            T("Fleet_SelectFirst", "Select one or more sessions first (tick them, or use a group's Select)."),
            AlertLevel.Warning);
        return null;
    }

    /// <summary>
    /// The action runs on the calling thread with no catch, so an exception from it propagates to
    /// the command.
    /// </summary>
    async Task RunOneAsync(string title, Func<ActionResult> run)
    {
        var r = run();
        Status = r.Message;
        if (!r.Ok) await _dialogs.AlertAsync(T("Fleet_ActionFailedFmt", "{0} failed", title), r.Message, AlertLevel.Warning);
    }

    async Task BulkAsync(string title, Func<RosterEntry, ActionResult> run)
    {
        var sel = await RequireSelectionAsync(title);
        if (sel is null) return;

        // Off the UI thread - a stopped client ignores its pipe, and an
        // unbounded connect wait would freeze the window once per session.
        var results = await Task.Run(() =>
        {
            // Sessions are handled one after another. An exception from one session becomes a
            // failed result for it, so the rest still run.
            return sel.Select(e =>
            {
                try { return run(e); }
                catch (Exception ex) { return new ActionResult(false, $"{e.Label}: {ex.Message}"); }
            }).ToList();
        });

        int ok = results.Count(r => r.Ok);
        Status = T("Fleet_BulkStatusFmt", "{0}: {1}/{2} session(s) ok.", title, ok, sel.Count);
        // The alert shows Error when nothing succeeded and Warning on a partial success. With full
        // success only Status changes, for example "Revive: 4/4 session(s) ok."
        if (ok < sel.Count)
            await _dialogs.AlertAsync(title,
                Status + "\n" + string.Join("\n", results.Where(r => !r.Ok).Select(r => r.Message)),
                ok > 0 ? AlertLevel.Warning : AlertLevel.Error);
    }

    // REVIVE is a control-pipe command, not an EQ2 command, so it is sent
    // straight down the pipe rather than through the text command path.
    ActionResult Revive(RosterEntry e)
    {
        // This runs on a worker thread inside BulkAsync, so the status text is built off the UI
        // thread.
        var r = _controlFor(e.Pid).Send(new ControlRequest("REVIVE"));
        return r.Ok ? new ActionResult(true, T("Fleet_ReviveQueuedFmt", "Revive queued on {0}.", e.Label))
                    : new ActionResult(false, $"{e.Label}: {r.Error}");
    }

    async Task StopScriptsAsync()
    {
        var sel = await RequireSelectionAsync(ActStopScripts);
        if (sel is null) return;
        // Stopping every script across instances is far-reaching.
        if (!await _dialogs.ConfirmAsync(T("Fleet_StopScriptsTitleQ", "Stop scripts?"),
            T("Fleet_StopScriptsConfirmFmt", "End every running .iss script on {0} selected session(s)?", sel.Count), ActStopScripts, T("Common_Cancel", "Cancel"), ConfirmKind.FarReaching))
            return;
        await BulkAsync(ActStopScripts, e =>
        {
            // On success the reply fields are joined into the session's message.
            var r = _controlFor(e.Pid).Send(new ControlRequest("ENDSCRIPT", "all"));
            return r.Ok ? new ActionResult(true, $"{e.Label}: {string.Join(" ", r.Fields)}")
                        : new ActionResult(false, $"{e.Label}: {r.Error}");
        });
    }

    async Task SendCommandToSelectedAsync()
    {
        var sel = await RequireSelectionAsync(T("ControlCenter_SendCommandTitle", "Send command"));
        if (sel is null) return;

        var form = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = T("Fleet_SendToTitleFmt", "Send command to {0} selected session(s)", sel.Count),
            Message = T("Fleet_SendMessage", "Runs the text in the EQ2 client command box of every selected session."),
            AcceptText = T("ControlCenter_SendAccept", "Send"),
            Fields =
            [
                new FormField { Key = "text", Label = T("Binds_CommandLabel", "Command"),
                                Placeholder = "/log  |  target Bob  |  useability ...", Required = true },
            ],
        });
        if (form is null) return;

        var text = form.Get("text");

        // Through the SAME send flow and the SAME result model the
        // Control Center's own send button uses, so the two surfaces
        // agree about what just happened. Off the UI thread - delivery
        // waits on each client.
        var snapshot = _roster.Entries.ToList();
        // The whole roster is passed with CommandTarget.Selected, so the send flow picks the
        // selected sessions itself. The list is copied on the calling thread, and the worker
        // enumerates that copy rather than the live collection.
        var result = await Task.Run(()
            => _sendFlow.Send(snapshot, CommandTarget.Selected, text, false));

        Status = $"{text} -> {T("ControlCenter_StatusTargetSelected", "selected")}: {result.SummaryText(_text)}";

        if (!result.AllOk)
            await _dialogs.AlertAsync(T("ControlCenter_CommandNotDelivered", "Command not fully delivered"), result.SummaryText(_text),
                result.Sent > 0 ? AlertLevel.Warning : AlertLevel.Error);
    }

    int _focusCursor = -1;
    async Task FocusNextSelectedAsync()
    {
        var sel = await RequireSelectionAsync(T("Fleet_ActFocusNext", "Focus next"));
        if (sel is null) return;
        // The cursor survives between presses and wraps by the current selection size, so it stays
        // in range after the selection shrinks. Starting at -1, the first press focuses sel[0].
        // For example, a cursor of 4 with 3 selected moves to (4+1)%3 = 2.
        _focusCursor = (_focusCursor + 1) % sel.Count;
        var e = sel[_focusCursor];
        await RunOneAsync(ActFocus, () => _actions.Focus(e));
    }

    async Task CloseSelectedAsync()
    {
        var sel = await RequireSelectionAsync(T("Fleet_ActCloseSessions", "Close sessions"));
        if (sel is null) return;
        if (!await _dialogs.ConfirmAsync(T("Fleet_CloseSelectedTitleQ", "Close {0} selected sessions?", sel.Count),
            T("Fleet_CloseSelectedConfirmFmt", "This closes the {0} selected marked GarteTro sessions. Your own un-injected clients are never touched.", sel.Count),
            T("Fleet_CloseSelectedAccept", "Close sessions"), T("Common_Cancel", "Cancel"), ConfirmKind.FarReaching))
            return;

        // Every pid is marked as an expected exit before any close is attempted. Afterwards only
        // the pids whose close failed have the mark withdrawn.
        Array.ForEach(sel.ToArray(), e => _health.ExpectExit(e.Pid));
        var results = await Task.Run(() => sel.Select(_actions.Close).ToList());
        // This relies on results being index-aligned with sel, which holds because Select keeps
        // order.
        for (int i = 0; i < sel.Count; i++) if (!results[i].Ok) _health.CancelExpectedExit(sel[i].Pid);

        int ok = results.Count(r => r.Ok);
        Status = T("ControlCenter_ClosedCountFmt", "Closed {0}/{1} session(s).", ok, sel.Count);
        if (ok < sel.Count)
            await _dialogs.AlertAsync(T("Fleet_CloseSelectedAlert", "Close selected"),
                Status + "\n" + string.Join("\n", results.Where(r => !r.Ok).Select(r => r.Message)),
                AlertLevel.Warning);
        // The roster is refreshed even after a partial failure, so closed sessions drop out of the
        // list.
        await _roster.RefreshAsync();
    }

    async Task AddSelectedToGroupAsync()
    {
        string addTitle = T("Fleet_AddToGroupTitle", "Add to squad");
        var sel = await RequireSelectionAsync(addTitle);
        if (sel is null) return;

        // The choice list is the existing link groups with the "new squad" option last. The
        // default is the first existing group, or the new option when there are none.
        var groups = _links.Groups.Select(g => g.Name).ToList();
        var newGroup = NewGroupText;
        var form = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = addTitle,
            Message = T("Fleet_AddToGroupMessageFmt", "Adds {0} selected session(s) to a squad (the Linking page's broadcast / command-target unit).", sel.Count),
            AcceptText = T("Common_Add", "Add"),
            Fields =
            [
                new FormField { Key = "group", Label = T("Fleet_GroupLabel", "Group"), Kind = FormFieldKind.Choice,
                                Options = [.. groups, newGroup], Value = groups.Count > 0 ? groups[0] : newGroup, Required = true },
                new FormField { Key = "name",  Label = T("Fleet_NewGroupNameLabel", "New group name (when creating one)"),
                                Placeholder = T("Fleet_NewGroupPlaceholder", "e.g. Raid A") },
            ],
            Validate = r => r.Get("group") == newGroup && string.IsNullOrWhiteSpace(r.Get("name"))
                ? T("Fleet_EnterGroupName", "Enter a name for the new group.") : null,
        });
        if (form is null) return;

        var group = form.Get("group");
        if (group == newGroup)
        {
            // Validate has already rejected a blank name when creating, so the trimmed name is
            // non-empty here.
            group = form.Get("name").Trim();
            // A LinkGroup named NoLinkGroup would collide with the
            // "(not in a squad)" pseudo-squad rendered at the end of the
            // list. Reject it like a group that could not be created.
            if (string.Equals(group, NoLinkGroup, StringComparison.OrdinalIgnoreCase)
                || (_links.FindGroup(group) is null && !_links.AddGroup(new LinkGroup(group))))
            {
                await _dialogs.AlertAsync(addTitle, T("Fleet_CouldNotCreateFmt", "Could not create group '{0}'.", group), AlertLevel.Error);
                return;
            }
        }

        // Every false from AddMember is reported as "already a member". The count of
        // already-members is the selection size minus the number added.
        int added = sel.Count(e => _links.AddMember(group, e.SessionName));
        Status = T("Fleet_AddedFmt", "Added {0} session(s) to '{1}' ({2} already members).", added, group, sel.Count - added);
        // Link-group membership changes raise no roster event here, so the rebuild is forced.
        Rebuild(force: true);
    }

    async Task RemoveSelectedFromGroupAsync()
    {
        string removeTitle = T("Fleet_RemoveFromGroupTitle", "Remove from squad");
        var sel = await RequireSelectionAsync(removeTitle);
        if (sel is null) return;

        // Only the groups at least one selected session is actually in -
        // offering the rest would let the user "remove" people who were
        // never there and read it as a success.
        var groups = _links.Groups
            .Where(g => sel.Any(e => g.Group.Members.Any(m => string.Equals(m, e.SessionName, StringComparison.OrdinalIgnoreCase))))
            .Select(g => g.Name).ToList();

        if (groups.Count == 0)
        {
            await _dialogs.AlertAsync(removeTitle, T("Fleet_NoneInGroup", "None of the selected sessions is in a squad."), AlertLevel.Info);
            return;
        }

        var form = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = removeTitle,
            AcceptText = T("Common_Remove", "Remove"),
            Fields =
            [
                new FormField { Key = "group", Label = T("Fleet_GroupLabel", "Group"), Kind = FormFieldKind.Choice,
                                Options = groups, Value = groups[0], Required = true },
            ],
        });
        if (form is null) return;

        var group = form.Get("group");
        // Removal is tried for every selected session. Sessions that were not in the group simply
        // add nothing to the count.
        int removed = sel.Count(e => _links.RemoveMember(group, e.SessionName));
        Status = T("Fleet_RemovedFmt", "Removed {0} session(s) from '{1}'.", removed, group);
        Rebuild(force: true);
    }
}
