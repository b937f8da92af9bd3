using System.Globalization;
using System.Text.Json;
using VALNOTRA.Bradetro.Nav;
using VALNOTRA.Bradetro.Relay;
using YS.Nav;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>What the huanic host can be asked to do by its app commands.</summary>
public interface IBradetroIcRunControl
{
    bool StartZoneFile(string path);
    void StopZone();
    bool ZoneRunning { get; }
    string ZoneCurrentStep { get; }
}

/// <summary>The instance settings the IC runs read (ic-defaults.json).</summary>
public sealed class IcDefaultsSettings
{
    public bool AutoLoot { get; set; } = true;
    public bool PrecastNamed { get; set; }
    public int PrecastWaitS { get; set; } = 5;
    public bool CallGuildHall { get; set; }
    public bool CheckGroup { get; set; }
    /// <summary>Camp out when a player outside the group comes within this many metres; 0 = off.</summary>
    public int StrangerRadius { get; set; }
    /// <summary>Lines run when a run begins (the in-instance options) and when it ends.</summary>
    public List<string> InstanceCommands { get; set; } = new();
    public List<string> RestoreCommands { get; set; } = new();
    /// <summary>The line that arms group follow, e.g. "/follow {{leader}}"; empty = none.</summary>
    public string FollowCommand { get; set; } = "";
}

/// <summary>The instance settings service: reads the settings file per call, applies the
/// in-instance lines at a run's start and the outside-IC lines at its end.</summary>
public sealed class IcDefaultsApp
{
    private readonly string _path;
    private readonly Func<string, bool> _command;
    private bool _active;

    public IcDefaultsApp(string path, Func<string, bool> command)
    {
        _path = path;
        _command = command ?? (_ => false);
    }

    public IcDefaultsSettings Get()
    {
        if (string.IsNullOrEmpty(_path) || !File.Exists(_path)) return new IcDefaultsSettings();
        return JsonSerializer.Deserialize<IcDefaultsSettings>(File.ReadAllText(_path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip })
            ?? new IcDefaultsSettings();
    }

    public void Begin()
    {
        _active = true;
        foreach (var line in Get().InstanceCommands) _command(line);
    }

    /// <summary>True when every restore line was taken.</summary>
    public bool End()
    {
        if (!_active) return true;
        _active = false;
        bool all = true;
        foreach (var line in Get().RestoreCommands) all &= _command(line);
        return all;
    }

    public void ArmFollow()
    {
        var follow = Get().FollowCommand;
        if (!string.IsNullOrWhiteSpace(follow)) _command(follow);
    }
}

/// <summary>In-zone safety rules checked before each step: a stranger near the group camps.</summary>
public sealed class IcSafetyWatch
{
    private int _radius;

    /// <summary>The nearest player outside the group within the radius, or null.</summary>
    public Func<int, string> NearestStranger { get; set; }
    public Action<string> CampCommand { get; set; }

    public void Configure(IcDefaultsSettings settings) => _radius = Math.Max(0, settings?.StrangerRadius ?? 0);

    /// <summary>Why the run must stop now, or null.</summary>
    public string Check()
    {
        if (_radius <= 0 || NearestStranger == null) return null;
        var who = NearestStranger(_radius);
        if (string.IsNullOrEmpty(who)) return null;
        CampCommand?.Invoke("camp");
        return $"safety: {who} came within {_radius} m - camped";
    }
}

/// <summary>
/// The run's zone guard: a step runs only in the run's zone. Zone-moving steps (zone out,
/// doors) may change it; after any other step a changed zone stops the run.
/// </summary>
public sealed class BradetroIcZoneGuard : IIcSink
{
    private readonly IcZoneFile _file;
    private readonly IIcSink _inner;
    private readonly LiveIcSink _world;
    private readonly BradetroIcRunMonitor _mon;
    private readonly Action _stop;
    private readonly Action<string> _log;
    private bool _left;

    public BradetroIcZoneGuard(IcZoneFile file, IIcSink inner, LiveIcSink world, BradetroIcRunMonitor mon, Action stop, Action<string> log)
    {
        _file = file; _inner = inner; _world = world; _mon = mon; _stop = stop ?? (() => { }); _log = log ?? (_ => { });
    }

    public Func<bool> Cancelled { get; set; }
    public Func<bool> StopRequested { get; set; }

