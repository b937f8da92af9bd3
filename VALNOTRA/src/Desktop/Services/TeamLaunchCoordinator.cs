using System.Collections.ObjectModel;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.MultiBox.Windows;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// UI-agnostic squad/team multi-launch: wires the injector + control protocol + window
/// mover + squad relay + layout engine into the proven <see cref="TeamLauncher"/> loop,
/// ON THE VALIDATED REMOTE PATH (per-character mem-shm; the old global mem-shm was
/// abandoned for per-character). A launch requires the vendored
/// <c>RemoteLink\YSRemoteLink.dll</c> + <c>ysrelay.exe</c> - surfaced via the file-existence
/// preflight instead of assuming a developer workstation layout.
/// </summary>
public sealed class TeamLaunchCoordinator
{
    private readonly IGameInjector _injector;
    private readonly Func<int, IPayloadControl> _controlFor;
    private readonly IGameProcessControl _procs;
    private readonly SquadRelayManager _relay;
    private readonly Func<string, bool>? _fileExists;
    private readonly LayoutStore? _layouts;
    private readonly IWindowStyler? _styler;
    private readonly Func<string, RuntimeGateResult>? _runtimeGate;

    /// <param name="styler">When set, the layout engine strips the borderless-fullscreen guide's client
    /// chrome (icon/caption/border) on each launch. Optional so existing constructions remain valid.</param>
    public TeamLaunchCoordinator(IGameInjector injector, Func<int, IPayloadControl> controlFor, IGameProcessControl procs, SquadRelayManager relay, PayloadFlagsService flags,
        IUiDispatcher? ui = null, Func<string, bool>? fileExists = null, Action<int>? sleep = null, Func<string, RuntimeGateResult>? runtimeGate = null,
        LayoutStore? layouts = null, IWindowStyler? styler = null)
    {
        _injector = injector; _controlFor = controlFor; _procs = procs;
        _relay = relay; _fileExists = fileExists; _layouts = layouts; _styler = styler;
        _runtimeGate = runtimeGate;        // x64 runtime gate injection seam (null by default)
        _ui = ui ?? InlineUiDispatcher.Instance;                     // GOTCHA: marshal UI writes via _ui, not BeginInvoke
        _sleep = sleep ?? System.Threading.Thread.Sleep;            // integration (non-test) default: real blocking pause
        _customSleep = sleep != null;                                // an injected sleep replaces the cancellable wait in Pause
        Rows = new ObservableCollection<LaunchRow>();
        LastLaunched = Array.Empty<LaunchedMember>();
    }

    /// <summary>Operator-message lookup. Null = English; the operator's language in the app.
    /// Lives on the coordinator so every warning / preflight / failure message is translated without
    /// changing the data models (they carry structured issues, not display text).</summary>
    public Func<string, string>? Text { get; set; }

    /// <summary>
    /// Reads Text on every call, so a change to Text takes effect at the next message.
    /// </summary>
    private string T(string key, string english, params object[] args)
        => LocFormat.Text(Text, key, english, args);

    /// <summary>Game exe preflight: the fourth required artefact. The launch can go green
    /// while the client is then missing its data folders, which is confusing after a clean
    /// "launched N/N". Returns null if present, otherwise the operator-facing blocker.</summary>
    public string? CheckGameExe(string exePath) => TeamLaunchValidator.GameExePreflight(exePath, _fileExists, Text);

    /// <summary>File-existence validation + preflight for the launch artefacts ONLY
    /// (game exe + payload dll + squad relay exe). Used by the harness/headless flow and by the
    /// orchestration view-model's pre-launch button gating: a path that does not
    /// exist is reported up-front as a blocking issue rather than discovered mid-launch when
    /// <c>CreateProcess</c> would fail.
    /// </summary>
    /// <remarks>
    /// Squad-agnostic: needs no team character set - a caller satisfies the "squad required"
    /// half by simply not calling this method when there is no plan. See also
    /// <see cref="CheckLaunchGates"/> for the plan-dependent runtime/already-running gates.
    /// </remarks>
    public List<TeamLaunchIssue> CheckLaunchFiles(string exePath, string dllPath)
        => TeamLaunchValidator.LaunchFileIssues(exePath, dllPath, _fileExists, null);

