/*
 * Backs the linking page. It copies the link config store's groups, key maps and pool settings
 * into bindable collections. Broadcast and pause options are properties whose setters write
 * straight to the store. Relay changes, relay pause edges and roster refreshes all lead to
 * OnRelayChanged, which updates the relay badge and posts a rebuild of the per-character link rows
 * to the UI dispatcher. That rebuild works out each character's state from the roster, the relay's
 * connected clients and two private records: who has been linked and when each one dropped.
 * Commands open dialogs to configure the relay, show its status, relink every client and set the
 * pause key.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Bradetro.Relay;
using VALNOTRA.MultiBox.Config;
using VALNOTRA.MultiBox.Input;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// Links — groups, key maps, pool settings, the broadcast options and the
/// shared squad relay. It reads <see cref="LinkConfigStore"/> and the shared
/// <see cref="SquadRelayManager"/>, so what it shows is what the server is
/// actually doing.
/// </summary>
public sealed class LinkingViewModel : ObservableBase
{
    /// <summary>
    /// Fixed state identifiers written to LinkRow.StateId by RefreshLinksOnUi. They also serve as
    /// the English fallback for the translated State text.
    /// </summary>
    public const string StateLinked = "Linked";
    public const string StateRelinking = "Relinking";
    public const string StateNotLinked = "NotLinked";

    private readonly LinkConfigStore _store;
    private readonly SquadRelayManager _relay;
    private readonly SessionRoster _roster;
    private readonly AccountStore _accounts;
    private readonly IDialogService _dialogs;
    private readonly Func<string, Task> _navigate;
    private readonly Func<string, string> _text;
    private readonly BroadcastPauseBinds? _pauseBinds;
    private readonly TeamStore? _teams;
    /// <summary>
    /// Clock used to stamp when a once-linked character was first seen relinking. It is injectable
    /// so those times can be fixed.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly IUiDispatcher _ui;

    public LinkingViewModel(LinkConfigStore store, SquadRelayManager relay,
                            SessionRoster roster, AccountStore accounts,
                            IDialogService dialogs,
                            Func<string, Task>? navigate = null,
                            Func<string, string>? text = null,
                            TeamStore? teams = null,
                            Func<DateTime>? utcNow = null,
                            BroadcastPauseBinds? pauseBinds = null,
                            IUiDispatcher? ui = null)
    {
        _teams = teams;
        // With no clock given, drop times come from the system UTC clock.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _pauseBinds = pauseBinds;
        _ui = ui ?? InlineUiDispatcher.Instance;
        _text = text!;
        _store = store;
        _relay = relay;
        _roster = roster;
        _accounts = accounts;
        _dialogs = dialogs;
        // Without a navigate callback, navigation does nothing and completes at once.
        _navigate = navigate ?? (_ => Task.CompletedTask);
        ConfigureRelayCmd = new Cmd(ConfigureRelayAsync);
        RelayStatusCmd = new Cmd(ShowRelayStatusAsync);
        RelinkAllCmd = new Cmd(RelinkAllAsync);
        TogglePauseCmd = new Cmd(TogglePause);
        SetPauseKeyCmd = new Cmd(SetPauseKeyAsync);
        // Reload runs before the event subscriptions, so the first state is built without any
        // handler firing part way through. Reload itself ends by calling OnRelayChanged, so the
        // badge and rows are filled here too.
        Reload();
        _relay.Changed += OnRelayChanged;
        _relay.BroadcastPausedChanged += OnPausedFromRelay;
        // Clients report to the host only after they (re)connect, which raises no relay change:
        // every roster poll rebuilds the badge and the rows, so a relink reads "linked" (and the
        // badge its client count) again once they report.
        _roster.Refreshed += OnRelayChanged;
    }

    /// <summary>
    /// Handles a pause edge that comes from the relay. It writes only the store and does not call
    /// _relay.SetBroadcastPaused, so the change is not echoed back to the relay.
    /// </summary>
    private void OnPausedFromRelay(bool paused)
    {
        // Relay edge wins — keep the saved config in step.
        _store.SetBroadcastPaused(paused);
        RaiseBroadcastPage();
    }

    /// <summary>
    /// Looks up key through _text and formats the result (or the English fallback) with args.
    /// </summary>
    private string T(string key, string english, params object[] args)
        => LocFormat.Text(_text, key, english, args);

    private string NoneText => T("Linking_None", "(none)");

    public ObservableCollection<LinkGroup> Groups { get; } = new();
    public ObservableCollection<KeyMap> KeyMaps { get; } = new();
    public ObservableCollection<string> PoolLines { get; } = new();

    private LinkGroup? _selectedGroup;
    /// <summary>The group the user has highlighted; the screen shows its
    /// members as a readable line.</summary>
    public LinkGroup? SelectedGroup
    {
        get => _selectedGroup;
        // Set returns true only when the value really changed, so the summary is re-raised only
        // then.
        set { if (Set(ref _selectedGroup, value)) Raise(nameof(SelectedGroupSummary)); }
    }

    private KeyMap? _selectedKeyMap;
    public KeyMap? SelectedKeyMap
    {
        get => _selectedKeyMap;
        set { if (Set(ref _selectedKeyMap, value)) Raise(nameof(SelectedKeyMapSummary)); }
    }

    /// <summary>The selected group as one readable line — who is in it and
    /// what it does.</summary>
    public string SelectedGroupSummary
    {
        get
        {
            // With no selection the summary is empty rather than null.
            if (SelectedGroup is null) return "";
            // Example: a group "Raid" with members A and B, kinds Keystrokes|Clicks and policy
            // RoundRobin reads "Raid: A, B" on the first line. The second line is "Relays
            // Keystrokes, Clicks -> Round-robin (action-target pool)", then " (excluding leader)"
            // if that is set, then a "Key map: ..." line when the group names a map.
            return $"{SelectedGroup.Name}: {string.Join(", ", SelectedGroup.Group.Members)}\n" +
                   T("Linking_RelaysFmt", "Relays {0} -> {1}",
                     KindsText(SelectedGroup.Kinds, _text), PolicyLabel(SelectedGroup.To, _text)) +
                   (SelectedGroup.ExcludeLeader ? " " + T("Km_ExcludingLeader", "(excluding leader)") : "") +
                   (SelectedGroup.KeyMapName is null ? ""
                       : "\n" + T("Linking_KeyMapLineFmt", "Key map: {0}", SelectedGroup.KeyMapName));
        }
    }

    /// <summary>
    /// Parallel to PolicyValues: the label at index i names the policy at index i. Reordering one
    /// list without the other would mislabel policies in both directions.
    /// </summary>
    public static readonly IReadOnlyList<string> PolicyLabels =
    [
        "Everyone in group",
        "Round-robin (action-target pool)",
        "Leader only",
        "Exactly the group (mapped set)",
    ];
    /// <summary>
    /// Same order as PolicyLabels. PolicyLabel maps a policy missing from this array to index 0,
    /// "Everyone in group".
    /// </summary>
    private static readonly BroadcastPolicy[] PolicyValues =
        [BroadcastPolicy.BroadcastAll, BroadcastPolicy.RoundRobin, BroadcastPolicy.ActiveOnly, BroadcastPolicy.MappedSet];

    /// <summary>Policy names for display, in wire order.</summary>
    public static IReadOnlyList<string> PolicyLabelsText(Func<string, string>? text)
        => new[]
        {
            LocFormat.Text(text, "Linking_PolicyAll", PolicyLabels[0]),
            LocFormat.Text(text, "Linking_PolicyRoundRobin", PolicyLabels[1]),
            LocFormat.Text(text, "Linking_PolicyLeader", PolicyLabels[2]),
            LocFormat.Text(text, "Linking_PolicyMapped", PolicyLabels[3]),
        };

    /// <summary>Policy name for display.</summary>
    public static string PolicyLabel(BroadcastPolicy p, Func<string, string>? text = null)
        => PolicyLabelsText(text)[Math.Max(0, Array.IndexOf(PolicyValues, p))];

    /// <summary>
    /// Matches the translated labels first, then the English ones, so text saved under another
    /// language still maps back. Example: "Leader only" misses the translated list, is found at
    /// English index 2, and gives ActiveOnly. Text that matches neither list gives BroadcastAll.
    /// </summary>
    public static BroadcastPolicy PolicyFromLabel(string? l, Func<string, string>? text = null)
    {
        var i = PolicyLabelsText(text).ToList().IndexOf(l!);
        if (i < 0) i = PolicyLabels.ToList().IndexOf(l!);
        return i >= 0 ? PolicyValues[i] : BroadcastPolicy.BroadcastAll;
    }

    /// <summary>The relayed input kinds as readable text.</summary>
    public static string KindsText(BroadcastKinds k, Func<string, string>? text = null)
    {
        // All and None are tested as whole values before single flags. A full set reads "All"
        // rather than a list.
        if (k == BroadcastKinds.All) return LocFormat.Text(text, "Linking_KindsAll", "All");
        if (k == BroadcastKinds.None) return LocFormat.Text(text, "Linking_KindsNone", "None");
        // The remaining flags are listed in a fixed order. Example: Keystrokes|Commands gives
        // "Keystrokes, Commands". Only these three flags produce text.
        var parts = new List<string>();
        if (k.HasFlag(BroadcastKinds.Keystrokes)) parts.Add(LocFormat.Text(text, "Linking_KindKeystrokes", "Keystrokes"));
        if (k.HasFlag(BroadcastKinds.Clicks)) parts.Add(LocFormat.Text(text, "Linking_KindClicks", "Clicks"));
        if (k.HasFlag(BroadcastKinds.Commands)) parts.Add(LocFormat.Text(text, "Linking_KindCommands", "Commands"));
        return string.Join(", ", parts);
    }

    /// <summary>The selected key map's actions as readable detail lines.</summary>
    public string SelectedKeyMapSummary
        => SelectedKeyMap is null ? ""
            : string.Join("\n", SelectedKeyMap.Actions.Select(a =>
                $"{a.Name}: " + string.Join(" ", a.Keystrokes.Select(k =>
                    (k.Modifiers != KeyModifiers.None ? k.Modifiers + "+" : "") + $"VK{k.Key}"))));

    /// <summary>The broadcast switch, written straight to the store.</summary>
    public bool BroadcastEnabled
    {
        get => _store.Config.BroadcastEnabled;
        set
        {
            // An unchanged value returns early, so there is no store write and no change
            // notification.
            if (_store.Config.BroadcastEnabled == value) return;
            _store.SetBroadcast(value);
            Raise(nameof(BroadcastEnabled));
            Raise(nameof(BroadcastText));
        }
    }

    /// <summary>
    /// Reads the store through BroadcastEnabled, so it must be re-raised whenever that changes.
    /// </summary>
    public string BroadcastText => BroadcastEnabled
        ? T("Linking_BroadcastOn", "Broadcast ON - input goes to the linked groups")
        : T("Linking_BroadcastOff", "Broadcast OFF - leader only");

    /// <summary>
    /// A config with no leader shows the localized "(none)".
    /// </summary>
    public string Leader => _store.Config.Leader ?? NoneText;

    public bool FleetRelayEnabled
    {
        get => _store.Config.FleetRelayEnabled;
        set
        {
            if (_store.Config.FleetRelayEnabled == value) return;
            // The task from SetRelayAsync is discarded. Its store write, relay apply and change
            // notifications still run before this setter returns, because they come before the
            // first await. The result alert finishes afterwards.
            _ = SetRelayAsync(value, _store.Config.FleetRelayPipeName);
        }
    }
    public string PipeName => _store.Config.FleetRelayPipeName;

    /// <summary>
    /// Set only by OnRelayChanged, from the relay status's own badge text.
    /// </summary>
    private string _relayBadge = "";
    /// <summary>Relay state as short text.</summary>
    public string RelayBadge
    {
        get => _relayBadge;
        private set => Set(ref _relayBadge, value);
    }

    private bool _relayHealthy;
    public bool RelayHealthy
    {
        get => _relayHealthy;
        private set => Set(ref _relayHealthy, value);
    }

    public Cmd ConfigureRelayCmd { get; }
    public Cmd RelayStatusCmd { get; }

    /// <summary>
    /// Rebuilds the collections from the store. The selections are kept by name, compared
    /// case-insensitively, because the store hands back fresh objects.
    /// </summary>
    public void Reload()
    {
        // Names are captured before the collections are cleared. Clearing can reset the bound
        // selection.
        var selectedGroup = SelectedGroup?.Name;
        var selectedKeyMap = SelectedKeyMap?.Name;
        Groups.Clear();
        foreach (var g in _store.Groups) Groups.Add(g);
        KeyMaps.Clear();
        foreach (var k in _store.KeyMaps) KeyMaps.Add(k);
        PoolLines.Clear();
        // Each pool setting becomes one display line, "Name = Value".
        foreach (var e in _store.Config.PoolSettings) PoolLines.Add(e.Name + " = " + e.Value);
        // A group that was renamed or removed in the store leaves nothing selected.
        SelectedGroup = selectedGroup is null ? null : Groups.FirstOrDefault(x => string.Equals(x.Name, selectedGroup, StringComparison.OrdinalIgnoreCase));
        SelectedKeyMap = selectedKeyMap is null ? null
            : KeyMaps.FirstOrDefault(x => string.Equals(x.Name, selectedKeyMap, StringComparison.OrdinalIgnoreCase));
        Raise(nameof(BroadcastEnabled));
        Raise(nameof(BroadcastText));
        Raise(nameof(Leader));
        Raise(nameof(FleetRelayEnabled));
        Raise(nameof(PipeName));
        Raise(nameof(SelectedGroupSummary));
        Raise(nameof(SelectedKeyMapSummary));
        // options is true here because the key map list may have changed with the reload.
        RaiseBroadcastPage(options: true);
        OnRelayChanged();
    }

    /// <summary>Bring the relay up to the configured state.</summary>
    public void ApplyPersistedRelay()
        => _ = _relay.Apply(_store.Config.FleetRelayEnabled, _store.Config.FleetRelayPipeName);

    /// <summary>
    /// Central refresh, reached from relay Changed, roster Refreshed, Reload, SetRelayAsync and
    /// ShowRelayStatusAsync.
    /// </summary>
    private void OnRelayChanged()
    {
        // The status is read once, so the badge and the health flag come from the same snapshot.
        var status = _relay.Status;
        RelayBadge = status.BadgeText(_text);
        RelayHealthy = status.Healthy;
        // Relay changes are what decide whether a client counts as linked, so
        // the link table has to follow them.
        RefreshLinks();
    }

    // --- Clients and the squad link ---------------------------------------

    private readonly HashSet<string> _everLinked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both this table and _everLinked are keyed case-insensitively by character name and are
    /// pruned to running characters on each rebuild. _everLinked holds characters seen linked while
    /// they ran; this table holds when each was first seen relinking.
    /// </summary>
    private readonly Dictionary<string, DateTime> _droppedAt = new(StringComparer.OrdinalIgnoreCase);

    private string _linkSummary = "";
    /// <summary>The user's answer, in one line: "3 of 4 linked."</summary>
    public string LinkSummary
    {
        get => _linkSummary;
        private set => Set(ref _linkSummary, value);
    }

    private bool _allLinked;
    /// <summary>Every running client is linked.</summary>
    public bool AllLinked
    {
        get => _allLinked;
        private set => Set(ref _allLinked, value);
    }

    public ObservableCollection<LinkRow> Rows { get; } = new();
    /// <summary>
    /// Signature of the rows last put into Rows. RefreshLinksOnUi compares against it to skip
    /// rebuilds that change nothing.
    /// </summary>
    private string _rowsSig = "";

    /// <summary>Drops and relinks the whole set: every dialling client abandons
    /// its link and connects again, which is what "fix the links" means when a
    /// client is stuck.</summary>
    public Cmd RelinkAllCmd { get; }

    public Cmd TogglePauseCmd { get; }
    /// Asks for the pause key; an empty value turns it off.
    public Cmd SetPauseKeyCmd { get; }

    /// <summary>
    /// May be called from relay or roster events on any thread. The work is posted to the UI
    /// dispatcher.
    /// </summary>
    public void RefreshLinks()
    {
        // The rows are bound by the view, so the rebuild runs on the UI thread.
        _ui.Post(RefreshLinksOnUi);
    }

    /// <summary>
    /// Works out one row per running character, then updates Rows, LinkSummary and AllLinked.
    /// </summary>
    private void RefreshLinksOnUi()
    {
        // Every character that is up, per the roster.
        var running = _roster.Entries
            .Where(e => !string.IsNullOrWhiteSpace(e.Character)).Select(e => e.Character)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // The relay's connected clients are consulted only while this app is hosting. Otherwise no
        // character can read as linked.
        var fleet = _relay.ConnectedClients;
        var hosting = _relay.Status.Hosting;
        // Characters that are the effective primary of some team get IsPrimary. With no team store
        // the set is empty, and blank names are dropped.
        var primaries = new HashSet<string>(
            (_teams?.Teams ?? Array.Empty<Team>())
                .Select(t => t.EffectivePrimary?.CharacterName ?? "")
                .Where(n => n.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        var now = _utcNow();
        // A character that stops running is forgotten. If it starts again it reads "Not linked"
        // rather than "Relinking" until it links.
        _everLinked.IntersectWith(running);
        // The keys are copied with ToList first, because removing from a dictionary while
        // enumerating its keys would throw.
        foreach (var k in _droppedAt.Keys.Where(k => !running.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
            _droppedAt.Remove(k);

        var list = new List<LinkRow>();
        foreach (var name in running)
        {
            var clientLink = ClientLinkOf(name);
            var row = new LinkRow(name) { IsPrimary = primaries.Contains(name), ClientLink = clientLink };
            // Looks the character up among the clients reporting to the relay, matched
            // case-insensitively.
            var state = hosting
                ? fleet.FirstOrDefault(x => string.Equals(x.Character, name, StringComparison.OrdinalIgnoreCase))
                : null;
            // A character in the relay's client list is linked. It is remembered as ever-linked
            // and any drop time is cleared.
            if (state is not null)
            {
                _everLinked.Add(name);
                _droppedAt.Remove(name);
                row.StateId = StateLinked;
                row.State = T("Link2_Linked", StateLinked);
                // Connection time in local HH:mm, or empty when the relay has none.
                row.Since = state.ConnectedSinceUtc?.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture) ?? "";
                row.Problem = string.IsNullOrWhiteSpace(state.LastError)
                    ? T("Link2_ProblemNone", "None")
                    : state.LastError;
            }
            else if (ShowsRelinking(name, clientLink))
            {
                // The drop time is stamped only on the first relinking refresh and then kept.
                // Example: dropped at 10:02, it still reads "Dropped at 10:02" at 10:15, until it
                // links again or stops running.
                if (!_droppedAt.ContainsKey(name)) _droppedAt[name] = now;
                row.StateId = StateRelinking;
                row.State = T("Link2_Relinking", StateRelinking);
                row.Problem = T("Link2_DroppedAtFmt", "Dropped at {0}", _droppedAt[name].ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));
            }
            else
            {
                // StateId stays NotLinked even when the shown state says Dialing.
                row.StateId = StateNotLinked;
                row.State = clientLink == RelayLinkState.Dialing
                    ? T("Link2_Dialing", "Dialing") : T("Link2_NotLinked", "Not linked");
                // Arms are tried in order, so the hosting-specific cases must stay above the
                // general ones. A null client link (no live report) skips the first five arms and
                // is explained by the relay's own state.
                row.Problem = clientLink switch
                {
                    RelayLinkState.Off => T("Link2_ClientLinkOff",
                        "This client is not dialing the link. If it stays like this, start the client again to link it."),
                    RelayLinkState.Connected when hosting => T("Link2_ClientConnectedNoReport",
                        "The client says it is connected. Waiting for its first report."),
                    RelayLinkState.Connected => T("Link2_ClientConnectedElsewhere",
                        "The client is connected, but this app is not hosting the link."),
                    RelayLinkState.Dialing when hosting => T("Link2_ClientDialing",
                        "The client is dialing the link and retries by itself."),
                    _ when hosting => T("Link2_WaitingForClient", "Waiting for the client to connect"),
                    _ when _relay.Status.Enabled => T("Link2_RelayNotStarted",
                        "The link is on, but this app has not started it. Check Technical details."),
                    _ => T("Link2_RelayOff", "The link is off. Turn it on under Technical details."),
                };
            }
            // Rows keep the roster's order of characters.
            list.Add(row);
        }

        // Only touch the collection when something actually changed, so the
        // list is not rebuilt on every refresh.
        var sig = string.Join("\n", list.Select(r => $"{r.Name}|{r.IsPrimary}|{r.StateId}|{r.State}|{r.ClientLink}|{r.Since}|{r.Problem}"));
        // Rows are cleared and refilled only when some shown field changed. A poll that changes
        // nothing leaves the bound list as it was.
        if (sig != _rowsSig)
        {
            _rowsSig = sig;
            Rows.Clear();
            foreach (var r in list) Rows.Add(r);
        }

        // Counts rows that LinkRow reports as linked.
        var linked = list.Count(r => r.IsLinked);
        // No running characters means AllLinked is false. Example: 3 linked of 4 gives "3 of 4
        // linked." and AllLinked false.
        AllLinked = list.Count > 0 && linked == list.Count;
        LinkSummary = list.Count == 0 ? T("Link2_NoneRunning", "No characters are running.")
            : T("Link2_SummaryFmt", "{0} of {1} linked.", linked, list.Count);
        // The pause binds are resynced after every rebuild, with false here and true after the
        // pause key changes. The task is not awaited.
        _pauseBinds?.SyncAsync(false);
    }

    /// <summary>Show "Relinking" only for a client that was linked and is not
    /// now. Never-linked characters read as plainly "Not linked". A client
    /// that turned its link off is not flagged either.</summary>
    private bool ShowsRelinking(string name, RelayLinkState? client)
        => _everLinked.Contains(name) && client != RelayLinkState.Off;

    /// <summary>What the client running this character says about its own link,
    /// or null when there is no live report.</summary>
    private RelayLinkState? ClientLinkOf(string character)
    {
        // The roster entry is matched case-insensitively by character.
        var entry = _roster.Entries.FirstOrDefault(
            x => string.Equals(x.Character, character, StringComparison.OrdinalIgnoreCase));
        // No entry, or a status that DashboardCard.LiveTelemetry does not count as live, gives
        // null.
        if (entry is null || !DashboardCard.LiveTelemetry(entry.Status)) return null;
        return entry.Status.Diagnostics.RelayLink;
    }

    /// <summary>
    /// Bounces the relay, posts a row rebuild, then explains the outcome when there is something to
    /// say.
    /// </summary>
    private async Task RelinkAllAsync()
    {
        // Read from the current rows before the bounce, so it tells whether anything was linked to
        // begin with.
        var anyLinked = Rows.Any(r => r.IsLinked);
        // Bounce the relay so every client is abandoned and dials again.
        var status = _relay.Relink();
        // The rebuild is posted, so rows may still show the old state when the dialogs below open.
        RefreshLinks();

        // Checks run in order: relay off gives a warning, relay not hosting gives an error with
        // the status error, nothing previously linked gives info. A successful relink of linked
        // clients shows no dialog.
        if (!status.Enabled)
            await _dialogs.AlertAsync(RelayTitle(_text),
                T("Link2_RelinkOff", "The link is off. Turn it on under Technical details first."),
                AlertLevel.Warning);
        else if (!status.Hosting)
            await _dialogs.AlertAsync(RelayTitle(_text),
                T("Linking_RelayFailedFmt", "Relay failed to start: {0}", status.Error ?? T("Linking_UnknownError", "unknown error")),
                AlertLevel.Error);
        else if (!anyLinked)
            await _dialogs.AlertAsync(RelayTitle(_text),
                T("Link2_RelinkNone", "No client was linked, so there was nothing to relink. Clients that are running link by themselves once the link is on."),
                AlertLevel.Info);
    }

    /// <summary>
    /// A new translated array on every read. Index 0 means others in the squad, index 1 means
    /// everyone.
    /// </summary>
    public IReadOnlyList<string> SendToOptions => new[]
    {
        T("Link2_SendOthers", "Others in the squad"),
        T("Link2_SendEveryone", "Everyone"),
    };

    public string SelectedSendTo
    {
        // Any stored value other than false selects index 1, Everyone.
        get => SendToOptions[_store.Config.BroadcastToEveryone != false ? 1 : 0];
        set
        {
            // The value is matched against the translated options. Unknown text, or the choice
            // already stored, is ignored.
            var i = SendToOptions.ToList().IndexOf(value ?? "");
            if (i >= 0 && (i == 1) != _store.Config.BroadcastToEveryone)
            {
                SaveOptions(everyone: i == 1);
            }
        }
    }

    public bool BroadcastKeys
    {
        // Writes only on a real change, through SaveOptions, which keeps the other options as they
        // are.
        get => _store.Config.BroadcastKeys;
        set { if (value != _store.Config.BroadcastKeys) SaveOptions(keys: value); }
    }

    public bool BroadcastClicks
    {
        get => _store.Config.BroadcastClicks;
        set { if (value != _store.Config.BroadcastClicks) SaveOptions(clicks: value); }
    }

    public IReadOnlyList<string> KeyMapOptions
    {
        get
        {
            // "Default" is always index 0, followed by the store's key map names in store order.
            var names = new List<string> { T("Link2_KeyMapDefault", "Default") };
            names.AddRange(_store.KeyMaps.Select(k => k.Name));
            return names.AsReadOnly();
        }
    }

    /// A stale name reads as Default rather than as an error.
    public string SelectedKeyMapOption
    {
        get
        {
            // A saved name that FindKeyMap no longer finds shows as Default.
            var name = _store.Config.BroadcastKeyMapName;
            var map = name is null ? null : _store.FindKeyMap(name);
            return map is null ? KeyMapOptions[0] : map.Name;
        }
        set
        {
            // Index 0 stores null (no key map) and any other index stores that map's name. The
            // ordinal comparison means a change in case alone is saved.
            var options = KeyMapOptions;
            var i = options.ToList().IndexOf(value ?? "");
            if (i < 0) return;
            var chosen = i == 0 ? null : options[i];
            if (!string.Equals(chosen, _store.Config.BroadcastKeyMapName, StringComparison.Ordinal))
                SaveOptions(keyMap: chosen, setKeyMap: true);
        }
    }

    /// <summary>
    /// A null argument keeps the current value. The key map needs the separate setKeyMap flag
    /// because null there is a real choice, Default, and cannot also mean "leave it".
    /// </summary>
    private void SaveOptions(bool? keys = null, bool? clicks = null, bool? everyone = null,
                             string? keyMap = null, bool setKeyMap = false)
    {
        var current = _store.Config;
        _store.SetBroadcastOptions(
            keys: keys ?? current.BroadcastKeys,
            clicks: clicks ?? current.BroadcastClicks,
            everyone: everyone ?? current.BroadcastToEveryone,
            keyMapName: setKeyMap ? keyMap : current.BroadcastKeyMapName);
        // One write is followed by a notification for every broadcast page property.
        RaiseBroadcastPage();
    }

    // --- Pause -------------------------------------------------------------
    // The store and the shared relay have to agree.

    public bool BroadcastPaused => _store.Config.BroadcastPaused;

    /// <summary>
    /// The stored normalised combo is shown through DisplayCombo. A blank key shows "Not set".
    /// </summary>
    public string PauseKeyText
        => !string.IsNullOrWhiteSpace(_store.Config.BroadcastPauseKey)
            ? DisplayCombo(_store.Config.BroadcastPauseKey!)
            : T("Link2_PauseKeyNone", "Not set");

    public string PauseStateText => BroadcastPaused
        ? T("Link2_PauseStatePaused", "Broadcast is paused")
        : T("Link2_PauseStateRunning", "Broadcast is running");

    public string PauseButtonText => BroadcastPaused
        ? T("Link2_Resume", "Resume broadcast")
        : T("Link2_Pause", "Pause broadcast");

    /// <summary>Flip the pause in the persisted config and in the shared relay
    /// state.</summary>
    public void TogglePause()
    {
        // The store and then the shared relay both get the new value, so they agree.
        // OnPausedFromRelay covers pauses that start on the relay side.
        var paused = !_store.Config.BroadcastPaused;
        _store.SetBroadcastPaused(paused);
        _relay.SetBroadcastPaused(paused);
        RaiseBroadcastPage();
    }

    /// The page's normalised combo back to what people type and read.
    public static string DisplayCombo(string combo)
    {
        // Splits on '+' and drops empty parts. Lock and pause key names get their spoken form,
        // single characters are upper-cased, and other words get a capital first letter. Example:
        // "ctrl+shift+scrolllock" gives "Ctrl+Shift+Scroll Lock", and "alt+f5" gives "Alt+F5".
        if (string.IsNullOrWhiteSpace(combo)) return "";
        return string.Join("+", combo.Split('+', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.ToLowerInvariant() switch
            {
                "scrolllock" => "Scroll Lock",
                "numlock" => "Num Lock",
                "capslock" => "Caps Lock",
                "pause" => "Pause",
                var key when key.Length == 1 => key.ToUpperInvariant(),
                var key => char.ToUpperInvariant(key[0]) + key[1..],
            }));
    }

    /// <summary>
    /// Opens a one-field form pre-filled with the saved key. The form validates with the same
    /// normaliser used for saving.
    /// </summary>
    private async Task SetPauseKeyAsync()
    {
        var result = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = T("Link2_PauseKeyTitle", "Pause key"),
            Message = T("Link2_PauseKeyMessage",
                "One key that holds broadcast while you type in chat, and releases it when you press it again.")
                + " " + T("Link2_PauseKeyClearHint",
                    "It works inside every running game client. Leave it empty to turn the key off."),
            AcceptText = T("Common_Save", "Save"),
            Fields = new[]
            {
                new FormField
                {
                    // The form result is read back under this key.
                    Key = "key",
                    Label = T("Link2_PauseKey", "Pause key"),
                    Value = _store.Config.BroadcastPauseKey,
                    Required = false,
                },
            },
            Validate = r => string.IsNullOrWhiteSpace(r.Get("key"))
                || BindValidation.NormalizeCombo(r.Get("key")) is not null
                ? null : T("Binds_BadCombo",
                    "Unrecognised key combo. Use modifiers + one key joined by '+', no spaces (e.g. ctrl+shift+l, alt+f5, numlock)."),
        });
        // A cancelled form changes nothing.
        if (result is null) return;

        // The value is normalised again after the form closes, because the form only validated it.
        var combo = result.Get("key");
        var normal = BindValidation.NormalizeCombo(combo);
        // Non-empty input that normalises to nothing cannot be saved.
        if (normal is null && !string.IsNullOrWhiteSpace(combo)) return;
        // Empty input normalises to null, which clears the pause key.
        _store.SetPauseKey(normal);
        RaiseBroadcastPage();
        // Resync with true after the key itself changed. The task is not awaited.
        _pauseBinds?.SyncAsync(true);
    }

    /// <summary>
    /// Notifies every broadcast page property at once. The option lists are re-raised only when
    /// options is true, because they are rebuilt from the store only on Reload.
    /// </summary>
    private void RaiseBroadcastPage(bool options = false)
    {
        foreach (var p in new[] { nameof(SelectedSendTo), nameof(BroadcastKeys), nameof(BroadcastClicks),
            nameof(SelectedKeyMapOption), nameof(BroadcastPaused), nameof(PauseKeyText), nameof(PauseStateText),
            nameof(PauseButtonText) })
            Raise(p);
        if (options)
        {
            Raise(nameof(SendToOptions));
            Raise(nameof(KeyMapOptions));
        }
    }

    /// <summary>
    /// Shows the relay form pre-filled with the current switch and pipe name. Confirming hands both
    /// to SetRelayAsync.
    /// </summary>
    private async Task ConfigureRelayAsync()
    {
        var result = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = RelayTitle(_text),
            Message = T("Linking_RelayMessage", "Host the relay in this app so launched clients dial in. Applies to clients launched AFTER it is on."),
            Fields = new[]
            {
                new FormField { Key = "on", Label = T("Linking_EnableRelay", "Enable squad relay"), Kind = FormFieldKind.Toggle,
                                Value = FleetRelayEnabled ? "true" : "false" },
                new FormField { Key = "pipe", Label = T("Linking_PipeName", "Pipe name"), Value = PipeName, Required = true },
            },
        });
        // A cancelled form leaves the relay untouched.
        if (result is null) return;
        await SetRelayAsync(result.Bool("on"), result.Get("pipe"));
    }

    /// <summary>
    /// Writes the store first, then applies the relay with the pipe name as the store now holds it,
    /// not the raw input. The alert reflects the status the relay actually returned.
    /// </summary>
    private async Task SetRelayAsync(bool enabled, string? pipe)
    {
        _store.SetFleetRelay(enabled, pipe);
        var status = _relay.Apply(enabled, _store.Config.FleetRelayPipeName);
        Raise(nameof(FleetRelayEnabled));
        Raise(nameof(PipeName));
        // Refreshes the badge and link rows before the alert opens, so the page already shows the
        // new state.
        OnRelayChanged();

        // Report what actually happened rather than what was asked for: a relay
        // that failed to start must not read as one that is up.
        if (enabled && !status.Hosting)
            await _dialogs.AlertAsync(RelayTitle(_text),
                T("Linking_RelayFailedFmt", "Relay failed to start: {0}", status.Error ?? T("Linking_UnknownError", "unknown error")),
                AlertLevel.Error);
        else
            await _dialogs.AlertAsync(RelayTitle(_text), status.BadgeText(_text),
                enabled ? AlertLevel.Info : AlertLevel.Warning);
    }

    /// <summary>
    /// Refreshes first so the badge matches the dialog. The alert level is info when healthy, error
    /// when enabled but unhealthy, and a warning when the relay is off.
    /// </summary>
    private async Task ShowRelayStatusAsync()
    {
        OnRelayChanged();
        var status = _relay.Status;
        await _dialogs.AlertAsync(RelayTitle(_text), status.DetailText(_text),
            status.Healthy ? AlertLevel.Info : status.Enabled ? AlertLevel.Error : AlertLevel.Warning);
    }

    /// <summary>Dialog title for relay outcomes.</summary>
    internal static string RelayTitle(Func<string, string>? text)
        => LocFormat.Text(text, RelayTitleKey, "Squad relay");

    /// <summary>Translation key for the relay dialog's title.</summary>
    public const string RelayTitleKey = "Relay_AlertTitle";

}