    public IcStepSupport Classify(IcStep step) => _inner.Classify(step);
    public bool? Test(string kind, string body, IcStepContext ctx) => _inner.Test(kind, body, ctx);
    public bool WaitCancelled => Cancelled?.Invoke() == true || _inner.WaitCancelled;

    public IcStepOutcome Execute(IcStep step, IcStepContext ctx)
    {
        if (StopRequested?.Invoke() == true) return IcStepOutcome.Fail("stopped");
        if (!_left && !InRunZone(out var here))
        {
            var prompt = new IcManualPrompt { Path = ctx.Path, StepId = step.StepId, Kind = "zone", Text = $"You are in '{here}', not '{_file.FullName}'. Continue here?", Reason = "zone guard" };
            var answer = _mon?.Ask(prompt, () => StopRequested?.Invoke() == true) ?? IcManualAnswer.Stop;
            if (answer == IcManualAnswer.Stop) { _log($"[ic] zone guard: in '{here}', not the run's zone - stopping"); _stop(); return IcStepOutcome.Fail("not in the run's zone"); }
            if (answer == IcManualAnswer.Skip) return IcStepOutcome.Skip("zone guard: skipped");
        }
        var outcome = _inner.Execute(step, ctx);
        if (IcStepFacts.IsConsequential(step)) _left = !InRunZone(out _);
        return outcome;
    }