    /// <summary>
    /// Plan-dependent launch gates BEYOND the squad/file checks: the in-process .NET 10
    /// runtime preflight (<see cref="IRuntimeGate"/>) and the "already running" collision scan
    /// (<c>MarkedClients.FindAlreadyRunning</c>), reported as blocker issues. Like
    /// <see cref="CheckLaunchFiles"/> it is side-effect-free (process read + in-process CLR load
    /// only), usable by the harness's <c>Validate</c> and the pre-launch button gating. A faulted
    /// runtime check is NOT a blocker here (fail-open: the launch's own clear error is the backstop).
    /// </summary>
    public List<TeamLaunchIssue> CheckLaunchGates(IReadOnlyList<TeamLaunchItem> plan, string? dllPath)
    {
        var issues = new List<TeamLaunchIssue>();
        try
        {
            // A null or blank DLL path skips the runtime probe entirely and adds no issue here.
            if (_runtimeGate != null && !string.IsNullOrWhiteSpace(dllPath))
            {
                var rt = _runtimeGate(dllPath!);
                // A probe that faulted yields no issue even when Ok is false; only a definite
                // missing runtime blocks.
                if (!rt.Ok && !rt.CheckFaulted)
                    issues.Add(new(TeamLaunchIssueSeverity.Blocker, TeamLaunchIssueCode.RuntimeMissing, new[] { rt.Message },
                        T("Gate_RuntimeMissingFmt", ".NET 10 x64 runtime missing - {0}", rt.Message)));
            }
        }
        catch { /* gate is fail-open; a probe crash must not become a blocker */ }

        try
        {
            // Each collision becomes its own blocker, with the translated text as both argument
            // and message.
            foreach (var c in CheckAlreadyRunning(plan))
            {
                var m = c.MessageText(Text);
                issues.Add(new(TeamLaunchIssueSeverity.Blocker, TeamLaunchIssueCode.AlreadyRunning, new[] { m }, m));
            }
        }
        catch { /* fail-open - matches CheckAlreadyRunning's own contract */ }

        return issues;
    }

    /// <summary>
    /// Already-running collision scan: pack members that already have a visible marked
    /// client. The app shows a blocking prompt and Run deliberately filters these indices (NON-DEFAULT);
    /// direct <c>LaunchTeam</c>/headless callers use the same scan when their settings choose skip mode.
    /// </summary>
    public IReadOnlyList<RunningClientCollision> CheckAlreadyRunning(IReadOnlyList<TeamLaunchItem> plan)
        => MarkedClients.FindAlreadyRunning(_procs.ListEverQuest2(), plan);

    /// <summary>
    /// Per-client progress rows surfaced verbatim by the launch UI. Replaced (not
    /// mutated in place) at the top of each launch so a ListView bound to it shows one row per
    /// active character with its live stage.
    /// </summary>
    public ObservableCollection<LaunchRow> Rows { get; }

    private readonly IUiDispatcher _ui;

    // The pacing hook shared by the per-client launch and the post-launch watch. An injected sleep
    // (tests supply a no-op or recording one) is used as-is; otherwise Pause waits on the cancellation
    // handle so a Cancel wakes it instead of sitting out the remaining delay.
    private readonly Action<int> _sleep;
    private readonly bool _customSleep;

    private void Pause(int ms, CancellationToken ct)
    {
        // Zero, a negative value or an already-cancelled token returns at once without pausing.
        if (ms <= 0 || ct.IsCancellationRequested) return;
        // Cancellation is not observed inside an injected sleep; only the check above guards it.
        if (_customSleep) { _sleep(ms); return; }           // injected pause (tests record/no-op it)
        ct.WaitHandle.WaitOne(ms);                          // production: block, but wake on cancel
    }

