using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VALNOTRA.Bradetro;
using VALNOTRA.Bradetro.Encounter;
using VALNOTRA.Bradetro.Ic;
using VALNOTRA.Scripting.Runtime;

namespace VALNOTRA.Payload;

/// <summary>
/// Payload-side host for the XML encounter engine. It loads encounter files, handles
/// the <c>huanic</c> console command, runs a low-rate pump timer and runs XML zone
/// files on a background thread.
///
/// <para><b>Threading and safety</b>: <see cref="PumpOnce"/> swallows every exception,
/// so a failure inside the engine cannot kill the timer thread.</para>
/// </summary>
public sealed class BradetroIcHost : IDisposable, IBradetroIcRunControl
{
    /// <summary>The command name this host answers to.</summary>
    public const string CommandName = "huanic";

    /// <summary>
    /// The long-held run options. Each run works on a copy built by
    /// <see cref="BuildRunOptions"/>.
    /// </summary>
    public IDictionary<string, string> RunOptions { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public BradetroIcHost(
        VALNOTRA.Bradetro.BradetroExtension bradetro,
        LiveEncounterContext context,
        LiveIcSink sink,
        Action<string> log = null)
    {
        _bradetro = bradetro ?? throw new ArgumentNullException(nameof(bradetro));
        Context = context ?? throw new ArgumentNullException(nameof(context));
        Sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _log = log ?? (_ => { });

        // Compose rather than replace the sink's cancel check, so a zone stop
        // cancels as well as whatever cancel check was already wired.
        var prior = Sink.CancelRequested;
        Sink.CancelRequested = () => _zoneStop || (prior?.Invoke() ?? false);
    }

    /// <summary>
    /// The instance settings service. Null leaves the pre-cast defaults out of the
    /// run options.
    /// </summary>
    public IcDefaultsApp Defaults { get; set; }

    /// <summary>The nearest-stranger scan handed to each run's safety watch.</summary>
    public Func<int, string> StrangerScan { get; set; }

    /// <summary>The camp command sender handed to each run's safety watch.</summary>
    public Action<string> CampCommand { get; set; }

    /// <summary>
    /// The run monitor: what this host starts a run with and hears back when it
    /// ends. Null means the runs are not recorded.
    /// </summary>
    public BradetroIcRunMonitor Monitor { get; set; }
    /// <summary>Handed each run's alerts (id, text): a wipe, a run given up after its wipes.</summary>
    public Action<string, string> Alert { get; set; }

    /// <summary>
    /// The <c>huanic</c> library commands' backend. Null until the payload host wires it.
    /// </summary>
    public BradetroIcAppCommands App { get; set; }

    /// <summary>
    /// Why this file must not run right now (in the world, out of combat), or null
    /// when it may.
    /// </summary>
    public string RefuseReason()
    {
        var gate = ActionGate;
        if (gate != null)
        {
            bool world;
            try { world = gate(); } catch { world = false; }
            if (!world) return "not in the world or zoning";
        }
        try { if (Sink.InCombat?.Invoke() == true) return "in combat"; } catch { }
        return null;
    }

    /// <summary>The encounter lifecycle state.</summary>
    public LiveEncounterContext Context { get; }

    /// <summary>The IC sink that encounters and zone runs act through.</summary>
    public LiveIcSink Sink { get; }

    /// <summary>Base directory for resolving relative encounter file paths.</summary>
    public string BaseDirectory { get; set; }

    /// <summary>The last XML zone run result (null until a run).</summary>
    public IcRunResult LastZoneResult { get; private set; }

    /// <summary>True while an XML zone run is in progress.</summary>
    public bool ZoneRunning
    {
        get { lock (_gate) return _zoneThread != null && _zoneThread.IsAlive; }
    }

    /// <summary>True while an encounter pump timer is active.</summary>
    public bool PumpActive { get { lock (_gate) return _pumpTimer != null; } }

    /// <summary>The step id the live zone run is executing, or null when none.</summary>
    public string ZoneCurrentStep { get { lock (_gate) return _zone?.CurrentStep; } }

    /// <summary>
    /// The state the side overlay reads each poll: in-world flag, running flag,
    /// current step, last outcome and the step counters, serialized as JSON.
    /// Read-only with respect to zone state. Null when it cannot be built.
    /// </summary>
    public string StatusJson()
    {
        try
        {
            var inWorld = true;
            var gate = ActionGate;
            if (gate != null)
            {
                try { inWorld = gate(); } catch { inWorld = false; }
            }
            var running = ZoneRunning;
            var result = LastZoneResult;
            var state = new Dictionary<string, object>
            {
                ["inWorld"] = inWorld,
                ["zoneRunning"] = running,
                ["pumpActive"] = PumpActive,
                ["encounterLoaded"] = Context.Engine != null,
                ["lastState"] = (result?.State ?? IcRunState.Idle).ToString(),
                ["run"] = result?.StepsRun ?? 0,
                ["skip"] = result?.StepsSkipped ?? 0,
                ["nyl"] = result?.StepsNotImplemented ?? 0,
                ["step"] = running ? (ZoneCurrentStep ?? string.Empty) : string.Empty,
                ["message"] = result?.LastMessage ?? string.Empty,
            };
            return JsonSerializer.Serialize(state);
        }
        catch { return null; }
    }

    /// <summary>Parse + load an encounter document from memory.</summary>
    public bool LoadEncounter(string json, string label)
    {
        var file = EncounterParser.Parse(json, label);
        foreach (var warning in file.Validation.Warnings)
            _log($"[huanic] {label}: warning: {warning}");

        if (!file.Validation.Ok)
        {
            foreach (var error in file.Validation.Errors)
                _log($"[huanic] {label}: error: {error}");
            return false;
        }

        _bradetro.LoadEncounter(file, Context, Sink);
        if (Context.Engine == null)
        {
            _log($"[huanic] {label}: encounter engine not created");
            return false;
        }

        _log($"[huanic] encounter loaded: {label} ({file.Rules.Count} rule(s))");
        return true;
    }

    /// <summary>Load an encounter JSON file from disk.</summary>
    public bool LoadEncounterFile(string path)
    {
        var full = Resolve(path);
        if (full == null || !File.Exists(full))
        {
            _log($"[huanic] encounter file not found: {path}");
            return false;
        }

        string json;
        try { json = File.ReadAllText(full); }
        catch (Exception ex)
        {
            _log($"[huanic] cannot read {full}: {ex.Message}");
            return false;
        }

        return LoadEncounter(json, full);
    }

    /// <summary>
    /// World-action gate: when set and it returns false, <see cref="PumpOnce"/> pumps
    /// NOTHING and counts the skipped pump. Null (the default) keeps the
    /// always-pump behaviour.
    /// </summary>
    public Func<bool> ActionGate { get; set; }

    /// <summary>Pumps skipped because the action gate refused.</summary>
    public long GatedPumps => Interlocked.Read(ref _gatedPumps);

    /// <summary>One encounter pump cycle. Swallows everything - state must never die.</summary>
    public EncounterPumpResult PumpOnce()
    {
        var engine = Context.Engine;
        if (engine == null) return null;

        var gate = ActionGate;
        if (gate != null)
        {
            bool allowed;
            try { allowed = gate(); } catch { allowed = false; }
            if (!allowed) { Interlocked.Increment(ref _gatedPumps); return null; }
        }

        if (Interlocked.Exchange(ref _pumping, 1) == 1) return null; // re-entrancy guard
        try
        {
            var result = engine.Pump();
            if (result != null && result.RulesFired > 0)
                _log($"[huanic] encounter fired: {string.Join(", ", result.Fired)} (actions={result.ActionsEmitted})");
            return result;
        }
        catch (Exception ex)
        {
            _log($"[huanic] pump EX {ex.GetType().Name}: {ex.Message}");
            return null;
        }
        finally { Volatile.Write(ref _pumping, 0); }
    }

    /// <summary>Start the background pump timer (default 250 ms, at least 50 ms), replacing any running one.</summary>
    public void StartPump(int intervalMs = 250)
    {
        var ms = Math.Max(50, intervalMs);
        lock (_gate)
        {
            _pumpTimer?.Dispose();
            _pumpTimer = new Timer(_ => PumpOnce(), null, ms, ms);
        }
    }

    /// <summary>Stop the pump timer.</summary>
    public void StopPump()
    {
        lock (_gate)
        {
            _pumpTimer?.Dispose();
            _pumpTimer = null;
        }
    }

    /// <summary>
    /// The logged-in character's name, read by the host wiring ("{{me}}" placeholder).
    /// Default null reads as "no character name", so a zone file that uses {{me}}
    /// refuses.
    /// </summary>
    public Func<string> CharacterName { get; set; }

    private static readonly Regex MeToken = new Regex(@"\{\{\s*me\s*\}\}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Builds the run options for ONE run: a COPY of the long-held options with the
    /// pre-cast defaults from the settings service read fresh, and <c>{{me}}</c> from
    /// the character live. Returns null with <paramref name="refuse"/> set (the reason)
    /// when the file uses {{me}} but the name is unreadable - fail, never a guess.
    /// </summary>
    internal Dictionary<string, string> BuildRunOptions(string json, out string refuse)
    {
        refuse = null;
        var ro = new Dictionary<string, string>(RunOptions, StringComparer.OrdinalIgnoreCase);

        string name = null;
        try { name = CharacterName?.Invoke(); }
        catch { name = null; }

        // Pre-cast defaults from the settings service, read per run; left out when
        // the service is not wired.
        try
        {
            if (Defaults != null)
            {
                var s = Defaults.Get();
                ro["auto_loot"] = s.AutoLoot ? "true" : "false";
                ro["precast_named"] = s.PrecastNamed ? "true" : "false";
                ro["precast_wait_s"] = s.PrecastWaitS.ToString(System.Globalization.CultureInfo.InvariantCulture);
                ro["call_gh"] = s.CallGuildHall ? "true" : "false";
                ro["check_group"] = s.CheckGroup ? "true" : "false";
            }
        }
        catch (Exception ex)
        {
            _log($"[huanic] precast option unreadable ({ex.Message}) - using the session value");
        }
        if (!string.IsNullOrWhiteSpace(name))
            ro["me"] = name.Trim();
        else if (json != null && MeToken.IsMatch(json))
        {
            refuse = "the file uses {{me}} but the character name cannot be read";
            return null;
        }
        return ro;
    }

    /// <summary>The behaviour safety watch for one run, settings read per run.</summary>
    private IcSafetyWatch NewSafetyWatch()
    {
        var watch = new IcSafetyWatch { NearestStranger = StrangerScan, CampCommand = CampCommand };
        try { watch.Configure(Defaults?.Get()); }
        catch (Exception ex) { _log($"[huanic] safety settings unreadable ({ex.Message}) - rules off"); }
        return watch;
    }

    /// <summary>
    /// Run an XML zone file through the IC engine. Blocking. Resets the session sink
    /// state first so a repeated run starts from a clean state.
    /// </summary>
    public IcRunResult RunZone(string json, string label)
    {
        var file = IcParser.Parse(json, label);
        foreach (var warning in file.Validation.Warnings)
            _log($"[huanic] {label}: warning: {warning}");
        foreach (var error in file.Validation.Errors)
            _log($"[huanic] {label}: error: {error}");

        // A control ingredient either has its value or the run fails.
        var runOptions = BuildRunOptions(json, out var refuseReason);
        if (runOptions == null)
        {
            var refused = new IcRunResult { State = IcRunState.Failed, LastMessage = refuseReason };
            LastZoneResult = refused;
            _log($"[huanic] zone '{file.FullName}' refused: {refuseReason}");
            return refused;
        }

        var mon = Monitor;
        // Start each run from a CLEAN sink state: residual flags from a refused,
        // aborted or stopped run must NOT change the next run's outcome.
        Sink.ResetRunState();

        // Sighting record: the file's named are noted before the run.
        try { Sink.NoteRunNamed(file); }
        catch (Exception ex) { _log($"[huanic] sighting record: the file's named could not be read ({ex.GetType().Name}: {ex.Message}); the run starts without them (#4205)"); }

        // The zone's shore anchors, off-mesh drop permission and zone name for this run.
        var shoreAnchors = LiveIcSink.ShoreAnchorsOf(file);
        Sink.ShoreAnchors = () => shoreAnchors;
        Sink.OffMeshDropAllowed = file.OffMeshDrop;
        Sink.RunZoneName = () => string.IsNullOrWhiteSpace(file.ZoneShortName) ? file.Zone : file.ZoneShortName;
        var guard = new BradetroIcZoneGuard(file, Sink, Sink, mon, StopZone, _log)
        {
            // A stop or a pending skip leaves a wait; only a stop ends the run.
            Cancelled = () => _zoneStop || (mon?.SkipPending ?? false),
            StopRequested = () => _zoneStop,
        };
        var engine = new IcEngine(file, mon == null ? guard : mon.Wrap(guard, () => _zoneStop), runOptions: runOptions, log: _log)
        {
            // Positions over the live world.
            ActorQuery = Sink,
            // The leader's own result per run.
            ResultSource = Sink,
            // Chained files are loaded relative to this run's file.
            RunJsonLoader = path => LoadChained(path, label),
            Manual = mon,
            GroupWatch = GroupWatch,
            LeaderInCombat = () => Sink.InCombat?.Invoke() ?? false,
            // In-zone safety rules, settings read per run.
            Safety = NewSafetyWatch(),
            // In-run wipe recovery, when the sink can move.
            WipeRecovery = NewWipeRecovery(Sink),
            GatherBeforeNamed = true,
            Alert = Alert,
            // A named block's end releases the group camp.
            NamedBlockEnded = n => Sink.ReleaseGroupCamp($"the block of '{n}' ended"),
            // Call the group to the guild hall when the settings (or the run options)
            // ask for it.
            CallToGuildHall = stop =>
            {
                bool on;
                try { on = Defaults != null ? Defaults.Get().CallGuildHall : (runOptions != null && runOptions.TryGetValue("call_gh", out var cg) && cg == "true"); }
                catch { on = runOptions != null && runOptions.TryGetValue("call_gh", out var cg) && cg == "true"; }
                return on ? Sink.CallGroupToGuildHall(stop) : null;
            },
        };
        Sink.RunOption = k => (runOptions != null && runOptions.TryGetValue(k, out var v)) ? v : null;
        // The group watch's death check runs on this command thread.
        Sink.DeathCheck = GroupWatch == null ? null : GroupWatch.DeathReason;
        Sink.DeathCheckThread = Environment.CurrentManagedThreadId;
        lock (_gate) _zone = engine;
        mon?.BeginRun(label, null, file.FullName, BradetroIcRunHistory.NamedOf(file));
        // The instance settings apply for the run.
        Defaults?.Begin();
        try { Defaults?.ArmFollow(); } catch (Exception ex) { _log($"[huanic] group follow EX {ex.GetType().Name}: {ex.Message}"); }
        // Auto-loot is on for the whole run unless the run options turn it off; the
        // matching restore is in the finally below.
        try
        {
            var raw = runOptions != null && runOptions.TryGetValue("auto_loot", out var v) ? v : "true";
            var on = !string.Equals(raw, "false", StringComparison.OrdinalIgnoreCase)
                && raw != "0" && !string.Equals(raw, "off", StringComparison.OrdinalIgnoreCase);
            Sink.StartRunLoot(on, on ? "run option auto_loot=on (the default)" : "run option auto_loot=off, chosen in the IC defaults");
        }
        catch { /* loot is a run aid, never a run breaker */ }
        // The combat defense is held while the run is active.
        try { Sink.SetHoldDefense(true, "the run started"); } catch { }

        try
        {
            // Travel phase before the first step; a travel taking a second or more
            // is recorded in the run history.
            var travelStarted = Environment.TickCount64;
            var travelOk = TravelPhase(file, runOptions, mon);
            try
            {
                var travelMs = Environment.TickCount64 - travelStarted;
                if (travelMs >= 1000) mon?.History?.Travel(travelMs);
            }
            catch { }
            if (!travelOk)
            {
                var stopped = new IcRunResult { State = IcRunState.Stopped, LastMessage = "stopped in the travel phase" };
                LastZoneResult = stopped;
                mon?.EndRun(stopped);
                _log($"[huanic] zone '{file.FullName}' → {stopped.State} (travel phase)");
                return stopped;
            }
            // The group check before step 1, when the run options ask for it.
            if (runOptions != null && runOptions.TryGetValue("check_group", out var cw) && cw == "true"
                && GroupWatch is BradetroIcGroupWatch groupWatch)
            {
                groupWatch.LeaderInCombat = () => Sink.InCombat?.Invoke();
                // The linked characters, read live.
                groupWatch.Linked = () => BradetroIcTravelPhase.LinkedNames(Payload.Runtime.Bradetro?.Sessions, CharacterName?.Invoke());
                if (groupWatch.AwaitStartReady(mon, () => _zoneStop) == IcManualAnswer.Stop)
                {
                    var stopped = new IcRunResult { State = IcRunState.Stopped, LastMessage = "stopped at the group check before step 1" };
                    LastZoneResult = stopped;
                    mon?.EndRun(stopped);
                    _log($"[huanic] zone '{file.FullName}' → {stopped.State} (group check)");
                    return stopped;
                }
            }
            var result = engine.Run();
            LastZoneResult = result;
            mon?.EndRun(result);
            _log($"[huanic] zone '{file.FullName}' → {result.State} (run={result.StepsRun} skip={result.StepsSkipped} notImplemented={result.StepsNotImplemented}) {result.LastMessage}");
            return result;
        }
        finally
        {
            // The instance settings return to the outside-IC defaults whatever the exit.
            try
            {
                if (Defaults != null && !Defaults.End())
                    _log("[huanic] instance defaults NOT fully restored - run `huanic defaults restore`");
            }
            catch (Exception ex) { _log($"[huanic] instance defaults restore EX {ex.GetType().Name}: {ex.Message}"); }
            // The auto-loot restore on every exit - success, failure, stop.
            try { Sink.EndRunLoot(); } catch { }
            // Any residual interaction hold ends with the run.
            try { Sink.EndInteractHold("the run ended"); } catch { }
            // The combat defense returns to normal.
            try { Sink.SetHoldDefense(false, "the run ended"); } catch { }
            // Per-run straggler exclusions end with the run.
            try { Sink.ClearStragglerExclusions(); } catch { }
            // A stopped run releases the group's camp.
            try { if (_zoneStop || engine.State == IcRunState.Stopped) Sink.ReleaseGroupCamp("the run was stopped"); } catch { }
            Sink.DeathCheck = null;
            Sink.DeathCheckThread = -1;
            lock (_gate) { if (ReferenceEquals(_zone, engine)) _zone = null; }
        }
    }

    /// <summary>
    /// The group watch used for the run's group checks. Null keeps the file's params only.
    /// </summary>
    public IIcGroupWatch GroupWatch { get; set; }

    /// <summary>
    /// The zone-entry travel phase run before the first step. Null means no travel.
    /// </summary>
    public BradetroIcTravelPhase Travel { get; set; }

    /// <summary>
    /// The run options' togglable <c>travel</c> option: absent, or anything but
    /// off/false/0, counts as ON. Pure.
    /// </summary>
    public static bool TravelOptionOn(IDictionary<string, string> runOptions)
    {
        if (runOptions == null || !runOptions.TryGetValue("travel", out var raw)) return true;
        return !(raw == "off" || raw == "false" || raw == "0");
    }

    /// <summary>
    /// Why the travel phase is skipped for this file and run, or null when it must
    /// run.
    /// </summary>
    public string TravelSkipReason(IcZoneFile file, IDictionary<string, string> runOptions)
    {
        if (Travel == null) return "travel is not available";
        if (!TravelOptionOn(runOptions)) return "turned off for this run";
        string current = null;
        string currentDisplay = null;
        try { current = Sink.CurrentZoneShortName?.Invoke(); currentDisplay = Sink.CurrentZone?.Invoke(); } catch { }
        return Travel.WhyNotNeeded(file, current, currentDisplay);
    }

    // Runs the travel phase for this run: true when it finished or was not needed,
    // false when it stopped.
    private bool TravelPhase(IcZoneFile file, IDictionary<string, string> runOptions, BradetroIcRunMonitor mon)
    {
        var why = TravelSkipReason(file, runOptions);
        if (why != null)
        {
            if (file.Travel != null) _log($"[ic] travel: skipped - {why}");
            return true;
        }

        Travel.StopRequested = () => _zoneStop;
        Travel.ArmFollow = () => { try { Defaults?.ArmFollow(); } catch { } };
        Travel.Water = () => Payload.Runtime.Bradetro?.WaterCrossing;
        Travel.ConfiguredFollowDistance = PayloadEntry.IcConfiguredFollowDistance;
        // The operator skip button between travel substeps.
        Travel.SkipRequested = mon.TakeSkip;
        // The linked party members, read live.
        Travel.LinkedMembers = () => BradetroIcTravelPhase.LinkedNames(Payload.Runtime.Bradetro?.Sessions, CharacterName?.Invoke());
        // The run options' togglable formgroup option - default on.
        Travel.FormGroup = !(runOptions != null && runOptions.TryGetValue("formgroup", out var fg)
            && (fg == "off" || fg == "false" || fg == "0"));
        return Travel.Run(file, mon);
    }

    /// <summary>
    /// Resolves a chained <c>run:json</c> file. Accepts the path with or without the
    /// .json suffix; relative inputs try the chaining file's own directory first, then
    /// the host's usual resolution. Null when nothing reads.
    /// </summary>
    public IcZoneFile LoadChained(string path, string fromLabel)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var p = path.Trim().Trim('"').Replace('/', Path.DirectorySeparatorChar);

        var candidates = new List<string>();
        void add(string c)
        {
            if (string.IsNullOrWhiteSpace(c)) return;
            candidates.Add(c);
            if (!c.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) candidates.Add(c + ".json");
        }
        try
        {
            if (Path.IsPathRooted(p)) add(p);
            else
            {
                var dir = string.IsNullOrWhiteSpace(fromLabel) ? null : Path.GetDirectoryName(fromLabel);
                if (!string.IsNullOrEmpty(dir)) add(Path.Combine(dir, p));
                add(Resolve(p));
            }
        }
        catch { return null; }

        foreach (var full in candidates)
        {
            try
            {
                if (!File.Exists(full)) continue;
                var file = IcParser.Parse(File.ReadAllText(full), full);
                foreach (var warning in file.Validation.Warnings) _log($"[huanic] {full}: warning: {warning}");
                foreach (var error in file.Validation.Errors) _log($"[huanic] {full}: error: {error}");
                return file;
            }
            catch (Exception ex) { _log($"[huanic] run:json cannot read {full}: {ex.Message}"); }
        }
        _log($"[huanic] run:json file not found: {path}");
        return null;
    }

    /// <summary>
    /// Runs an XML zone file on a background thread: the call returns immediately.
    /// Serialized - a second call while a zone is running is refused with a message.
    /// </summary>
    public bool StartZoneFile(string path)
    {
        var full = Resolve(path);
        if (full == null || !File.Exists(full))
        {
            _log($"[huanic] zone file not found: {path}");
            return false;
        }

        string json;
        try { json = File.ReadAllText(full); }
        catch (Exception ex)
        {
            _log($"[huanic] cannot read {full}: {ex.Message}");
            return false;
        }

        lock (_gate)
        {
            if (_zoneThread != null && _zoneThread.IsAlive)
            {
                _log("[huanic] a zone run is already in progress");
                return false;
            }
            _zoneStop = false;
            _zoneThread = new Thread(() =>
            {
                try { RunZone(json, full); }
                catch (Exception ex) { _log($"[huanic] zone run EX {ex.GetType().Name}: {ex.Message}"); }
            })
            { IsBackground = true, Name = "VALNOTRA.BradetroIc.Zone" };
            _zoneThread.Start();
        }
        return true;
    }

    /// <summary>Validate without emitting: a report per zone file (or per file in a folder).</summary>
    public List<IcDryRunReport> DryRun(string path)
    {
        var reports = new List<IcDryRunReport>();
        var full = Resolve(path);
        if (full == null)
        {
            _log($"[huanic] dryrun: bad path: {path}");
            return reports;
        }

        IEnumerable<string> files;
        if (Directory.Exists(full))
            files = Directory.EnumerateFiles(full, "*.json", SearchOption.AllDirectories);
        else if (File.Exists(full))
            files = new[] { full };
        else
        {
            _log($"[huanic] dryrun: not found: {path}");
            return reports;
        }

        foreach (var f in files)
        {
            try
            {
                var file = IcParser.Parse(File.ReadAllText(f), f);
                reports.Add(IcDryRun.Report(file, Sink.Classify, true));
            }
            catch (Exception ex) { _log($"[huanic] dryrun: cannot read {f}: {ex.Message}"); }
        }
        return reports;
    }

    /// <summary>Requests the running zone to stop at its next step boundary.</summary>
    public void StopZone()
    {
        _zoneStop = true;
        lock (_gate) _zone?.Stop();
    }

    /// <summary>
    /// Command entry (/"huanic"): load / unload / pump / event / reset / run / dryrun /
    /// stop / status, plus the library commands from the app layer.
    /// </summary>
    public int Command(string[] args)
    {
        try
        {
            var sub = (args != null && args.Length > 1) ? args[1].ToLowerInvariant() : "status";
            var rest = JoinFrom(args, 2);
            switch (sub)
            {
                case "load":
                    if (string.IsNullOrWhiteSpace(rest)) { _log("[huanic] usage: huanic load <encounter.json>"); return 1; }
                    if (!LoadEncounterFile(rest)) return 1;
                    StartPump();
                    return 0;

                case "unload":
                    StopPump();
                    _log("[huanic] encounter pump stopped");
                    return 0;

                case "pump":
                    PumpOnce();
                    return 0;

                case "event":
                    if (args == null || args.Length < 3) { _log("[huanic] usage: huanic event <name> [args...]"); return 1; }
                    _bradetro.EncounterEvent(args[2], args.Length > 3 ? args[3..] : Array.Empty<string>());
                    return 0;

                case "reset":
                    Context.Engine?.Reset();
                    return 0;

                case "run":
                    if (string.IsNullOrWhiteSpace(rest)) { _log("[huanic] usage: huanic run <zone.json>"); return 1; }
                    return StartZoneFile(rest) ? 0 : 1;

                case "dryrun":
                    if (string.IsNullOrWhiteSpace(rest)) { _log("[huanic] usage: huanic dryrun <zone.json|folder>"); return 1; }
                    // Offloaded off the command thread: the command returns at once,
                    // the report lines follow.
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            foreach (var report in DryRun(rest))
                                foreach (var line in report.Format(perStep: true).Split('\n'))
                                    if (line.Length > 0) _log($"[huanic] {line.TrimEnd('\r')}");
                        }
                        catch (Exception ex) { _log($"[huanic] dryrun EX {ex.GetType().Name}: {ex.Message}"); }
                    });
                    return 0;

                case "stop":
                    StopZone();
                    _log("[huanic] zone stop requested");
                    return 0;

                case "status":
                    _log($"[huanic] encounter={(Context.Engine != null ? "loaded" : "none")} pump={(PumpActive ? "on" : "off")} " +
                         $"zone={(ZoneRunning ? "running" : "idle")} last={(LastZoneResult == null ? "-" : LastZoneResult.State.ToString())}");
                    return 0;

                default:
                    if (App != null && BradetroIcAppCommands.Handles(sub))
                        return App.Handle(sub, rest);
                    _log($"[huanic] usage: huanic load|unload|pump|event|reset|run|dryrun|stop|status|runid|prerun|pause|resume|skip|continue|restart " +
                         $"(restart <file>|<step>: a step id or a step path)|dup|rename|del|import|export|list");
                    return 1;
            }
        }
        catch (Exception ex)
        {
            _log($"[huanic] error: {ex.Message}");
            return 1;
        }
    }

    public void Dispose()
    {
        StopPump();
        StopZone();
    }

    /// <summary>
    /// The homes a script path is resolved against, in order and without duplicates:
    /// <paramref name="lsHome"/>, the payload directory and up to four of its parents,
    /// then <paramref name="scriptingHome"/>.
    /// </summary>
    public static List<string> CandidateHomes(string lsHome, string payloadDir, string scriptingHome)
    {
        var list = new List<string>();
        void add(string p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            foreach (var existing in list)
                if (string.Equals(existing, p, StringComparison.OrdinalIgnoreCase)) return;
            list.Add(p);
        }
        add(lsHome);
        if (!string.IsNullOrWhiteSpace(payloadDir))
        {
            try
            {
                var dir = new DirectoryInfo(payloadDir);
                for (var i = 0; dir != null && i < 5; i++, dir = dir.Parent)
                    add(dir.FullName);
            }
            catch { add(payloadDir); }
        }
        add(scriptingHome);
        return list;
    }

    /// <summary>
    /// Resolves a script path: a rooted path as is, otherwise under each home's
    /// Scripts folder, then the home itself. Null when nothing resolves.
    /// </summary>
    public static string ResolveScript(string script, IEnumerable<string> homes)
    {
        if (string.IsNullOrWhiteSpace(script)) return null;
        var p = script.Trim().Trim('"').Replace('/', Path.DirectorySeparatorChar);
        try
        {
            if (Path.IsPathRooted(p)) return RunScriptService.ResolvePath(p, null);
            if (homes != null)
            {
                foreach (var home in homes)
                {
                    if (string.IsNullOrWhiteSpace(home)) continue;
                    var underScripts = RunScriptService.ResolvePath(p, Path.Combine(home, "Scripts"));
                    if (underScripts != null) return underScripts;
                    var direct = RunScriptService.ResolvePath(p, home);
                    if (direct != null) return direct;
                }
            }
        }
        catch { }
        return null;
    }

    // ---- internals ------------------------------------------------------

    // Resolves a file argument: rooted paths as is, "user:" library entries, then the
    // base directory, then the instance library; null when the path is unusable.
    private string Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var p = path.Trim().Trim('"');
        try
        {
            if (Path.IsPathRooted(p)) return p;
            if (p.StartsWith("user:", StringComparison.OrdinalIgnoreCase))
            {
                var entry = BradetroIcFileStore.ForRuntime().Find(p);
                if (entry != null) return entry.Path;
            }
            var full = Path.GetFullPath(string.IsNullOrEmpty(BaseDirectory) ? p : Path.Combine(BaseDirectory, p));
            if (File.Exists(full)) return full;
            return YsInstanceLibrary.Resolve(p, YsInstanceLibrary.DefaultRoot()) ?? full;
        }
        catch { return null; }
    }

    private static string JoinFrom(string[] args, int index)
    {
        if (args == null || args.Length <= index) return string.Empty;
        return string.Join(" ", args, index, args.Length - index).Trim();
    }

    private static readonly object _icLootForcerGate = new();

    private static VALNOTRA.Bradetro.Ic.IcLootForcer _icLootForcer;
    private static object _icLootForcerFor;

    private long _gatedPumps;

    private readonly VALNOTRA.Bradetro.BradetroExtension _bradetro;
    private readonly Action<string> _log;
    private Timer _pumpTimer;
    private int _pumping;
    private IcEngine _zone;
    private Thread _zoneThread;
    private volatile bool _zoneStop;
    private readonly object _gate = new();

    private static VALNOTRA.Bradetro.Ic.IBradetroIcWipeRecovery NewWipeRecovery(VALNOTRA.Bradetro.Ic.LiveIcSink sink)
    {
        if (sink?.Mover == null) return null;
        return new VALNOTRA.Bradetro.Ic.BradetroNavigatorWipeRecovery(sink.Mover) { Revive = () => sink.Revive?.Invoke() == true, IsDeathWindowUp = () => sink.IsDeathWindowUp?.Invoke() == true, GoStraight = (p, r) => Payload.Runtime.Bradetro?.Navigator?.MoveToStraight(p, r) == true };
    }
}