    private bool InRunZone(out string here)
    {
        here = null;
        string shortName = null;
        try { shortName = _world?.CurrentZoneShortName?.Invoke(); here = _world?.CurrentZone?.Invoke(); } catch { }
        if (here == null && shortName == null) return true;   // unreadable: no verdict
        here ??= shortName;
        return (!string.IsNullOrWhiteSpace(_file.ZoneShortName) && string.Equals(shortName, _file.ZoneShortName, StringComparison.OrdinalIgnoreCase))
            || string.Equals(here, _file.Zone, StringComparison.OrdinalIgnoreCase)
            || string.Equals(here, _file.FullName, StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>The group as the run checks it, read from the game data.</summary>
public sealed class BradetroIcGroupWatch : IIcGroupWatch
{
    private readonly YS.EQ2.Data.IGameDataProvider _data;

    public BradetroIcGroupWatch(YS.EQ2.Data.IGameDataProvider data) { _data = data; }

    public Func<bool?> LeaderInCombat { get; set; }
    /// <summary>The linked characters that belong in the group.</summary>
    public Func<IReadOnlyList<string>> Linked { get; set; }

    public string DeathReason()
    {
        var me = _data?.GetCharacter();
        if (me == null) return null;
        var members = _data.GetGroupMembers() ?? Array.Empty<YS.EQ2.Data.EQ2ActorData>();
        var dead = members.OfType<YS.EQ2.Data.EQ2GroupMemberData>().Where(m => m.InZone && m.IsDead).Select(m => m.Name).ToList();
        if (me.IsDead && dead.Count == members.Count) return members.Count == 0 ? "you are dead" : "the group wiped";
        return me.IsDead ? "you are dead" + (dead.Count > 0 ? " (also " + string.Join(", ", dead) + ")" : "") : null;
    }

    /// <summary>Holds until the leader is out of combat and every linked character is in the group
    /// and zone; a manual prompt after 30 s lets the operator go on anyway or stop.</summary>
    public IcManualAnswer AwaitStartReady(BradetroIcRunMonitor mon, Func<bool> stop)
    {
        var asked = Environment.TickCount64 + 30000;
        while (true)
        {
            if (stop?.Invoke() == true) return IcManualAnswer.Stop;
            var missing = Missing();
            bool fighting = LeaderInCombat?.Invoke() == true;
            if (missing.Count == 0 && !fighting) return IcManualAnswer.Continue;
            if (Environment.TickCount64 >= asked && mon != null)
            {
                var why = fighting ? "the leader is in combat" : "not in the group or zone: " + string.Join(", ", missing);
                var a = mon.Ask(new IcManualPrompt { Path = "group", Kind = "groupCheck", Text = "The group is not ready: " + why, Reason = "group check before step 1" }, stop);
                return a == IcManualAnswer.Stop ? IcManualAnswer.Stop : IcManualAnswer.Continue;
            }
            Thread.Sleep(250);
        }
    }

    private List<string> Missing()
    {
        var want = Linked?.Invoke() ?? Array.Empty<string>();
        var members = (_data?.GetGroupMembers() ?? Array.Empty<YS.EQ2.Data.EQ2ActorData>()).OfType<YS.EQ2.Data.EQ2GroupMemberData>().ToList();
        return want.Where(n => !members.Any(m => m.InZone && string.Equals(m.Name, n, StringComparison.OrdinalIgnoreCase))).ToList();
    }
}

/// <summary>
/// The zone-entry travel phase: when the file has a travel block and the character is not in
/// its zone, it forms the group, arms follow, walks to the zone door and enters it, then waits
/// to arrive in the zone.
/// </summary>
public sealed class BradetroIcTravelPhase
{
    private readonly LiveIcSink _sink;
    private readonly Action<string> _log;

    public BradetroIcTravelPhase(LiveIcSink sink, Action<string> log) { _sink = sink; _log = log ?? (_ => { }); }

    public Func<bool> StopRequested { get; set; }
    public Action ArmFollow { get; set; }
    public Func<object> Water { get; set; }
    public Func<float> ConfiguredFollowDistance { get; set; }
    public Func<bool> SkipRequested { get; set; }
    public Func<IReadOnlyList<string>> LinkedMembers { get; set; }
    public bool FormGroup { get; set; } = true;
    /// <summary>Longest wait to arrive in the zone after the door.</summary>
    public int ArriveLimitMs { get; set; } = 60000;

    /// <summary>The other linked characters' names (this one left out).</summary>
    public static IReadOnlyList<string> LinkedNames(SessionRegistry sessions, string me)
    {
        var list = new List<string>();
        var all = sessions?.Manager?.Sessions;
        if (all == null) return list;
        foreach (var s in all)
        {
            var n = string.IsNullOrWhiteSpace(s.CharacterName) ? null : s.CharacterName.Trim();
            if (n == null || !s.Enabled || string.Equals(n, me, StringComparison.OrdinalIgnoreCase)) continue;
            if (!list.Contains(n, StringComparer.OrdinalIgnoreCase)) list.Add(n);
        }
        return list;
    }

    /// <summary>Why no travel is needed, or null when it is.</summary>
    public string WhyNotNeeded(IcZoneFile file, string currentShort, string currentDisplay)
    {
        if (file?.Travel == null) return "the file has no travel block";
        if ((!string.IsNullOrWhiteSpace(file.ZoneShortName) && string.Equals(currentShort, file.ZoneShortName, StringComparison.OrdinalIgnoreCase))
            || string.Equals(currentDisplay, file.Zone, StringComparison.OrdinalIgnoreCase))
            return "already in the zone";
        if (file.Travel.DoorLoc == null && file.Travel.ZoneInLoc == null && string.IsNullOrWhiteSpace(file.Travel.ZoneInActor))
            return "the travel block names no door";
        return null;
    }

    /// <summary>True when the character arrived (or the operator skipped the rest); false on a stop
    /// or when the zone was not reached.</summary>
    public bool Run(IcZoneFile file, BradetroIcRunMonitor mon)
    {
        var t = file.Travel;
        bool Stop() => StopRequested?.Invoke() == true;
        if (FormGroup)
            foreach (var n in LinkedMembers?.Invoke() ?? Array.Empty<string>())
                _sink.Command("/invite " + n);
        try { ArmFollow?.Invoke(); } catch { }
        if (t.WaterCrossing) _log("[ic] travel: water crossing " + (Water?.Invoke() == null ? "(no water helper)" : "on"));
        var door = t.DoorLoc ?? t.ZoneInLoc;
        if (door != null && door.Length >= 3)
        {
            _log($"[ic] travel: walking to the door of {file.FullName}");
            var ctx = new IcStepContext(new Dictionary<string, string>(), Stop);
            if (!_sink.WalkTo(new Point3(door[0], door[1], door[2]), Math.Max(2f, (ConfiguredFollowDistance?.Invoke() ?? 10f) / 5f), 120000, ctx) && !Stop())
            { _log("[ic] travel: the door was not reached"); return false; }
        }
        if (Stop()) return false;
        if (SkipRequested?.Invoke() == true) { _log("[ic] travel: rest skipped by the operator"); return true; }
        if (!string.IsNullOrWhiteSpace(t.ZoneInActor)) _sink.Command("/target " + t.ZoneInActor);
        _sink.Command("/zone " + (file.ZoneShortName ?? file.Zone));
        var until = Environment.TickCount64 + ArriveLimitMs;
        while (Environment.TickCount64 < until)
        {
            if (Stop()) return false;
            if (SkipRequested?.Invoke() == true) return true;
            if (WhyNotNeeded(file, _sink.CurrentZoneShortName?.Invoke(), _sink.CurrentZone?.Invoke()) == "already in the zone") return true;
            Thread.Sleep(250);
        }
        _log($"[ic] travel: not in {file.FullName} after {ArriveLimitMs / 1000} s");
        return false;
    }
}

/// <summary>Wipe recovery over the navigator: revive at the death window, then walk to the
/// entrance's revive point (or the entrance) and its walk-back points.</summary>
public sealed class BradetroNavigatorWipeRecovery : IBradetroIcWipeRecovery
{
    private readonly IMovementController _mover;

    public BradetroNavigatorWipeRecovery(IMovementController mover) { _mover = mover; }

    public Func<bool> Revive { get; set; }
    public Func<bool> IsDeathWindowUp { get; set; }
    /// <summary>Walks straight to a point within a radius; false when it could not.</summary>
    public Func<Point3, float, bool> GoStraight { get; set; }

    public bool Recover(IcZoneFile file, Func<bool> stop, Action<string> log)
    {
        var until = Environment.TickCount64 + 60000;
        while (IsDeathWindowUp?.Invoke() == true)
        {
            if (stop()) return false;
            if (Revive?.Invoke() == true) { log?.Invoke("[ic] wipe: revived"); break; }
            if (Environment.TickCount64 > until) { log?.Invoke("[ic] wipe: no revive in 60 s"); return false; }
            Thread.Sleep(500);
        }
        var points = new List<float[]>();
        if ((file.EntranceReviveLoc ?? file.EntranceLoc) is { Length: >= 3 } first) points.Add(first);
        points.AddRange(file.EntranceWalkBack);
        foreach (var p in points)
        {
            if (stop()) return false;
            var to = new Point3(p[0], p[1], p[2]);
            if (GoStraight != null) { if (!GoStraight(to, file.EntranceTolerance)) { log?.Invoke($"[ic] wipe: could not walk to {to}"); return false; } }
            else _mover?.MoveTo(to);
        }
        return true;
    }
}

/// <summary>The huanic app verbs: pause, resume, skip, continue, stop answers, restart, list.</summary>
public sealed class BradetroIcAppCommands
{
    private static readonly string[] Verbs = { "pause", "resume", "skip", "continue", "restart", "list", "runid" };
    private readonly IBradetroIcRunControl _control;
    private readonly BradetroIcRunMonitor _mon;
    private readonly Func<BradetroIcFileStore> _store;
    private readonly Action<string> _log;

    public BradetroIcAppCommands(IBradetroIcRunControl control, BradetroIcRunMonitor mon, Func<BradetroIcFileStore> store, Action<string> log)
    {
        _control = control; _mon = mon; _store = store; _log = log ?? (_ => { });
    }

    public static bool Handles(string verb) => Verbs.Contains(verb, StringComparer.OrdinalIgnoreCase);

    public int Handle(string verb, string rest)
    {
        switch (verb.ToLowerInvariant())
        {
            case "pause": _mon.Pause(); _log("[huanic] paused at the next step"); return 0;
            case "resume": _mon.Resume(); _log("[huanic] resumed"); return 0;
            case "skip": _mon.RequestSkip(); _log("[huanic] skip requested"); return 0;
            case "continue":
                if (_mon.Answer(IcManualAnswer.Continue)) return 0;
                _log("[huanic] no manual step is waiting"); return 1;
            case "runid": _log("[huanic] run: " + (_mon.RunLabel ?? "-") + " step: " + (_control.ZoneCurrentStep ?? "-")); return 0;
            case "restart":
            {
                var file = string.IsNullOrWhiteSpace(rest) ? _mon.RunLabel : rest;
                if (string.IsNullOrWhiteSpace(file)) { _log("[huanic] usage: huanic restart <file>"); return 1; }
                _control.StopZone();
                for (int i = 0; i < 100 && _control.ZoneRunning; i++) Thread.Sleep(50);
                return _control.StartZoneFile(file) ? 0 : 1;
            }
            case "list":
                foreach (var e in _store().List())
                    _log($"[huanic] {e.Id}  {e.Path}");
                return 0;
        }
        return 1;
    }
}

/// <summary>The loot forcer the huanic host keeps a slot for; nothing in this build creates one.</summary>
public sealed class IcLootForcer
{
}

internal static class IcNumbers
{
    public static float FloatOr(string s, float dflt) =>
        float.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : dflt;
}