    /// <summary>
    /// Per-unit outcome of the last <see cref="Run"/>: carries each launched
    /// process's CREDENTIALS so a caller can safely re-layout on later UI events without any
    /// protocol command. Empty until a launch has run.
    ///
    /// Populated for EVERY outcome, including one where the window move then failed: <see cref="Run"/>'s
    /// post-launch lookup is deliberately non-fatal, so re-layout can still be that recovery route
    /// once the game opens the client's position file. The caller's own null-window guard still stops
    /// a set that genuinely could not be placed.
    /// </summary>
    public IReadOnlyList<LaunchedMember> LastLaunched { get; private set; }

    /// <summary>
    /// Runs a full team launch and returns its <see cref="TeamLaunchReport"/>. Lifted verbatim
    /// from the App.LaunchTeamBtn_Click proven loop: ensure relay ->
    /// resolve layout -> per-character launch (inject -> lease -> credentials -> relay assign) ->
    /// LayoutEngine.PlaceAll -> wait for each logged-in client to reach a populated world.
    /// </summary>
    /// <param name="team">The squad being launched.</param>
    /// <param name="plan">One item per active character, with its credentials.</param>
    /// <param name="s">Paths, screen geometry, pacing and in-world budget for this run.</param>
    /// <param name="mover">Inject the UI's window mover.</param>
    /// <param name="resolveWindow">Returns the launched process's window handle (0 if none).</param>
    /// <param name="progress">Optional UI log callback; every line is credential-scrubbed first.</param>
    /// <param name="ct">Cancellation token: checked BETWEEN characters and during the in-world wait,
    /// so a Cancel click skips the not-yet-launched characters and ends the wait instead of burning the
    /// remaining timeout.</param>
    /// <param name="singleCharacter">The character's name on the single-character launch path, else null.</param>
    /// <remarks>
    /// Blocking (pauses between steps and during the in-world wait), so it is always invoked off the
    /// UI thread - see <see cref="RunAsync"/>.
    /// </remarks>
    public TeamLaunchReport Run(Team team, IReadOnlyList<TeamLaunchItem> plan, TeamLaunchSettings s, IWindowMover mover,
        Func<TeamMemberLaunchResult, IntPtr> resolveWindow, Action<string>? progress = null, System.Threading.CancellationToken ct = default,
        string? singleCharacter = null)
    {
        // Every password is registered before the first log line. Each log line, the fatal message
        // and the summary then pass through a redactor that already holds them.
        var redactor = new Redactor();
        foreach (var it in plan) redactor.Register(it.Password);                  // scrub credentials from all log output
        void log(string line) => progress?.Invoke(redactor.Scrub(line));

        // Translated operator messages; falls back to English. Captured once for the whole run.
        Func<string, string> lookup = Text;

        // preflight: publish one row per active character up-front so a UI ListView bound
        // to Rows shows the whole roster at Pending before the first process is touched.
        var rows = plan.Select(it => new LaunchRow
        {
            Index = it.Index, Account = it.AccountLabel, Character = it.CharacterName, Server = it.Server,
            Stage = LaunchStage.Pending, Text = lookup,
        }).ToList();
        // Clear and refill happen in one posted action, so the bound list switches rosters in a
        // single UI step. Later rows[item.Index] lookups assume each item's Index equals its
        // position in plan; otherwise the wrong row is painted or the index is out of range.
        _ui.Post(() => { Rows.Clear(); foreach (var r in rows) Rows.Add(r); });

        // A Cancel pressed before the run got going ends it here, before any client is touched.
        // Later cancels are checked between characters and during the in-world wait.
        if (ct.IsCancellationRequested)
        {
            foreach (var r in rows)
                _ui.Post(() => { r.Stage = LaunchStage.Cancelled; r.Message = T("Launch_RowCancelledBefore", "cancelled before launch"); });
            LastLaunched = Array.Empty<LaunchedMember>();
            log(T("Launch_LogCancelledBefore", "launch cancelled before any client was started"));
            // Launched and InWorld stay 0; Total still reports the full plan.
            return new TeamLaunchReport { Team = team.Name, SingleCharacter = singleCharacter, Cancelled = true, Total = plan.Count, Kind = LaunchReportKind.CancelledBeforeStart };
        }

        TeamLaunchReport fail(string msg, IReadOnlyList<string>? warningTexts = null, IReadOnlyList<TeamLaunchIssue>? issues = null)
        {
            // Only rows still Pending are marked failed; every call to fail happens before any
            // client has been started.
            foreach (var r in rows.Where(r => r.Stage == LaunchStage.Pending))
                _ui.Post(() => { r.Stage = LaunchStage.Failed; r.Message = T("Launch_RowNotLaunched", "not launched"); });
            // FatalError is scrubbed like the log lines, and the warnings gathered so far travel
            // with it.
            return new TeamLaunchReport { Team = team.Name, SingleCharacter = singleCharacter, FatalError = redactor.Scrub(msg), Warnings = warningTexts ?? Array.Empty<string>(), WarningIssues = issues ?? Array.Empty<TeamLaunchIssue>(), Total = plan.Count, Kind = LaunchReportKind.Aborted };
        }
        var warnings = new List<string>();
        var warningIssues = new List<TeamLaunchIssue>();
        // Text and issue are added together so the two lists keep the same length and order, which
        // WarningTexts relies on to translate.
        void warn(TeamLaunchIssue issue) { warnings.Add(issue.Message); warningIssues.Add(issue); log(T("Launch_WarnFmt", "WARN: {0}", issue.Text(lookup))); }

        // preflight (structured): the single source of truth is TeamLaunchValidator.Check, which both
        // squad teams and detached packs share; this caller only decides how to SURFACE each issue
        // and whether a blocker ends the run.
        var teamIssues = TeamLaunchValidator.Check(team, plan);
        var blocker = teamIssues.FirstOrDefault(i => i.IsBlocker);
        // A blocker aborts before the team's warnings are recorded, so the aborted report carries
        // none of them.
        if (blocker != null) return fail(blocker.Text(lookup));                    // empty team OR squad member missing/disabled
        // The warnings are kept both as text and as typed issues: WarningTexts() renders the issues in
        // the operator's language, and the stored text is the fallback when they do not line up.
        foreach (var issue in teamIssues)
        {
            warnings.Add(issue.Message);
            warningIssues.Add(issue);
        }
        var fatal = TeamLaunchValidator.Preflight(s.ExePath, s.DllPath, _fileExists, lookup);
        // From here on, aborts carry the team warnings collected above.
        if (fatal != null) return fail(fatal, warnings, warningIssues);

        // x64 .NET 10 runtime hard gate: an x86 host machine-hangs.
        // A crashed runtime check only warns, matching the existing preflight convention.
        if (_runtimeGate != null)
        {
            var rt = _runtimeGate(s.DllPath);
            if (!rt.Ok) return fail(T("Gate_RuntimeMissingFmt", ".NET 10 x64 runtime missing - {0}", rt.Message), warnings, warningIssues);
            // A faulted check is only logged; it is not added to the report's warnings.
            if (rt.CheckFaulted) log(T("Launch_WarnFmt", "WARN: {0}", rt.Summary));
        }

        // Already-running collision scan: a running marked client for one of this pack's EXACT
        // name+server members is left ALONE and SKIPPED - never a second copy (that is how an
        // identical name yielded the engine's '(0:0)' mailbox failure). The app presents the same scan and
        // requires Restart on the NON-DEFAULT filter. Direct callers choose skip/fail-fast here.
        var running = CheckAlreadyRunning(plan);
        // Without skip mode, only the first collision is named in the fatal message.
        if (running.Count > 0 && !s.SkipAlreadyRunning) return fail(running[0].MessageText(lookup), warnings, warningIssues);
        // ToDictionary throws if two collisions share an item Index. An empty dictionary means
        // nothing is skipped.
        var skipByIndex = running.ToDictionary(c => c.Item.Index, c => c.Pid);   // filter + per-row pid source

        var relayStatus = _relay.EnsureForLaunch();
        // A disabled relay produces neither a warning nor a hosting line.
        if (relayStatus.Enabled && !relayStatus.Hosting)
        {
            warn(new TeamLaunchIssue(TeamLaunchIssueSeverity.Warning, TeamLaunchIssueCode.RelayHostFailed,
                new[] { relayStatus.Error ?? "" },
                $"squad relay failed to host ({relayStatus.Error}); clients will run single-box (NOT linked)"));
        }
        else if (relayStatus.Healthy)
            log(T("Launch_LogRelayHostingFmt", "squad relay: hosting '{0}'", relayStatus.PipeName));

        SavedLayout? layout = null;
        // The layout is looked up only when the run asks for it and the team names one; otherwise
        // layout stays null. With no layout store, the name resolves to null before LayoutIssue
        // judges it.
        if (s.ApplyLayout && !string.IsNullOrWhiteSpace(team.LayoutName))
        {
            layout = _layouts?.FindLayout(team.LayoutName);
            var layoutIssue = TeamLaunchValidator.LayoutIssue(team, layout);
            if (layoutIssue != null) warn(layoutIssue);
        }

        var liveLauncher = new LiveTeamMemberLauncher(_injector, _controlFor, s.ExePath, s.DllPath, redactor, _sleep, log, lookup)
            { Phase = (item, stage) => { var r = rows[item.Index]; _ui.Post(() => r.Stage = stage); } };

        // The token also short-circuits inside the launcher, so a Cancel stops the pause between
        // launches and skips everything not yet brought up.
        var progressLauncher = new ProgressLauncher(liveLauncher, rows, _ui, ct, lookup, skipByIndex);
        // After Cancel, the window lookup returns zero instead of calling resolveWindow, so no
        // further window is searched for.
        var outcome = TeamLauncher.LaunchTeam(team, plan, progressLauncher, mover, r => ct.IsCancellationRequested ? IntPtr.Zero : resolveWindow(r),
            s.ScreenWidth, s.ScreenHeight, s.OffsetX, s.OffsetY, layout, _styler, s.InterLaunchDelayMs, ms => Pause(ms, ct), log,
            lookup);
        // Set before the in-world wait, so it holds the launch results even if the wait is
        // cancelled.
        LastLaunched = liveLauncher.Launched;

        // Spawn does not imply world/playable ready. Wait for the real client to reach
        // a populated world - but only among the chars the launcher ACTUALLY logged in (a char that
        // failed to even launch was never leased, so it just reports Not-In-World).
        var loggedMembers = liveLauncher.Launched.Where(m => m.LoginSent).ToList();
        // Filled only from the waiter callback, which runs on this thread, so it needs no lock.
        var done = new HashSet<int>();

        if (!ct.IsCancellationRequested)
        {
            // row is a per-member local, so each posted closure updates its own row.
            foreach (var m in loggedMembers) { var row = rows[m.Item.Index]; _ui.Post(() => row.Stage = LaunchStage.WaitingInWorld); }
            log(T("Launch_LogWaitingFmt", "waiting up to {0}s for {1} member(s) to reach a populated world...", s.InWorldTimeoutSec, loggedMembers.Count));
        }
        // Example: a 120 s budget is 120000 ms. Values above 2,147,483 seconds overflow int.
        int inWorldMs = s.InWorldTimeoutSec * 1000;
        // A zero or negative setting also disables the slow flag.
        int slowMs = s.SlowAfterSec > 0 ? s.SlowAfterSec * 1000 : 0;   // 0: no explicit slow threshold configured

        // The waiter reports each member's state on this (background) thread; row writes still go
        // through _ui.Post. A member that has not reached a world yet only gets its zone/level/elapsed
        // and slow flag refreshed - it is not marked failed while the wait is still running.
        if (loggedMembers.Count > 0 && !ct.IsCancellationRequested)
            TeamWorldWaiter.WaitAll(loggedMembers, inWorldMs, s.StepMs, ms => Pause(ms, ct),
                () => ct.IsCancellationRequested, slowMs, st =>
                {
                    var row = rows[st.Member.Item.Index];
                    if (st.Populated)
                    {
                        done.Add(st.Member.Item.Index);
                        // Values are copied to locals so the posted closure does not read st after
                        // the callback returns.
                        string zone = st.Zone ?? "";
                        int level = st.Level;
                        // Integer division truncates: 2999 ms shows as 2 s.
                        int elapsedSec = st.ElapsedMs / 1000;
                        _ui.Post(() => { row.Zone = zone; row.Level = level; row.ElapsedSec = elapsedSec; row.IsSlow = false; row.Message = ""; row.Stage = LaunchStage.InWorld; });
                    }
                    else
                    {
                        string zone = st.Zone ?? "";
                        int level = st.Level;
                        int elapsedSec = st.ElapsedMs / 1000;
                        bool slow = st.Slow;
                        string msg = slow ? T("Launch_RowSlowFmt", "slow: still loading after {0} s (squad budget {1} s)", elapsedSec, s.InWorldTimeoutSec) : "";
                        _ui.Post(() => { row.Zone = zone; row.Level = level; row.ElapsedSec = elapsedSec; row.IsSlow = slow; row.Message = msg; });
                    }
                });

        // Members that never reached a world: on cancel they are left running, otherwise they are
        // marked as failed after the squad budget. No client is killed here.
        bool cancelled = ct.IsCancellationRequested;
        // cancelled was sampled once above, so every leftover member gets the same verdict even if
        // Cancel arrives during this loop.
        foreach (var m in loggedMembers.Where(m => !done.Contains(m.Item.Index)))
        {
            var row = rows[m.Item.Index];
            if (cancelled)
                _ui.Post(() => { row.Stage = LaunchStage.Cancelled; row.IsSlow = false; row.Message = T("Launch_RowCancelledRunning", "launch cancelled; client left running"); });
            else
                _ui.Post(() =>
                {
                    row.Stage = LaunchStage.Failed; row.IsSlow = false;
                    row.Message = T("Launch_RowNeverInWorld", "login sent but never reached a populated world") + " "
                                  + T("Launch_RowAfterBudgetFmt", "(after the {0} s squad budget)", s.InWorldTimeoutSec);
                });
        }

        // give the relay a short moment to see the launched clients connect
        if (!cancelled && relayStatus.Healthy && liveLauncher.Launched.Count > 0)
            _relay.WaitForClients(liveLauncher.Launched.Count, TimeSpan.FromSeconds(5));

        // ProgressLauncher returns Success = false for both kinds of skip, so LaunchTeam counts
        // them as failures; they are taken back out here. Example: 4 failed, 2 cancelled and 1
        // already running gives 1 failed. The result is clamped at 0 in the report.
        int failed = outcome.Failed - progressLauncher.Skipped - progressLauncher.SkippedAlready;
        // Already-running clients count as both launched and in world. Relay is read fresh from
        // the manager, not from the status taken at the start of the run.
        var report = new TeamLaunchReport
        {
            Team = team.Name,
            SingleCharacter = singleCharacter,
            Warnings = warnings,
            WarningIssues = warningIssues,
            Relay = _relay.Status,
            Kind = LaunchReportKind.Run,
            Launched = outcome.Launched + skipByIndex.Count,
            InWorld = done.Count + skipByIndex.Count,
            Total = plan.Count,
            Cancelled = cancelled,
            Failed = failed > 0 ? failed : 0,
            NotStarted = progressLauncher.Skipped,
            LeftRunning = liveLauncher.Launched.Count,
            AlreadyRunning = skipByIndex.Count
        };
        // Logged through log, so the summary is scrubbed like every other line.
        log(report.SummaryText(lookup));
        return report;
    }

