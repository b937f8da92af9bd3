/*
 * Runs the launch page: it builds squad, character and running-session rows from the team store,
 * the account store and the control center, and it launches whole squads or single characters
 * through LaunchFlow. The constructor subscribes to LaunchFlow, the control center's entries and
 * relay state, relay reachability and the remote link view model, so their changes raise this view
 * model's properties or rebuild rows, and then it fills every list once. Running rows are rebuilt
 * on the UI dispatcher each time an entry or its status changes. After a squad launch, members are
 * stamped as launched, the control center is refreshed, and squad options such as group forming
 * are sent to in-world members on background tasks, with outcome lines reported to the launch
 * activity. Squads can also be imported from an old client's file through file-pick and dialog
 * steps.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.RemoteLink;
using VALNOTRA.Bradetro.Relay;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.ViewModels
{
    /// <summary>
    /// LaunchFlow owns the launch busy state, rows, status and cancel command, and this class only
    /// exposes them. ControlCenterViewModel supplies the session entries that feed the Running
    /// list.
    /// </summary>
    public sealed class LaunchViewModel : ObservableBase, INavLinkState
    {
        /// <summary>
        /// Supplies the entries, relay health, connected clients, router and per-process control
        /// channels used by both the Running list and the squad options.
        /// </summary>
        private readonly ControlCenterViewModel _cc;
        private readonly AccountStore _accounts;
        private readonly TeamStore _teams;
        private readonly LaunchFlow _launch;
        private readonly IPrimaryAnnouncer _announcer;
        /// <summary>
        /// Every Running rebuild and every reachability change is posted through this dispatcher.
        /// It is InlineUiDispatcher.Instance when none is given.
        /// </summary>
        private readonly IUiDispatcher _ui;
        // Same delegate the XAML markup extension uses, so the few strings lifted from LaunchOptions
        // track the running locale instead of staying pinned to the English literal.
        private readonly Func<string, string>? _text;
        // One watch per entry, so a later status change is not subscribed twice.
        private readonly System.Collections.Generic.HashSet<RosterEntry> _watched = new();
        /// <summary>
        /// Takes a route string. When it is null, Go returns a completed task, so the navigation
        /// commands do nothing.
        /// </summary>
        private readonly Func<string, Task>? _navigate;
        private readonly RelayReachability? _reach;   // null in tests: chip falls back to relay flag
        /// <summary>
        /// ImportOldBotAsync needs both this and _pickFile, and returns at once if either one is
        /// missing.
        /// </summary>
        private readonly Dialogs.IDialogService? _dialogs;
        // The app's file picker: the picked file's path, or null when cancelled.
        private readonly Func<Task<string?>>? _pickFile;

        /// <summary>
        /// Squads and Characters are reconciled against freshly built lists by
        /// CollectionSync.Reconcile, while Running is reconciled in place by ReconcileRunning.
        /// </summary>
        public ObservableCollection<SquadRow> Squads { get; } = new();
        public ObservableCollection<CharacterRow> Characters { get; } = new();
        public ObservableCollection<RunningRow> Running { get; } = new();
        /// <summary>
        /// Never null, because the setter maps null to empty, and RefreshCharacters trims it before
        /// matching.
        /// </summary>
        private string _characterFilter = "";
        /// <summary>
        /// Holds the last squad-option summary or new-squad error. Empty means no note, so
        /// HasLaunchNote is false.
        /// </summary>
        private string _launchNote = "";

        /// <summary>
        /// Only cc, accounts, teams, launch and announcer are required. Each optional dependency
        /// has a null path: with no remote, the remote commands do nothing and the banner
        /// properties are empty or false.
        /// </summary>
        public LaunchViewModel(ControlCenterViewModel cc, AccountStore accounts, TeamStore teams,
                               LaunchFlow launch, IPrimaryAnnouncer announcer, IUiDispatcher? ui = null,
                               Func<string, string>? text = null, Func<string, Task>? navigate = null,
                               RemoteLinkViewModel? remote = null, RelayReachability? reachability = null,
                               HealthViewModel? health = null, Dialogs.IDialogService? dialogs = null,
                               Func<Task<string?>>? pickFile = null)
        {
            _dialogs = dialogs;
            _pickFile = pickFile;
            _reach = reachability;
            Health = health;
            Remote = remote;
            if (remote != null)
                remote.PropertyChanged += (_, e) => {
                    // Any of these property changes raises all three, since the banner text and the active
                    // flag are shown together.
                    if (e.PropertyName == nameof(RemoteLinkViewModel.IsRemoteActive)
                        || e.PropertyName == nameof(RemoteLinkViewModel.BannerTitle)
                        || e.PropertyName == nameof(RemoteLinkViewModel.BannerDetail))
                    { Raise(nameof(IsRemoteActive)); Raise(nameof(BannerTitle)); Raise(nameof(BannerDetail)); }
                };
            _cc = cc;
            _accounts = accounts;
            _teams = teams;
            _launch = launch;
            _announcer = announcer;
            // Assigned before the Refresh at the end of the constructor, because RefreshRunning
            // posts its work through _ui.
            _ui = ui ?? InlineUiDispatcher.Instance;
            _text = text;
            _navigate = navigate;

            // Both launch commands are disabled while LaunchFlow is busy, and the IsBusy handler
            // below makes them re-query CanExecute.
            LaunchSquadCmd = new Cmd(async p => { if (p is SquadRow s) await LaunchSquadAsync(s.Team); },
                _ => !_launch.IsBusy);
            LaunchCharacterCmd = new Cmd(async p => { if (p is CharacterRow c) await LaunchCharacterAsync(c); },
                _ => !_launch.IsBusy);
            // Only the squad name is passed. EditSquadAsync hands it to the edit page through the
            // static PendingEditSquad.
            EditSquadCmd = new Cmd(async p => { if (p is SquadRow s) await EditSquadAsync(s.Team.Name); });
            NewSquadCmd = new Cmd(async () => await NewSquadAsync());
            ImportOldBotCmd = new Cmd(async () => await ImportOldBotAsync());
            // These two commands only navigate to shell routes.
            AddCharacterCmd = new Cmd(async () => await Go("//Accounts"));
            OpenSessionsCmd = new Cmd(async () => await Go("//ControlCenter"));
            // Passes the row's RosterEntry to the control center's focus command, not the row
            // itself.
            FocusCmd = new Cmd(p => { if (p is RunningRow r) cc.FocusCmd.Execute(r.Entry); });
            // The control center's own command instance is shared directly rather than wrapped.
            CloseAllCmd = cc.CloseAllCmd;

            // With no remote link view model this becomes an empty command, so bindings still
            // resolve.
            OpenRemoteLinkCmd = remote?.NewConnectionCmd ?? new Cmd(() => { });
            LaunchRemoteSquadCmd = new Cmd(async p => { if (p is RemoteSquadRow s && remote != null) await remote.LaunchRemoteSquadAsync(s.Name); });
            LaunchRemoteCharacterCmd = new Cmd(async p => { if (p is RemoteCharacterRow c && remote != null) await remote.LaunchRemoteCharacterAsync(c.Name); });

            // IsBusy re-evaluates both launch commands and raises IsLaunching. Status and
            // CanCancel map to LaunchStatus and CanCancelLaunch.
            _launch.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(LaunchFlow.IsBusy))
                {
                    LaunchSquadCmd.RaiseCanExecuteChanged();
                    LaunchCharacterCmd.RaiseCanExecuteChanged();
                    Raise(nameof(IsLaunching));
                }
                else if (e.PropertyName == nameof(LaunchFlow.Status)) Raise(nameof(LaunchStatus));
                else if (e.PropertyName == nameof(LaunchFlow.CanCancel)) Raise(nameof(CanCancelLaunch));
            };
            // Any change to the control center's entry collection rebuilds the Running list.
            cc.Entries.CollectionChanged += (_, _) => RefreshRunning();
            // Relay health or badge changes refresh the chip and also the rows, because each row's
            // link text and linked flag depend on RelayHealthy.
            cc.PropertyChanged += (_, e) => { if (e.PropertyName is nameof(ControlCenterViewModel.RelayHealthy) or nameof(ControlCenterViewModel.RelayBadge)) { RaiseLinkChip(); RefreshRunning(); } };
            if (_reach != null)
            {
                // Changed is marshalled onto the UI dispatcher before the chip properties are
                // raised. Start is called only after the handler is attached.
                _reach.Changed += () => _ui.Post(RaiseLinkChip);
                _reach.Start();
            }
            // First fill of the squad, character and running lists.
            Refresh();
        }

        /// <summary>
        /// Every user-visible string here goes through this: the key, the English literal and the
        /// format args are handed to LocFormat.Text with the _text delegate.
        /// </summary>
        private string T(string key, string english, params object[] args)
            => LocFormat.Text(_text, key, english, args);

        /// <summary>
        /// The squad and character flags are raised by their refresh method only when that
        /// collection actually changed. The running flags are raised on every Running rebuild.
        /// </summary>
        public bool HasSquads => Squads.Count > 0;
        public bool HasNoSquads => Squads.Count == 0;
        public bool HasCharacters => Characters.Count > 0;
        public bool HasNoCharacters => Characters.Count == 0;
        public bool HasRunning => Running.Count > 0;
        public bool HasNoRunning => Running.Count == 0;
        /// <summary>
        /// True when any squad row's team has an effective primary. It is raised together with the
        /// squad flags.
        /// </summary>
        public bool HasPrimary => System.Linq.Enumerable.Any(Squads, s => s.Team.EffectivePrimary != null);

        public string CharacterFilter
        {
            get => _characterFilter;
            // Set returns true only on a real change, so assigning the same text again does not
            // rebuild the character rows.
            set { if (Set(ref _characterFilter, value ?? "")) RefreshCharacters(); }
        }

        /// <summary>
        /// LinkState has no backing field and is recomputed on each read, so every property derived
        /// from it is raised together here.
        /// </summary>
        private void RaiseLinkChip()
        {
            foreach (var p in new[] { nameof(LinkText), nameof(LinkReady), nameof(LinkTip),
                                      nameof(LinkIsGood), nameof(LinkIsWarn), nameof(LinkIsBad) })
                Raise(p);
        }

        // The chip and Launch's enabled state share one rule.
        public VALNOTRA.Desktop.RemoteLink.LinkChipState LinkState =>
            VALNOTRA.Desktop.RemoteLink.LinkChip.Compute(_cc.RelayHealthy, _reach?.Reachable ?? false);

        /// <summary>
        /// LinkReady and LinkIsGood make the same test against Ready.
        /// </summary>
        public bool LinkReady => LinkState == VALNOTRA.Desktop.RemoteLink.LinkChipState.Ready;

        public bool LinkIsGood => LinkState == VALNOTRA.Desktop.RemoteLink.LinkChipState.Ready;
        public bool LinkIsWarn => LinkState == VALNOTRA.Desktop.RemoteLink.LinkChipState.LocalOnly;
        // Red is the out-and-stay-out state only.
        public bool LinkIsBad => LinkState == VALNOTRA.Desktop.RemoteLink.LinkChipState.NotReady;
        /// <summary>
        /// NotReady, and any state not listed, falls to the default "not ready" text.
        /// </summary>
        public string LinkText => LinkState switch {
            RemoteLink.LinkChipState.Ready => T("Launch_LinkReady", "Link ready"),
            RemoteLink.LinkChipState.LocalOnly => T("Launch_LinkLocalOnly", "Local link only"),
            _ => T("Launch_LinkOff", "Link not ready"),
        };

        /// <summary>The yellow chip says what the user can still do instead.</summary>
        public string LinkTip => LinkState == RemoteLink.LinkChipState.LocalOnly
            ? T("Launch_LinkLocalOnlyTip", "The remote link server cannot be reached. Local squads still work.")
            : "";

        // ---- Remote link operational state (account-free) --------------
        public RemoteLinkViewModel? Remote { get; }

        /// <summary>
        /// Stored for binding only. Nothing else in this class reads it.
        /// </summary>
        public HealthViewModel? Health { get; }

        /// <summary>Whether the remote link VM is wired (production: always; tests: may be null).</summary>
        public bool IsRemoteLinkAvailable => Remote != null;

        /// <summary>
        /// These three forward the remote view model, and the constructor's subscription raises
        /// them when its banner or active flag changes.
        /// </summary>
        public bool IsRemoteActive => Remote?.IsRemoteActive ?? false;
        public string BannerTitle => Remote?.BannerTitle ?? "";
        public string BannerDetail => Remote?.BannerDetail ?? "";

        // ---- Launch-page live summary ----
        public string RunningSummary
        {
            // Counts only Good-status rows as in world. For example, three rows with two Good and
            // one linked give "2 of 3 in world, 1 linked". It is raised at the end of every
            // Running rebuild.
            get
            {
                int total = Running.Count;
                int good = Running.Count(r => r.StatusKind == ChipKind.Good);
                int withRemote = Running.Count(r => r.IsLinked);
                return T("Launch_RunningSummaryFmt", "{0} of {1} in world, {2} linked",
                    good, total, withRemote);
            }
        }
        public string Status => _cc.Status;
        public bool IsLaunching => _launch.IsBusy;
        /// <summary>
        /// LaunchFlow's own collection, exposed as is.
        /// </summary>
        public ObservableCollection<LaunchRow> LaunchRows => _launch.Rows;
        public string LaunchStatus => _launch.Status;
        public bool CanCancelLaunch => _launch.CanCancel;
        public Cmd CancelLaunchCmd => _launch.CancelCmd;
        /// <summary>
        /// HasLaunchNote is raised only when the note's value actually changes.
        /// </summary>
        public string LaunchNote { get => _launchNote; private set { if (Set(ref _launchNote, value)) Raise(nameof(HasLaunchNote)); } }
        public bool HasLaunchNote => _launchNote.Length > 0;

        public Cmd LaunchSquadCmd { get; }
        public Cmd LaunchCharacterCmd { get; }
        public Cmd EditSquadCmd { get; }
        public Cmd NewSquadCmd { get; }
        public Cmd ImportOldBotCmd { get; }
        public Cmd AddCharacterCmd { get; }
        public Cmd OpenSessionsCmd { get; }
        public Cmd FocusCmd { get; }
        public Cmd CloseAllCmd { get; }
        public Cmd OpenRemoteLinkCmd { get; }
        public Cmd LaunchRemoteSquadCmd { get; }
        public Cmd LaunchRemoteCharacterCmd { get; }

        /// <summary>
        /// Starts the control center, asks the team store to reload if it changed, and then
        /// rebuilds all three lists.
        /// </summary>
        public void Activate()
        {
            _cc.Start();
            _teams.ReloadIfChanged();
            Refresh();
        }

        /// <summary>
        /// Squads come first, then characters, then the running sessions, whose rows are built
        /// later on the dispatcher.
        /// </summary>
        public void Refresh()
        {
            RefreshSquads();
            RefreshCharacters();
            RefreshRunning();
        }

        /// <summary>
        /// The detail text comes from SquadLaunchOptions, so the page row and the by-name launch
        /// build it the same way.
        /// </summary>
        private string DetailOf(Account a, Character c) => SquadLaunchOptions.CharacterDetail(_accounts, a, c);

        /// <summary>
        /// Builds one row per team. The member chip that is the effective primary by reference is
        /// Good and the others are Idle. A team with more members than SquadGroupFormer.GroupMax
        /// gets the "Form a raid" hint, and any other team gets "Form a group".
        /// </summary>
        private void RefreshSquads()
        {
            var rows = new System.Collections.Generic.List<SquadRow>();
            foreach (var t in _teams.Teams)
            {
                var prim = t.EffectivePrimary;
                var chips = t.Members.Select(m => new SquadChip(m.CharacterName,
                    prim != null && ReferenceEquals(prim, m) ? ChipKind.Good : ChipKind.Idle)).ToList();
                var count = t.Members.Count == 1 ? T("Launch_CountOne", "1 character") : T("Launch_CountFmt", "{0} characters", t.Members.Count);
                var hint = t.Members.Count > SquadGroupFormer.GroupMax ? T("Launch_FormRaid", "Form a raid") : T("Launch_FormGroup", "Form a group");
                // The row's callback ignores its argument and saves the whole team store.
                rows.Add(new SquadRow(t, count, chips, hint, _ => _teams.Save()));
            }
            // Reconcile returns false when nothing changed, and then the three flags are not
            // raised.
            if (!CollectionSync.Reconcile(Squads, rows, (a, b) => a.SameAs(b))) return;
            Raise(nameof(HasSquads)); Raise(nameof(HasNoSquads)); Raise(nameof(HasPrimary));
        }

        private void RefreshCharacters()
        {
            var rows = new System.Collections.Generic.List<CharacterRow>();
            // A blank or whitespace-only filter trims to empty and shows every character.
            // Otherwise any case-insensitive substring of the character name matches.
            var filter = _characterFilter.Trim();
            foreach (var a in _accounts.Accounts)
                foreach (var c in a.Characters)
                {
                    if (filter.Length > 0 && !c.Name.Contains(filter, System.StringComparison.OrdinalIgnoreCase)) continue;
                    rows.Add(new CharacterRow(a.Name, c.Name, DetailOf(a, c)));
                }
            // Same early return as for squads, here with Reconcile's default comparison.
            if (!CollectionSync.Reconcile(Characters, rows)) return;
            Raise(nameof(HasCharacters)); Raise(nameof(HasNoCharacters));
        }

        /// <summary>
        /// Work is posted to the UI dispatcher because this runs from entry and status events as
        /// well as from the page. Both the entry and its Status call back into this method when
        /// they change.
        /// </summary>
        private void RefreshRunning()
        {
            _ui.Post(() =>
            {
                foreach (var e in _cc.Entries)
                    if (_watched.Add(e))
                    {
                        e.PropertyChanged += (_, _) => RefreshRunning();
                        e.Status.PropertyChanged += (_, _) => RefreshRunning();
                    }
                // Every row is rebuilt on each call, and ReconcileRunning decides which ones
                // actually replace existing instances.
                var rows = _cc.Entries.Select(RowFor).ToList();
                // A handle per row: a new one resets the collapsed/expanded state the user set.
                ReconcileRunning(rows);
                Raise(nameof(HasRunning)); Raise(nameof(HasNoRunning)); Raise(nameof(RunningSummary));
            });
        }

        // In place so the Running list keeps its scroll and selection between polls.
        private void ReconcileRunning(System.Collections.Generic.IReadOnlyList<RunningRow> rows)
        {
            // For example, if Running holds A, B, C and the new rows are A2, B: index 0 is
            // replaced only when A.SameAs(A2) fails, B is kept as the same instance, and C is
            // removed from the end.
            for (int i = 0; i < rows.Count; i++)
            {
                if (i < Running.Count) { if (!Running[i].SameAs(rows[i])) Running[i] = rows[i]; }
                else Running.Add(rows[i]);
            }
            while (Running.Count > rows.Count) Running.RemoveAt(Running.Count - 1);
        }

        /// <summary>
        /// Populated shows as "In world" and InWorld shows as "Loading". Any state not listed reads
        /// "Launching" with an Idle chip.
        /// </summary>
        private RunningRow RowFor(RosterEntry e)
        {
            var (status, kind) = e.Status.State switch
            {
                SessionState.Populated => (T("Launch_StInWorld", "In world"), ChipKind.Good),
                SessionState.InWorld => (T("Launch_StZoning", "Loading"), ChipKind.Info),
                SessionState.Connected => (T("Launch_StLogin", "At login screen"), ChipKind.Idle),
                SessionState.Stale => (T("Launch_StOld", "Old payload"), ChipKind.Warn),
                SessionState.Disconnected => (T("Launch_StNotResponding", "Not responding"), ChipKind.Bad),
                SessionState.Dead => (T("Launch_StGone", "Gone"), ChipKind.Bad),
                _ => (T("Launch_StLaunching", "Launching"), ChipKind.Idle),
            };
            // Linked needs a non-empty character and a connected client that is not stale and has
            // the same character name, ignoring case.
            var linked = !string.IsNullOrEmpty(e.Character) && _cc.ConnectedClients.Any(
                c => !c.Stale && string.Equals(c.Character, e.Character, System.StringComparison.OrdinalIgnoreCase));
            // User-facing link phrase. Never the client/engine/helper.
            var linkText = !_cc.RelayHealthy || e.Status.State is SessionState.Stale or SessionState.Disconnected or SessionState.Dead
                       ? T("Launch_LinkNotLinked", "Not linked")
                       : linked ? T("Launch_LinkLinked", "Linked")
                       : T("Launch_LinkWaiting", "Waiting");
            // The or-pattern binds before &&, so a zone is shown only for Populated or InWorld
            // with a non-blank zone, and "Not in world" otherwise.
            var zone = e.Status.State is SessionState.Populated or SessionState.InWorld && !string.IsNullOrWhiteSpace(e.Status.Zone)
                ? e.Status.Zone : T("Launch_ZoneNone", "Not in world");
            // The display name falls back to the session name when there is no character. The last
            // flag is true only when the client is linked, the relay is healthy and the state is
            // not Stale, Disconnected or Dead, which are the same conditions behind the "Linked"
            // text.
            return new RunningRow(e, string.IsNullOrEmpty(e.Character) ? e.SessionName : e.Character,
                IsPrimaryOfASquad(e), status, kind, linkText, zone,
                linked && _cc.RelayHealthy && e.Status.State is not (
                    SessionState.Stale or SessionState.Disconnected or SessionState.Dead));
        }

        /// <summary>
        /// Matches an effective primary by character name, ignoring case. An entry with no account
        /// matches on name alone, and otherwise the account must match as well.
        /// </summary>
        private bool IsPrimaryOfASquad(RosterEntry e) =>
            !string.IsNullOrEmpty(e.Character) && _teams.Teams.Any(t =>
            {
                var p = t.EffectivePrimary;
                return p != null
                    && string.Equals(p.CharacterName, e.Character, System.StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrEmpty(e.Account)
                        || string.Equals(p.AccountName, e.Account, System.StringComparison.OrdinalIgnoreCase));
            });

        /// <summary>Lets the tray double-click a squad row launch it.</summary>
        public async Task<bool> LaunchSquadByNameAsync(string squadName)
        {
            _teams.ReloadIfChanged();                // match TeamListViewModel, which reloads
            // The first squad whose name matches, ignoring case, is used. Returns false without
            // launching when none matches or a launch is already running.
            var team = _teams.Teams.FirstOrDefault(t => string.Equals(t.Name, squadName, System.StringComparison.OrdinalIgnoreCase));
            if (team == null || _launch.IsBusy) return false;
            await LaunchSquadAsync(team);
            return true;
        }

        /// <summary>
        /// Starts one account/character combination named by a carried character.
        /// This shares the Launch page's row and its busy rule.
        /// </summary>
        public async Task<bool> LaunchCharacterByNameAsync(string accountName, string characterName)
        {
            // Both names are matched ignoring case. A new CharacterRow is built, so the launch
            // takes the same path as a click on the page row.
            var a = _accounts.Accounts.FirstOrDefault(x => string.Equals(x.Name, accountName, System.StringComparison.OrdinalIgnoreCase));
            var c = a?.Characters.FirstOrDefault(x => string.Equals(x.Name, characterName, System.StringComparison.OrdinalIgnoreCase));
            if (a == null || c == null || _launch.IsBusy) return false;
            await LaunchCharacterAsync(new CharacterRow(a.Name, c.Name, DetailOf(a, c)));
            return true;
        }

        /// <summary>
        /// Same value as IsLaunching, but only IsLaunching is raised when it changes.
        /// </summary>
        public bool LaunchBusy => _launch.IsBusy;

        /// <summary>
        /// The control center refresh is awaited before the options, so freshly launched sessions
        /// are in Entries when the in-world members are picked.
        /// </summary>
        private async Task LaunchSquadAsync(Team team)
        {
            _announcer.AnnouncePrimary(team.Name, team.EffectivePrimary?.CharacterName,
                team.Members.Select(m => m.CharacterName).ToList());
            var report = await _launch.LaunchTeamAsync(team);
            StampLaunched(team, report);
            LaunchNote = "";
            await _cc.RefreshCmd.ExecuteAsync(null);
            await ApplyLaunchOptionsAsync(team);
            Refresh();
        }

        /// <summary>Squad-at-launch options: form the group, lead the combat.</summary>
        private async Task ApplyLaunchOptionsAsync(Team team)
        {
            // A squad is a raid when it has more members than SquadGroupFormer.GroupMax.
            var raid = team.Members.Count > SquadGroupFormer.GroupMax;
            // Only squads of two or more get the "off" notice, reported as not bad.
            if (team.Members.Count >= 2 && !team.FormGroup)
                _launch.ReportActivity(raid
                    ? T("Launch_RaidOffFmt", "Squad {0}: Form a raid is off.", team.Name)
                    : T("Launch_GroupOffFmt", "Squad {0}: Form a group is off.", team.Name), false);
            // When every option is off, this returns before the in-world scan, the group forming
            // and any sends.
            if (!team.StartCombatOnOthers && !team.FollowPrimary && !team.FormGroup) return;
            // A member that is not in-world at this moment cannot be told this launch: reported, and it
            // gets nothing rather than a half set. This mirrors the Group command rule.
            var inWorld = _cc.Entries
                .Where(e => e.Status.State == SessionState.Populated && !string.IsNullOrEmpty(e.Character)
                    && team.Members.Any(m => string.Equals(m.CharacterName, e.Character, System.StringComparison.OrdinalIgnoreCase)))
                .ToList();
            // Forming the group is the slow part: one invite at a time, each waited to a wire ack.
            if (team.FormGroup)
            {
                // Runs on a pool task because the former sleeps and sends synchronously, and its
                // report callback posts back to the UI. An invite is "raidinvite " or "invite "
                // plus the name and counts as done only when every reply item is Ok. Group state
                // is read with the raid or group query.
                await Task.Run(() => SquadGroupFormer.Run(
                    team, inWorld, e => e.Character,
                    (prim, name) => _cc.Router.SendLines(
                        prim, (raid ? "raidinvite " : "invite ") + name).Items.All(i => i.Ok),
                    prim => SquadGroupFormer.ParseGrouped(raid ? ReadInRaid(prim) : ReadGrouped(prim)),
                    ms => System.Threading.Thread.Sleep(ms),
                    (line, bad) => _ui.Post(() => _launch.ReportActivity(line, bad)),
                    _text, raid: raid));
            }
            // A step counts as sent only when the reply has at least one item and all of them are
            // Ok, so an empty reply is a failure. The failure text is the first failing item's
            // message, else the router error, else empty.
            var o = await Task.Run(() => SquadLaunchOptions.Apply(team, inWorld, e => e.Character,
                s => {
                    var r = _cc.Router.SendLines(s.Via, s.Line);
                    if (r.Items.Count > 0 && r.Items.All(i => i.Ok)) return (true, "");
                    var message = r.Items.FirstOrDefault(i => !i.Ok)?.Message;
                    return (false, message ?? r.Error ?? "");
                }));
            ReportOptions(o);
        }

        // The tests drive the option lines without replaying a whole launch.
        internal void ReportOptions(SquadLaunchOptions.Outcome o)
        {
            // For example, two missing members with no problems and Steps 3 give a bad "not in the
            // world" line and an ok line showing o.Sent. When there are problems, the failed line
            // replaces the ok line.
            var lines = new System.Collections.Generic.List<(string, bool)>();
            if (o.NotInWorld.Count > 0)
                lines.Add((T("Launch_OptionsMissingFmt", "Squad options not applied to members that are not in the world: {0}",
                           string.Join(", ", o.NotInWorld)), true));
            if (o.Problems.Count > 0)
                lines.Add((T("Launch_OptionsFailedFmt", "{0} of {1} squad option steps failed: {2}",
                           o.Problems.Count, o.Steps, string.Join("; ", o.Problems)), true));
            else if (o.Steps > 0)
                lines.Add((T("Launch_OptionsOkFmt", "Squad options applied: {0} steps sent.", o.Sent), false));
            // With no lines, LaunchNote keeps its previous value.
            if (lines.Count == 0) return;
            // The note joins the lines with newlines, and each line is also reported with its own
            // bad flag.
            LaunchNote = string.Join("\n", lines.Select(l => l.Item1));
            foreach (var (line, bad) in lines) _launch.ReportActivity(line, bad);
        }

        /// <summary>
        /// A failed reply or any exception gives empty text, which is then passed to ParseGrouped.
        /// </summary>
        private string ReadGrouped(RosterEntry e)
        {
            try
            {
                // Evaluates ${Me.Grouped} over the session's control channel, found by process id.
                // The first reply field is the answer.
                var r = _cc.ControlFor(e.Pid).Send(new VALNOTRA.Control.ControlRequest("EVAL", "${Me.Grouped}"));
                return r.Ok ? (r.Field(0) ?? "") : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Same shape as ReadGrouped, evaluating ${Me.InRaid} for raids.
        /// </summary>
        private string ReadInRaid(RosterEntry e)
        {
            try
            {
                var r = _cc.ControlFor(e.Pid).Send(new VALNOTRA.Control.ControlRequest("EVAL", "${Me.InRaid}"));
                return r.Ok ? (r.Field(0) ?? "") : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Members are stamped only after a Run report with no fatal error and zero failures, and
        /// all of them get the same UTC time.
        /// </summary>
        private void StampLaunched(Team team, TeamLaunchReport report)
        {
            if (report == null || report.FatalError != null || report.Failed != 0 || report.Kind != LaunchReportKind.Run) return;
            foreach (var m in team.Members) _accounts.MarkLaunched(m.AccountName, m.CharacterName, System.DateTime.UtcNow);
        }

        /// <summary>
        /// Wraps the character in a one-member Team named after it. There is no announcement and
        /// there are no squad options, and LaunchNote is left as it is.
        /// </summary>
        private async Task LaunchCharacterAsync(CharacterRow row)
        {
            var team = new Team { Name = row.CharacterName };
            team.Members.Add(new TeamMember { AccountName = row.AccountName, CharacterName = row.CharacterName });
            var report = await _launch.LaunchCharacterAsync(team);
            StampLaunched(team, report);
            await _cc.RefreshCmd.ExecuteAsync(null);
            Refresh();
        }

        /// <summary>
        /// Static, so every instance shares it. EditSquadAsync sets it just before navigating to
        /// SquadEdit.
        /// </summary>
        public static string? PendingEditSquad { get; set; }
        private async Task EditSquadAsync(string name)
        {
            PendingEditSquad = name;
            await Go("SquadEdit");
        }

        /// <summary>
        /// Picks the first free name. If "New squad" and "New squad 2" exist, the loop tries " 2"
        /// and then settles on "New squad 3".
        /// </summary>
        private async Task NewSquadAsync()
        {
            var baseName = T("Teams_NewTeamTitle", "New squad");
            var name = baseName;
            int seq = 2;
            while (_teams.FindTeam(name) != null) name = baseName + " " + seq++;
            // When AddTeam fails, the note and a bad activity line are set, and no navigation
            // happens.
            if (!_teams.AddTeam(new Team { Name = name }))
            {
                LaunchNote = T("Launch_NewSquadFailed",
                    "Could not create the squad. The squad file could not be written.");
                _launch.ReportActivity(LaunchNote, true);
                return;
            }
            Refresh();
            await EditSquadAsync(name);
        }

        /// <summary>
        /// Squads from the old client's MasterMode.xml: the picked file is planned against the saved
        /// characters and squads, shown for a confirm, then written to the squad store. The old file
        /// is only read.
        /// </summary>
        private async Task ImportOldBotAsync()
        {
            if (_pickFile is null || _dialogs is null) return;
            var path = await _pickFile();
            if (string.IsNullOrEmpty(path)) return;
            // Each account is reduced to its name and its character names, which are what the
            // import plan checks against.
            var directory = _accounts.Accounts
                .Select(a => new DirectoryAccount(a.Name, a.Characters.Select(c => c.Name).ToList())).ToList();
            // The plan also gets the existing squad names so it can mark squads that already
            // exist.
            var plan = OldBotLoginImport.Plan(OldBotLoginImport.ParseFile(path), directory, _teams.Teams.Select(t => t.Name));
            var title = T("Launch_ImportOldTitle", "Import squads from the old client");
            if (plan.Teams.Count == 0)
            {
                await _dialogs.AlertAsync(title, T("Launch_ImportOldNone", "No squads to import in {0}.", path));
                return;
            }
            var lines = new System.Collections.Generic.List<string>();
            foreach (var t in plan.Teams)
            {
                // Each squad is one line and its notes are indented by two spaces. Any note kind
                // not listed reads as held by more than one account.
                lines.Add(T("Launch_ImportOldTeamFmt", "{0}: {1}", t.Name, string.Join(", ", t.Members.Select(m => m.Character)))
                    + (t.Exists ? " " + T("Launch_ImportOldExists", "(a squad of this name exists)") : ""));
                foreach (var n in t.Notes)
                    lines.Add("  " + n.Character + ": " + n.Note switch
                    {
                        ImportNote.OtherPc => T("Launch_ImportOldOtherPc", "on another computer, skipped"),
                        ImportNote.NoCharacter => T("Launch_ImportOldNoCharacter", "a row with no character, skipped"),
                        ImportNote.UnknownCharacter => T("Launch_ImportOldUnknown", "not among your characters, added without an account"),
                        _ => T("Launch_ImportOldAmbiguous", "held by more than one account, the first one is used"),
                    });
            }
            var text = string.Join("\n", lines);
            // The same plan text shown in the confirm dialog is written to the desktop log.
            DesktopLog.Default.Shown("squads", text);
            if (!await _dialogs.ConfirmAsync(title, text, T("Launch_ImportOldAccept", "Import"), T("Common_Cancel", "Cancel")))
                return;
            // A squad that already exists is replaced only when the user says so; else it is skipped.
            var existing = plan.Teams.Where(t => _teams.FindTeam(t.Name) != null).Select(t => t.Name).ToList();
            // The replace question is asked only when some planned squad already exists, and
            // overwrite is false when none does.
            var overwrite = existing.Count > 0 && await _dialogs.ConfirmAsync(
                T("Launch_ImportOldReplaceQ", "Replace the squads that exist?"), string.Join(", ", existing),
                T("Launch_ImportOldReplace", "Replace"), T("Launch_ImportOldKeep", "Keep them"));
            // The store is written first, then the lists are rebuilt, and then the counts are
            // logged and shown.
            var result = OldBotLoginImport.Apply(plan, _teams, overwrite);
            Refresh();
            var done = T("Launch_ImportOldDoneFmt", "{0} squads added, {1} skipped, {2} replaced.", result.Written, result.Skipped, result.Replaced);
            DesktopLog.Default.Shown("squads", done);
            await _dialogs.AlertAsync(title, done, Dialogs.AlertLevel.Success);
        }

        /// <summary>
        /// Every navigation command ends here, and it does nothing when no navigate delegate was
        /// given.
        /// </summary>
        private Task Go(string route) => _navigate?.Invoke(route) ?? Task.CompletedTask;
    }
}
