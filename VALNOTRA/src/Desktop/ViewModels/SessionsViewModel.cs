/*
 * Keeps the sessions page in step with the control center's running entries: each entry with a
 * positive pid gets one SessionCard, held in a dictionary by pid, and the cards are grouped by
 * squad with ghost rows for squad members that are not running and with pinned and searchable
 * squad commands. Refresh posts a rebuild that repaints the groups only when a signature of the
 * page's shape changes. The control center's poll posts RefreshLive, which updates health, links,
 * primary icons, counts and the feed in place on the existing cards. Card commands forward the
 * card's entry to the control center, while send, pin, relaunch, close-squad and arrange go
 * through confirmations or alerts. Start begins polling of the control center, squad and
 * dashboard, and Stop halts only the dashboard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Bradetro.Relay;

namespace VALNOTRA.Desktop.ViewModels
{
    /// <summary>
    /// The main page: the running clients, as a card grid grouped by squad.
    ///
    /// A running client is identified by its pid.
    /// </summary>
    public sealed class SessionsViewModel : ObservableBase
    {
        /// <summary>
        /// The control center whose Entries, ConnectedClients, Router and commands the page reads
        /// and forwards to; its Polled event drives RefreshLive.
        /// </summary>
        private readonly ControlCenterViewModel _cc;
        /// <summary>
        /// Squad definitions, used to group cards, find primaries, list missing members and hold
        /// pins, which Pin saves.
        /// </summary>
        private readonly TeamStore _teams;
        private readonly Dialogs.IDialogService _dialogs;
        private readonly IPrimaryAnnouncer _announcer;
        private readonly IUiDispatcher _ui;
        /// <summary>
        /// Localization lookup passed to LocFormat.Text by T, by the feed and by the card labels;
        /// it may be null.
        /// </summary>
        private readonly Func<string, string>? _text;
        /// <summary>
        /// Route navigation; when it is null, Go does nothing, so the Logs, Launch and Layouts
        /// routes do nothing either.
        /// </summary>
        private readonly Func<string, Task>? _navigate;
        private readonly Func<IEnumerable<string>> _logTail;
        private readonly LayoutArranger? _arranger;
        /// <summary>
        /// When this is null, relaunching a card or launching a ghost returns before any dialog.
        /// </summary>
        private readonly SquadOps? _ops;
        private readonly SquadViewModel? _squad;
        private readonly DashboardViewModel? _dash;
        // Whether the primary has ever been known.
        private bool _wasPrimaryKnown;
        private readonly SessionsActivityFeed _feed;
        // What was last drawn, so a poll that saw nothing new does not repaint.
        private ActivityItem? _feedTop;
        private int _feedCount;
        private bool _toolsOpen;
        // Cards by pid, and the watched set, survive a rebuild of the groups so a card
        // keeps its place, its tick and its planned action while the model is re-read.
        private readonly Dictionary<int, SessionCard> _cards = [];
        private readonly HashSet<RosterEntry> _watched = [];
        /// <summary>
        /// Starts empty, so the first Rebuild always repaints: even with no cards and no squads the
        /// computed signature is "#", which differs from "".
        /// </summary>
        private string _signature = "";

        public SessionsViewModel(ControlCenterViewModel cc, TeamStore teams,
            Dialogs.IDialogService dialogs, IPrimaryAnnouncer announcer,
            IUiDispatcher? ui = null, Func<string, string>? text = null,
            Func<string, Task>? navigate = null, Func<IEnumerable<string>>? logTail = null,
            LayoutArranger? arranger = null, VALNOTRA.Desktop.Services.LaunchFlow? launch = null,
            SquadViewModel? squad = null, DashboardViewModel? dash = null,
            SquadOps? ops = null)
        {
            _ops = ops;
            _arranger = arranger;
            _squad = squad;
            _dash = dash;
            // The feed formats through the same lookup as T, taking a key, an English fallback and
            // arguments.
            _feed = new SessionsActivityFeed((k, en, a) => LocFormat.Text(text, k, en, a));
            _cc = cc; _teams = teams; _dialogs = dialogs; _announcer = announcer;
            // Without a dispatcher, InlineUiDispatcher.Instance receives every Post.
            _ui = ui ?? InlineUiDispatcher.Instance;
            _text = text;
            _navigate = navigate;
            // Without a log reader, the feed reads the tail of DesktopLog.Default, 200 lines.
            _logTail = logTail ?? (() => DesktopLog.Default.Tail(200));

            // Each per-card command takes the card as its parameter and forwards its Entry to the
            // matching control center command; a parameter of any other type is ignored.
            FocusCmd = new Cmd(p => { if (p is SessionCard s) _cc.FocusCmd.Execute(s.Entry); });
            CloseCmd = new Cmd(p => { if (p is SessionCard s) _cc.CloseCmd.Execute(s.Entry); });
            // Relaunch and ghost launch share RelaunchAsync; the flag picks the wording and how
            // strong the confirmation is.
            RelaunchCmd = new Cmd(async p => { if (p is SessionCard s) await RelaunchAsync(s.Name, running: true); });
            LaunchGhostCmd = new Cmd(async p => { if (p is GhostRow g) await RelaunchAsync(g.Name, running: false); });
            CommandOneCmd = new Cmd(p => { if (p is SessionCard s) _cc.CommandOneCmd.Execute(s.Entry); });
            CombatLogOneCmd = new Cmd(p => { if (p is SessionCard s) _cc.CombatLogCmd.Execute(s.Entry); });
            SelfTestOneCmd = new Cmd(p => { if (p is SessionCard s) _cc.SelfTestCmd.Execute(s.Entry); });
            CloseAllCmd = new Cmd(() => _cc.CloseAllCmd.ExecuteAsync(null));
            CloseSquadCmd = new Cmd(async p => { if (p is SessionGroupViewModel g) await CloseSquadAsync(g); });
            SendCmd = new Cmd(async p => { if (p is CommandRow r) await SendAsync(r); });
            PinCmd = new Cmd(p => { if (p is CommandRow r) Pin(r); });
            ArrangeCmd = new Cmd(ArrangeAsync);
            OpenLogsCmd = new Cmd(async () => await Go("//Logs"));
            GoLaunchCmd = new Cmd(async () => await Go("//Launch"));
            ToggleToolsCmd = new Cmd(() => ToolsOpen = !ToolsOpen);
            TickAllCmd = new Cmd(() => { foreach (var c in _cards.Values) c.Ticked = true; });
            TickNoneCmd = new Cmd(() => { foreach (var c in _cards.Values) c.Ticked = false; });
            // Ticks exactly the cards whose entry is stale or whose status chip is Bad and unticks
            // every other card, so earlier ticks are replaced, not added to.
            TickProblemsCmd = new Cmd(() => { foreach (var c in _cards.Values) c.Ticked = c.Entry.IsStale || c.StatusKind == ChipKind.Bad; });
            InvertTicksCmd = new Cmd(() => { foreach (var c in _cards.Values) c.Ticked = !c.Ticked; });

            // Adding or removing an entry re-reads the page shape; the signature check inside
            // decides whether anything is repainted.
            _cc.Entries.CollectionChanged += (_, _) => Refresh();
            _cc.PropertyChanged += (_, e) =>
            {
                // Only a change of Status re-reads the log tail into the feed; other control
                // center properties are ignored here.
                if (e.PropertyName == nameof(ControlCenterViewModel.Status))
                    RefreshActivity();
            };

            // The poll lands on the UI thread and only touches what is already on
            // screen; it never rebuilds the groups.
            _cc.Polled += () => _ui.Post(RefreshLive);

            // Launch progress goes into the activity feed.
            if (launch != null)
                launch.Activity += (line, bad) => _ui.Post(() =>
                {
                    _feed.Add(line, bad);
                    ShowFeed();
                });
            // A squad that finished launching.
            if (launch != null)
                launch.TeamLaunched += (squad, took) => _ui.Post(() =>
                {
                    _feed.Launched(squad, took);
                    ShowFeed();
                });

            // Builds the page once for the entries already present at construction.
            Refresh();
        }

        public Cmd FocusCmd { get; }
        public Cmd CloseCmd { get; }
        public Cmd RelaunchCmd { get; }
        public Cmd LaunchGhostCmd { get; }
        public Cmd CommandOneCmd { get; }
        public Cmd CombatLogOneCmd { get; }
        public Cmd SelfTestOneCmd { get; }
        public Cmd CloseAllCmd { get; }
        public Cmd CloseSquadCmd { get; }
        public Cmd SendCmd { get; }
        public Cmd PinCmd { get; }
        public Cmd ArrangeCmd { get; }
        public Cmd OpenLogsCmd { get; }
        public Cmd GoLaunchCmd { get; }
        public Cmd ToggleToolsCmd { get; }
        public Cmd TickAllCmd { get; }
        public Cmd TickNoneCmd { get; }
        public Cmd TickProblemsCmd { get; }
        public Cmd InvertTicksCmd { get; }

        public bool ToolsOpen
        {
            get => _toolsOpen;
            set => Set(ref _toolsOpen, value);
        }

        /// <summary>The remaining client tools, for the expandable section.</summary>
        public ControlCenterViewModel Tools => _cc;
        public SquadViewModel? Squad => _squad;
        /// <summary>Passive watching, switched on here because Sessions is where it is read.</summary>
        public DashboardViewModel? Dash => _dash;

        public ObservableCollection<SessionGroupViewModel> Groups { get; } = new();
        public ObservableCollection<ActivityLine> Activity { get; } = new();

        /// <summary>
        /// One drawn feed line: its time text, its message and whether it reports a failure.
        /// </summary>
        public sealed record ActivityLine(string Time, string Text, bool Bad);
        private string _filter = "";
        private string _count = "";

        public string Filter
        {
            get => _filter;
            // A value that differs from the current one forces a rebuild even when the signature
            // would not change; null is stored as "".
            set { if (Set(ref _filter, value ?? "")) Refresh(force: true); }
        }

        // One line rather than a heading per card.
        public string CountLine { get => _count; private set => Set(ref _count, value); }

        public bool HasRunning => _cc.Entries.Count > 0;
        public bool HasNoRunning => _cc.Entries.Count == 0;

        public bool HasActivity => Activity.Count > 0;
        public bool HasNoActivity => Activity.Count == 0;

        /// <summary>
        /// True when there is no dashboard or the dashboard has no events.
        /// </summary>
        public bool NoHealthEvents => _dash == null || _dash.Events.Count == 0;

        private async Task ArrangeAsync()
        {
            var title = T("Sessions_ArrangeTitle", "Arrange windows");
            // Without an arranger the page navigates to the Layouts route instead of arranging
            // anything.
            if (_arranger == null) { await Go("//Layouts"); return; }
            // Only squad groups count, and a squad name that FindTeam no longer resolves is
            // dropped by OfType.
            var squads = Groups.Where(g => g.IsSquad)
                .Select(g => _teams.FindTeam(g.SquadName!)).OfType<Team>().ToList();
            if (squads.Count == 0)
            {
                await _dialogs.AlertAsync(title,
                    T("Sessions_ArrangeNone", "No squad is running. Launch one first."),
                    AlertLevel.Info);
                return;
            }
            // Arranging runs on a worker thread; each squad's result string becomes one line of
            // the success alert.
            var done = await Task.Run(() => squads.Select(_arranger.Arrange).ToList());
            await _dialogs.AlertAsync(title, string.Join("\n", done), AlertLevel.Success);
        }

        /// <summary>
        /// True when clients are running but the filter leaves no group to show, which is distinct
        /// from HasNoRunning.
        /// </summary>
        public bool NothingMatches => HasRunning && Groups.Count == 0;

        private string T(string key, string english, params object[] a)
            => LocFormat.Text(_text, key, english, a);

        private async Task Go(string route)
        {
            if (_navigate != null) await _navigate(route);
        }

        private string? PrimaryOf(string squad)
            => _teams.FindTeam(squad)?.EffectivePrimary?.CharacterName;

        /// <summary>
        /// A character is linked when its name matches, ignoring case, a connected client that is
        /// not stale; an entry with no character name is never linked.
        /// </summary>
        private bool IsLinked(RosterEntry e)
            => !string.IsNullOrEmpty(e.Character)
               && _cc.ConnectedClients.Any(c => !c.Stale
                   && string.Equals(c.Character, e.Character, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The shape of the page: which squads, which members, and which are being run.
        /// Anything that changes live in place is read from its own card by id.
        /// </summary>
        public void Refresh(bool force = false)
        {
            // The rebuild is posted to the UI dispatcher instead of running inline, the same way
            // the poll posts RefreshLive.
            _ui.Post(Rebuild);

            void Rebuild()
            {
                // One handler per rebuild, attached to the Status of entries seen for the first
                // time; a status change only posts RefreshLive, never a rebuild.
                PropertyChangedEventHandler statusChanged = (_, _) => _ui.Post(RefreshLive);
                foreach (var entry in _cc.Entries.ToList())
                {
                    // HashSet.Add is true only on the first sight of an entry, so each entry is
                    // subscribed once, however often the page is rebuilt.
                    if (_watched.Add(entry))
                    {
                        entry.PropertyChanged += (_, e) =>
                        {
                            // A change of IsSelected is copied onto that entry's card tick in
                            // place; any other entry property calls Refresh, which still repaints
                            // only if the shape changed.
                            if (e.PropertyName == nameof(RosterEntry.IsSelected))
                            {
                                if (_cards.TryGetValue(entry.Pid, out var card)) card.Ticked = entry.IsSelected;
                            }
                            else Refresh();
                        };
                        entry.Status.PropertyChanged += statusChanged;
                    }
                }

                // Only entries with a positive pid get a card; the others stay off the page.
                var live = _cc.Entries.Where(e => e.Pid > 0).ToList();
                // Cards whose pid is no longer among the live entries are dropped; the keys are
                // copied to a list first because the dictionary changes inside the loop.
                foreach (var pid in _cards.Keys.Where(p => live.All(e => e.Pid != p)).ToList())
                    _cards.Remove(pid);
                foreach (var entry in live)
                {
                    // An existing card is reused, so its tick and its place survive the rebuild.
                    if (_cards.ContainsKey(entry.Pid)) continue;
                    var card = new SessionCard(entry, (k, en) => T(k, en));
                    // A tick change on any card recomputes every group's Ticked label.
                    card.TickedChanged += UpdateTickCounts;
                    card.FocusCmd = FocusCmd;
                    card.CloseCmd = CloseCmd;
                    card.RelaunchCmd = RelaunchCmd;
                    card.CommandCmd = CommandOneCmd;
                    card.CombatLogCmd = CombatLogOneCmd;
                    card.SelfTestCmd = SelfTestOneCmd;
                    _cards[entry.Pid] = card;
                }

                var teams = _teams.Teams.ToList();
                // Cards go in pid order, named by their card Name, and are grouped against the
                // squads using the current filter.
                var groups = SessionsLogic.BuildGroups(_cards.Values.OrderBy(c => c.Pid), c => c.Name, teams, _filter);
                var runningNames = _cards.Values.Select(c => c.Name).ToList();
                // For each squad group, the squad's members that have no running card by name,
                // kept only if they also pass the filter; a squad FindTeam cannot resolve gets
                // none.
                var ghostsOf = groups.Where(g => g.SquadName != null).ToDictionary(g => g.SquadName!, g =>
                {
                    var squad = _teams.FindTeam(g.SquadName!);
                    if (squad == null) return new List<TeamMember>();
                    return SessionsLogic.MissingMembers(squad, runningNames)
                        .Where(m => SessionsLogic.MatchesFilter(m.CharacterName, _filter)).ToList();
                });
                // The signature lists each group's squad name ("~" for none), its pids and its
                // ghost names, then after "#" every squad with its primary name. For example,
                // squad Alpha running pids 101 and 102 with member Kel missing, plus one ungrouped
                // pid 300 and Alpha's primary Rin, gives "Alpha:101,102+Kel|~:300#Alpha:Rin" when
                // BuildGroups lists the groups in that order.
                var signature = string.Join("|", groups.Select(g =>
                        (g.SquadName ?? "~") + ":" + string.Join(",", g.Items.Select(i => i.Pid))
                        + (g.SquadName != null ? "+" + string.Join(",", ghostsOf[g.SquadName].Select(m => m.CharacterName)) : "")))
                    + "#" + string.Join(",", teams.Select(s => s.Name + ":" + s.PrimaryCharacterName));

                // Raised on every rebuild, because an entry without a positive pid changes
                // Entries.Count without changing the signature.
                Raise(nameof(HasRunning));
                Raise(nameof(HasNoRunning));

                if (force || signature != _signature)
                {
                    // Only a change of shape rebuilds the page: a card appearing or
                    // leaving, a squad changing, or a filter. A poll never reaches it, so
                    // nothing a card is displaying is repainted from underneath it. If a
                    // card's content needs to change in place, it has to be raised on the
                    // card, not by calling this.
                    _signature = signature;
                    // The existing cards are added again into fresh group view models; only the
                    // grouping objects are new.
                    Groups.Clear();
                    foreach (var group in groups)
                    {
                        var g = new SessionGroupViewModel(this, group.SquadName)
                        {
                            Title = group.SquadName ?? T("Sessions_NotInSquad", "Not in a squad"),
                        };
                        foreach (var c in group.Items) g.Cards.Add(c);
                        if (group.SquadName != null)
                        {
                            foreach (var m in ghostsOf[group.SquadName])
                                g.Ghosts.Add(new GhostRow(m.CharacterName, m.AccountName,
                                    T("Sessions_NotRunning", "Not running"))
                                { LaunchCmd = LaunchGhostCmd });
                            g.GhostsTitle = T("Sessions_GhostsTitle", "Not running");
                            g.RaiseGhosts();
                        }
                        Groups.Add(g);
                        // Pinned rows, and through RebuildPins the search rows, are built only for
                        // squad groups.
                        if (group.SquadName != null) RebuildPins(g);
                    }
                }

                // Everything that moves while the model holds still: the status readings,
                // the connected flags and the counts, all read from the card they belong to.
                RefreshLive();

                // The log tail is read again on every rebuild, whether or not the shape changed.
                RefreshActivity();
                Raise(nameof(NothingMatches));
            }
        }

        /// <summary>
        /// Everything that is read live from the model: the cards, the feed, the primary
        /// icons, the group headings and the count line.
        /// </summary>
        private void RefreshLive()
        {
            // One snapshot of the connected clients serves both the cards and the feed in this
            // pass.
            var liveClients = _cc.ConnectedClients;

            foreach (var c in _cards.Values)
            {
                // A card's health is the dashboard card for the very same entry object, matched by
                // reference; with no dashboard it is null.
                c.Health = _dash?.Cards
                    .FirstOrDefault(d => ReferenceEquals(d.Entry, c.Entry));
                // Same match as IsLinked, but it keeps the matched client; an entry without a
                // character gets null.
                c.Client = string.IsNullOrEmpty(c.Entry.Character) ? null : liveClients.FirstOrDefault(x =>
                    !x.Stale && string.Equals(x.Character, c.Entry.Character, StringComparison.OrdinalIgnoreCase));
                c.Refresh(true);
            }

            // Feed bookkeeping is only feed bookkeeping: a failure here must not stop
            // the countline and the primary-icon flip below.
            try { _feed.Observe(liveClients.Where(x => !x.Stale).ToList(), _cards.Count,
                    n => _cards.Values.Any(c => string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase))); }
            catch (Exception e) { CmdErrors.LogOnce("sessions-activity", e); }
            ShowFeed();
            Raise(nameof(NoHealthEvents));

            // A card is the primary icon for its own character, wherever it sits.
            var primaries = new HashSet<string>(
                _teams.Teams.Select(t => t.EffectivePrimary?.CharacterName ?? "")
                    .Where(n => n.Length > 0), StringComparer.OrdinalIgnoreCase);
            // Primaries are gathered from every squad, so a card shows the primary icon even when
            // it sits in another group or in none.
            foreach (var c in _cards.Values) c.SetPrimary(primaries.Contains(c.Name));

            // Each group says, in its own heading, how many of its characters are
            // running here and how many of those are reachable.
            foreach (var g in Groups) UpdateGroupText(g);

            {
                var count = _cards.Count;
                // The driving primary is the first squad primary, in squad order, whose name
                // matches a running card, ignoring case. With three cards and a running primary
                // Rin the line reads "3 running. You are driving Rin."; with no cards it is empty.
                var primary = _teams.Teams.Select(t => t.EffectivePrimary?.CharacterName)
                    .FirstOrDefault(n => !string.IsNullOrEmpty(n)
                                         && _cards.Values.Any(c => string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase)));
                CountLine = count == 0 ? ""
                    : T("Sessions_CountFmt", "{0} running.", count)
                    + (primary != null ? " " + T("Sessions_DrivingFmt", "You are driving {0}.", primary) : "");
                if (!_wasPrimaryKnown && primary != null) _wasPrimaryKnown = true;
            }
        }

        /// <summary>Counts, read every poll rather than when a signature moves.</summary>
        private void UpdateGroupText(SessionGroupViewModel g)
        {
            // For a squad group of four cards where three characters match live clients, the
            // heading reads "Squad, 4 running, 3 linked"; a solo group shows only the running
            // count.
            var total = g.Cards.Count;
            var linked = g.Cards.Count(c => IsLinked(c.Entry));
            g.CountLine = g.IsSquad
                ? T("Sessions_SquadCountFmt", "Squad, {0} running, {1} linked", total, linked)
                : T("Sessions_SoloCountFmt", "{0} running", total);

            // The Ticked target label counts only this group's ticked cards.
            var ticked = g.Cards.Count(c => c.Ticked);
            g.OthersLabel = T("Sessions_ToOthers", "Others");
            g.EveryoneLabel = T("Sessions_ToEveryone", "Everyone");
            g.TickedLabel = T("Sessions_ToTickedFmt", "Ticked ({0})", ticked);
        }

        private void UpdateTickCounts()
        {
            // Called from every card's TickedChanged, so one tick updates all group headings, not
            // only its own.
            foreach (var g in Groups) UpdateGroupText(g);
        }

        private string LabelOf(SquadCommand c) => T(c.KeyLabel, c.Label);
        private string HintOf(SquadCommand c) => T(c.KeyHint, c.Hint);

        private void RebuildPins(SessionGroupViewModel g)
        {
            var squad = g.SquadName == null ? null : _teams.FindTeam(g.SquadName);
            if (squad == null) return;
            // Pins are stored per squad as command ids and read fresh on each rebuild.
            var pinned = SessionsLogic.PinsOf(squad);
            g.Pinned.Clear();
            foreach (var id in pinned)
            {
                // A stored id that Find no longer knows is skipped here but still counted in the
                // pinned total below.
                var c = SessionsLogic.Find(id);
                if (c == null) continue;
                g.Pinned.Add(new CommandRow(c, LabelOf(c), HintOf(c), true)
                { SendCmd = SendCmd, PinCmd = PinCmd, PinLabel = T("Sessions_Unpin", "Unpin") });
            }
            g.PinnedCountText = T("Sessions_PinnedFmt", "{0} pinned", pinned.Count);
            // The search rows are rebuilt too, so their Pin or Unpin labels agree with the new pin
            // list.
            RebuildRows(g);
        }

        /// <summary>
        /// Rebuilds a squad group's search rows from its Query; a group with no squad, or with a
        /// squad that cannot be found, is left unchanged.
        /// </summary>
        public void RebuildRows(SessionGroupViewModel g)
        {
            var squad = g.SquadName == null ? null : _teams.FindTeam(g.SquadName);
            if (squad == null) return;
            var pinned = SessionsLogic.PinsOf(squad);
            g.Rows.Clear();
            foreach (var c in SessionsLogic.Search(g.Query, c => (LabelOf(c), HintOf(c))))
            {
                // Pin membership ignores the case of the command id.
                var isPinned = pinned.Contains(c.Id, StringComparer.OrdinalIgnoreCase);
                g.Rows.Add(new CommandRow(c, LabelOf(c), HintOf(c), isPinned)
                { SendCmd = SendCmd, PinCmd = PinCmd,
                  PinLabel = isPinned ? T("Sessions_Unpin", "Unpin") : T("Sessions_Pin", "Pin") });
            }
        }

        private SessionGroupViewModel? GroupOf(CommandRow r)
            => Groups.FirstOrDefault(g => g.Rows.Contains(r) || g.Pinned.Contains(r));

        private void Pin(CommandRow r)
        {
            var g = GroupOf(r);
            var squad = g?.SquadName == null ? null : _teams.FindTeam(g.SquadName);
            if (g == null || squad == null) return;
            // The toggle changes the squad in memory; if saving fails, the failure is logged once
            // and the pins are still redrawn from memory.
            SessionsLogic.TogglePin(squad, r.Command.Id);
            try { _teams.Save(); }
            catch (Exception e) { CmdErrors.LogOnce("sessions-pins", e); }
            RebuildPins(g);
        }

        private async Task SendAsync(CommandRow row)
        {
            var g = GroupOf(row);
            if (g == null) return;
            await SendFromAsync(g, row.Command);
        }

        public async Task SendFromAsync(SessionGroupViewModel g, SquadCommand cmd)
        {
            // The command popup is closed before resolving, even when nothing can be sent.
            g.PopupOpen = false;
            var chosen = g.Cards.ToList();
            // Resolve works from the group's target choice, all of its cards, their names and
            // ticks, and the squad primary's name, which is null for a group without a squad. It
            // returns either a plan or an outcome word.
            var (plan, outcome) = SessionsLogic.Resolve(cmd, g.To, chosen,
                c => c.Name, c => c.Ticked,
                g.SquadName == null ? null : PrimaryOf(g.SquadName));

            var title = LabelOf(cmd);
            if (plan == null)
            {
                // NoneTicked asks for a tick, NoPrimary says the squad's primary is not running,
                // and any other outcome says nobody in the group is running.
                var message = outcome switch
                {
                    "NoneTicked" => T("Sessions_NoneTicked", "Tick at least one character first."),
                    "NoPrimary" => T("Sessions_NoPrimaryFmt", "{0} has no primary running. Start it, or tick characters and send to Ticked.", g.Title),
                    _ => T("Sessions_NoRecipientsFmt", "Nobody in {0} is running.", g.Title),
                };
                DesktopLog.Default.Info("sessions", message);
                await _dialogs.AlertAsync(title, message, AlertLevel.Warning);
                return;
            }

            // The lines are sent on a worker thread through the control center's router, from the
            // plan's sender entry.
            var result = await Task.Run(() => _cc.Router.SendLines(plan.Sender.Entry, plan.Lines));
            // Others and Everyone report only how many recipients there are; any other target
            // lists the recipients by name.
            var who = g.To switch
            {
                SendTo.Others => T("Sessions_WhoOthersFmt", "{0} others", plan.Recipients.Count),
                SendTo.Everyone => T("Sessions_WhoEveryoneFmt", "{0} characters", plan.Recipients.Count),
                _ => string.Join(", ", plan.Recipients.Select(r => r.Name)),
            };

            if (result.AllOk)
            {
                var msg = T("Sessions_SentFmt", "You sent {0} to {1}.", title, who);
                DesktopLog.Default.Info("sessions", msg);
                _feed.Sent(title, who);
                ShowFeed();
            }
            else
            {
                // First failure, and only that one.
                var first = result.Items.FirstOrDefault(i => !i.Ok);
                // The reason is the first failed item's message, else the result's overall error,
                // else empty.
                var why = first?.Message ?? result.Error ?? "";
                var msg = T("Sessions_SendFailedFmt", "{0} was not delivered: {1}", title, why);
                DesktopLog.Default.Warn("sessions", msg);
                // The warning is logged first, so reading the log tail again lets the feed show
                // it; a success instead adds a Sent item to the feed directly.
                RefreshActivity();
                await _dialogs.AlertAsync(title, msg, AlertLevel.Warning);
            }
        }

        /// <summary>
        /// How strong the confirmation has to be. Extracted so the choice is testable
        /// without a dialog.
        /// </summary>
        public static ConfirmKind RelaunchKind(bool running)
            => running ? ConfirmKind.FarReaching : ConfirmKind.Normal;

        /// <summary>
        /// Closes a running client and launches it again into its squad. A ghost is not
        /// running, so that one is a plain launch with a wording that says so.
        /// </summary>
        private async Task RelaunchAsync(string character, bool running)
        {
            // With no squad operations or a blank name nothing happens, not even a confirmation.
            if (_ops == null || string.IsNullOrWhiteSpace(character)) return;
            var what = running
                ? T("Sessions_RelaunchConfirmFmt", "This closes the client and launches it again into its squad. The client is asked to camp first and is force-closed after a short wait.")
                : T("Sessions_LaunchGhostConfirmFmt", "It is launched into its squad.");
            if (!await _dialogs.ConfirmAsync(
                    running ? T("Sessions_RelaunchTitleQ", "Relaunch the character '{0}'?", character)
                            : T("Sessions_LaunchGhostTitleQ", "Launch the character '{0}'?", character),
                    what,
                    running ? T("Sessions_RelaunchAccept", "Relaunch character") : T("Sessions_LaunchGhostAccept", "Launch character"),
                    T("Common_Cancel", "Cancel"),
                    RelaunchKind(running))) return;
            // Runs only after the user confirms; the control center's refresh follows so the page
            // can pick up the relaunched client.
            await _ops.RelaunchAsync(character);
            await _cc.RefreshCmd.ExecuteAsync(null);
        }

        private async Task CloseSquadAsync(SessionGroupViewModel g)
        {
            // Only the group's own cards are closed; an empty group returns without asking.
            var running = g.Cards.Select(c => c.Entry).ToList();
            if (running.Count == 0) return;
            // The dialog's count comes from CloseCountOf, while the log line below counts every
            // entry passed in.
            if (!await _dialogs.ConfirmAsync(
                    T("Sessions_CloseSquadTitleQ", "Close squad?"),
                    T("Sessions_CloseSquadConfirmFmt", "Close the {0} running client(s) of {1}? Only marked GarteTro clients are closed.", _cc.CloseCountOf(running), g.Title)
                        + " " + T("Sessions_CloseGraceNote", "Each client is asked to camp first and is force-closed after a short wait."),
                    T("Sessions_CloseSquadTitle", "Close squad"),
                    T("Common_Cancel", "Cancel"),
                    ConfirmKind.FarReaching)) return;

            // Closing a whole squad cannot be undone, so it is logged.
            DesktopLog.Default.Info("sessions-diag",
                $"Closing {running.Count} client(s) of {g.Title}.");
            await _cc.CloseManyAsync(running);
        }

        /// <summary>Reads the tail of the log and folds it into the feed.</summary>
        public void RefreshActivity()
        {
            // The tail is read on the calling thread; only ingesting it and drawing are posted to
            // the UI dispatcher.
            var tail = _logTail().ToList();
            _ui.Post(delegate
            {
                _feed.IngestLog(tail);
                ShowFeed();
            });
        }

        /// <summary>
        /// Draws the feed only when something above what is shown has changed. A read
        /// that has nothing new is the common case and does no work.
        /// </summary>
        void ShowFeed()
        {
            var items = _feed.Items;
            var top = items.Count > 0 ? items[0] : null;
            // Nothing is redrawn when the top item is the same object, the count is unchanged and
            // Activity already holds that many lines.
            if (ReferenceEquals(top, _feedTop) && items.Count == _feedCount
                && Activity.Count == items.Count) return;
            _feedTop = top;
            _feedCount = items.Count;
            // A redraw replaces every line instead of inserting only the new ones.
            Activity.Clear();
            foreach (var it in items)
                Activity.Add(new ActivityLine(it.Time, it.Text, it.Bad));
            Raise(nameof(HasActivity));
            Raise(nameof(HasNoActivity));
        }

        /// <summary>
        /// Starts the live countline and per-card status.
        /// </summary>
        public void Start()
        {
            // The control center and the dashboard are each started with 2000; the squad view
            // model starts with no argument.
            _cc.Start(2000);
            _squad?.Start();
            _dash?.Start(2000);
        }

        public void Stop()
        {
            // Only passive watching is stopped here.
            _dash?.Stop();
        }
    }
}