    /// <summary>
    /// Off-UI-thread entry for the app. Run blocks for the whole batch (pacing sleeps plus the in-world
    /// wait, multi-minute when a character is slow), so a UI caller must not invoke it directly or its
    /// message pump - log pumping and the Cancel button with it - is frozen for that whole time. This
    /// runs the same Run on the thread pool; _ui is captured at construction, so every Post it makes
    /// resolves to the right place.
    /// </summary>
    public System.Threading.Tasks.Task<TeamLaunchReport> RunAsync(Team team, IReadOnlyList<TeamLaunchItem> plan, TeamLaunchSettings s,
        IWindowMover mover, Func<TeamMemberLaunchResult, IntPtr> resolveWindow, Action<string>? progress = null,
        System.Threading.CancellationToken ct = default, string? singleCharacter = null)
        => System.Threading.Tasks.Task.Run(() => Run(team, plan, s, mover, resolveWindow, progress, ct, singleCharacter));

    /// <summary>Wraps the live launcher: paints each row's stage, skips members that are already
    /// running and, after a cancel, members not yet started.</summary>
    private sealed class ProgressLauncher : ITeamMemberLauncher
    {
        private readonly ITeamMemberLauncher _inner;
        private readonly List<LaunchRow> _rows;
        private readonly IUiDispatcher _ui;
        private readonly CancellationToken _ct;
        private readonly Func<string, string> _text;

        // Already-running pids by plan index: these members are skipped, not failed.
        private readonly IReadOnlyDictionary<int, int> _alreadyRunningPidByIndex;

        public ProgressLauncher(ITeamMemberLauncher inner, List<LaunchRow> rows, IUiDispatcher ui,
                                CancellationToken ct, Func<string, string> text, IReadOnlyDictionary<int, int> alreadyRunningPidByIndex)
        {
            _inner = inner; _rows = rows; _ui = ui; _ct = ct; _text = text;
            _alreadyRunningPidByIndex = alreadyRunningPidByIndex;
        }

        // UI-thread writes only via _ui.Post.
        public int Skipped { get; private set; }

        public int SkippedAlready { get; private set; }

        public TeamMemberLaunchResult Launch(TeamLaunchItem item)
        {
            // Indexes rows by item.Index, the same position rule as in Run.
            var row = _rows[item.Index];
            // Skip, not failure: a pack member already running is left alone and reported as skipped.
            if (_alreadyRunningPidByIndex.TryGetValue(item.Index, out int runningPid))
            {
                SkippedAlready++;
                _ui.Post(() => { row.Stage = LaunchStage.Skipped; row.Pid = runningPid; row.Message = LocFormat.Text(_text, "Launch_RowAlreadyRunningFmt", "already running (pid {0}); skipped", runningPid); });
                return new TeamMemberLaunchResult { Item = item, Success = false, Pid = runningPid, Message = LocFormat.Text(_text, "Launch_RowAlreadyRunningShort", "already running; skipped") };
            }
            // Cancel is checked only after the already-running test, so a running client is
            // counted as AlreadyRunning, never NotStarted, and the two counts stay exclusive.
            if (_ct.IsCancellationRequested)
            {
                Skipped++;
                _ui.Post(() => { row.Stage = LaunchStage.Cancelled; row.Message = LocFormat.Text(_text, "Launch_RowCancelledBefore", "cancelled before launch"); });
                // Reported as unsuccessful so LaunchTeam moves on; Run subtracts Skipped back out
                // of the failure count.
                return new TeamMemberLaunchResult { Item = item, Success = false, Pid = 0, Message = LocFormat.Text(_text, "Launch_RowCancelledShort", "cancelled") };
            }

            // Posted before the blocking inner launch, so the row shows Launching while it runs.
            _ui.Post(() => row.Stage = LaunchStage.Launching);
            var r = _inner.Launch(item);
            _ui.Post(() =>
            {
                // The pid is shown even for a failed launch, whatever the inner launcher returned.
                row.Pid = r.Pid;
                if (r.Success) { row.Stage = LaunchStage.LoggingIn; row.Message = r.Message; }
                else { row.Stage = LaunchStage.Failed; row.Message = r.Message; }
            });
            return r;
        }
    }
}
