using System.Globalization;
using System.Text.Json;
using VALNOTRA.Bradetro.Api;
using VALNOTRA.Bradetro.Nav;
using YS.EQ2.Data;
using YS.Nav;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>
/// The IC engine's bridge to the game: it reads the game through the SDK's data provider,
/// moves through the mover and sends lines through the command route. Steps with no live
/// mapping here classify as not implemented; unmapped steps are manual.
/// </summary>
public sealed class LiveIcSink : IIcSink, IIcActorQuery, IIcResultSource
{
    private readonly IGameDataProvider _data;
    private readonly Func<string, bool> _command;
    private readonly Action<string> _log;
    private readonly object _gate = new();
    private readonly List<string> _chat = new();
    private readonly HashSet<string> _progress = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _stragglerExclusions = new(StringComparer.OrdinalIgnoreCase);
    private string _lastResult;
    private bool _loot, _holdDefense, _interactHold, _groupCamp;

    public LiveIcSink(IGameDataProvider data, Func<string, bool> command, Action<string> log)
    {
        _data = data;
        _command = command ?? (_ => false);
        _log = log ?? (_ => { });
        InCombat = () => _data?.GetCharacter()?.InCombat == true;
        CurrentZone = () => _data?.GetZone()?.Name;
        CurrentZoneShortName = () => _data?.GetZone()?.ShortName;
        IsDeathWindowUp = () => _data?.GetCharacter()?.IsDead == true;
    }

    public Func<bool> CancelRequested { get; set; }
    public Func<bool> InCombat { get; set; }
    public Func<string> CurrentZone { get; set; }
    public Func<string> CurrentZoneShortName { get; set; }
    public Func<IReadOnlyList<float[]>> ShoreAnchors { get; set; }
    public bool OffMeshDropAllowed { get; set; }
    public Func<string> RunZoneName { get; set; }
    public Func<string, string> RunOption { get; set; }
    /// <summary>Why the group cannot go on; read only on <see cref="DeathCheckThread"/>.</summary>
    public Func<string> DeathCheck { get; set; }
    public int DeathCheckThread { get; set; } = -1;
    public IMovementController Mover { get; set; }
    public Func<bool> Revive { get; set; }
    public Func<bool> IsDeathWindowUp { get; set; }
    /// <summary>Evaluates a LavishScript-style ${...} line (the script evaluator).</summary>
    public Func<string, string> Evaluate { get; set; }
    /// <summary>True once the chat-log tail feeds <see cref="NoteChatLine"/>.</summary>
    public bool ChatFeedWired { get; set; }
    public bool WaitCancelled => CancelRequested?.Invoke() == true;
    public string Target { get; private set; }

    /// <summary>The file's shore anchors: its entrance, revive point and walk-back points.</summary>
    public static IReadOnlyList<float[]> ShoreAnchorsOf(IcZoneFile file)
    {
        var list = new List<float[]>();
        if (file == null) return list;
        foreach (var p in new[] { file.EntranceLoc, file.EntranceReviveLoc })
            if (p is { Length: >= 3 }) list.Add(p);
        list.AddRange(file.EntranceWalkBack);
        return list;
    }

    public void ResetRunState()
    {
        lock (_gate) { _chat.Clear(); _progress.Clear(); _lastResult = null; }
        _interactHold = false;
        Target = null;
    }

    public void NoteRunNamed(IcZoneFile file)
    {
        var named = BradetroIcRunHistory.NamedOf(file);
        if (named.Count > 0) _log("[ic] named in this run: " + string.Join(", ", named));
    }

    public void NoteChatLine(string line)
    {
        if (string.IsNullOrEmpty(line)) return;
        lock (_gate)
        {
            _chat.Add(line);
            if (_chat.Count > 200) _chat.RemoveAt(0);
            _lastResult = line;
        }
    }

    public string TakeResult()
    {
        lock (_gate) { var r = _lastResult; _lastResult = null; return r; }
    }

    public void StartRunLoot(bool on, string why) { _loot = on; _log($"[ic] auto-loot {(on ? "on" : "off")}: {why}"); }
    public void EndRunLoot() { if (_loot) _log("[ic] auto-loot restored"); _loot = false; }
    public void SetHoldDefense(bool on, string why) { if (_holdDefense != on) _log($"[ic] combat defense {(on ? "held" : "normal")}: {why}"); _holdDefense = on; }
    public void EndInteractHold(string why) { if (_interactHold) _log("[ic] interaction hold ended: " + why); _interactHold = false; }
    public void ClearStragglerExclusions() { lock (_gate) _stragglerExclusions.Clear(); }
    public void ReleaseGroupCamp(string why) { if (_groupCamp) _log("[ic] group camp released: " + why); _groupCamp = false; }

    /// <summary>Calls the group to the guild hall; what was done, or null when the call was refused.</summary>
    public string CallGroupToGuildHall(Func<bool> stop)
    {
        if (stop?.Invoke() == true) return null;
        return Command("/call_to_guild_hall") ? "called the group to the guild hall" : null;
    }

    /// <summary>Sends a line through the command route; false when nothing took it.</summary>
    public bool Command(string line)
    {
        try { return _command(line); }
        catch (Exception ex) { _log($"[ic] command '{line}' EX {ex.Message}"); return false; }
    }

    public IcStepSupport Classify(IcStep step)
    {
        if (step == null) return IcStepSupport.No("no step");
        if (!string.IsNullOrEmpty(step.SendTo)) return IcStepSupport.No("sendTo: running on other clients is not in this build");
        var op = (step.Args.Get("op") ?? "").Trim().ToLowerInvariant();
        switch (step.Kind)
        {
            case IcStepKind.Comment: case IcStepKind.Wait: case IcStepKind.Repeat: case IcStepKind.ForEach:
            case IcStepKind.Announce: case IcStepKind.Progress: case IcStepKind.WaitForCombat: case IcStepKind.GameCommand:
                return IcStepSupport.Yes();
            case IcStepKind.Raw:
                return step.Args.Has("script") ? IcStepSupport.No("raw: script hand-off needs the script runtime") : IcStepSupport.Yes();
            case IcStepKind.Path:
                return step.Args.Has("route") && !step.Args.Has("spots") ? IcStepSupport.No("path: routes need the route store") : IcStepSupport.Yes(Mover == null ? "no mover: walks fail" : null);
            case IcStepKind.Named:
                return IcStepSupport.Yes("fights by waiting for the mob to go");
            case IcStepKind.Recover:
                return op == "revive" ? IcStepSupport.Yes() : IcStepSupport.No("recover " + op + ": not in this build");
            case IcStepKind.ActorInteract:
                return op is "" or "target" ? IcStepSupport.Yes() : IcStepSupport.No("actorInteract " + op + ": not in this build");
            case IcStepKind.ZoneOut:
                return op == "none" ? IcStepSupport.Yes() : IcStepSupport.No("zoneOut " + op + ": zoning needs the game's door click");
            case IcStepKind.Unmapped:
                return IcStepSupport.ManualStep(step.Args.Get("reason") ?? "imported step with no engine equivalent");
            default:
                return IcStepSupport.No((step.RawKind ?? step.Kind.ToString()) + ": no live mapping in this build");
        }
    }

    public IcStepOutcome Execute(IcStep step, IcStepContext ctx)
    {
        if (DeathCheck != null && Environment.CurrentManagedThreadId == DeathCheckThread && DeathCheck() is { } dead)
            return IcStepOutcome.Fail(dead);
        string Arg(string key) => ctx.Expand(step.Args.Get(key));
        switch (step.Kind)
        {
            case IcStepKind.Announce:
            {
                var msg = Arg("message") ?? "";
                _log("[ic] announce: " + msg);
                return Command("say " + msg) ? IcStepOutcome.Done : IcStepOutcome.Fail("announce: the line was not taken");
            }
            case IcStepKind.Raw:
            {
                var line = Arg("command");
                if (string.IsNullOrWhiteSpace(line)) return IcStepOutcome.Fail("raw: no command");
                if (line.Contains("${") && Evaluate != null) line = Evaluate(line);
                return Command(line) ? IcStepOutcome.Done : IcStepOutcome.Fail("raw: '" + line + "' was not taken");
            }
            case IcStepKind.GameCommand:
                return BradetroFleetGameCommands.TryNormalize(Arg("command"), out var gc) && Command("/" + gc)
                    ? IcStepOutcome.Done : IcStepOutcome.Fail("gameCommand: refused");
            case IcStepKind.Progress:
                lock (_gate) _progress.Add(Arg("id") ?? step.StepId ?? ctx.Path);
                return IcStepOutcome.Done;
            case IcStepKind.WaitForCombat:
            {
                long limit = (long)IcNumbers.FloatOr(Arg("limitMs"), 60000);
                var until = Environment.TickCount64 + limit;
                while (InCombat?.Invoke() == true)
                {
                    if (Environment.TickCount64 >= until)
                    {
                        var onTimeout = Arg("onNoProgress") ?? Arg("onTimeout") ?? "fail";
                        return onTimeout is "proceed" or "moveOn" ? IcStepOutcome.Done : IcStepOutcome.Fail($"still in combat after {limit} ms");
                    }
                    if (!ctx.Sleep(100) || WaitCancelled) return IcStepOutcome.Done;
                }
                return IcStepOutcome.Done;
            }
            case IcStepKind.Path: return Path(step, ctx);
            case IcStepKind.Named: return Named(step, ctx);
            case IcStepKind.Recover:
                if (IsDeathWindowUp?.Invoke() != true) return IcStepOutcome.Done;
                return Revive?.Invoke() == true ? IcStepOutcome.Done : IcStepOutcome.Fail("revive: not taken");
            case IcStepKind.ActorInteract:
            {
                var name = Arg("name");
                if (FindActor(name) == null) return IcStepOutcome.Fail($"actor '{name}' is not here");
                Target = name;
                return IcStepOutcome.Done;
            }
            case IcStepKind.ZoneOut:
                return IcStepOutcome.Done;
        }
        return IcStepOutcome.Fail("not implemented: " + (step.RawKind ?? step.Kind.ToString()));
    }

    private IcStepOutcome Path(IcStep step, IcStepContext ctx)
    {
        var spots = Points(ctx.Expand(step.Args.Get("spots")));
        if (spots.Count == 0) return IcStepOutcome.Fail("path: no spots");
        float close = IcNumbers.FloatOr(step.Args.Get("howClose"), 2f);
        long limit = (long)IcNumbers.FloatOr(step.Args.Get("spotLimitMs"), 30000);
        var onTimeout = (step.Args.Get("onSpotTimeout") ?? "retry").Trim();
        foreach (var p in spots)
        {
            var to = new Point3(p[0], p[1], p[2]);
            bool reached = WalkTo(to, close, limit, ctx);
            if (!reached && onTimeout == "retry" && !ctx.Stop()) reached = WalkTo(to, close, limit, ctx);
            if (ctx.Stop()) return IcStepOutcome.Done;
            if (!reached && onTimeout != "proceed") return IcStepOutcome.Fail($"path: {to} not reached in {limit} ms");
        }
        return IcStepOutcome.Done;
    }

    private IcStepOutcome Named(IcStep step, IcStepContext ctx)
    {
        var name = ctx.Expand(step.Args.Get("name"));
        var spot = Points("[" + (step.Args.Get("spot") ?? "") + "]");
        if (step.Args.Get("navTo") == "true" && spot.Count > 0
            && !WalkTo(new Point3(spot[0][0], spot[0][1], spot[0][2]), 5f, 60000, ctx))
            return IcStepOutcome.Fail($"named: could not walk to '{name}'");
        if (RunOption?.Invoke("precast_named") == "true") ctx.Sleep((long)(IcNumbers.FloatOr(RunOption("precast_wait_s"), 0) * 1000));
        if (FindActor(name) == null) return IcStepOutcome.Fail($"named: '{name}' is not here");
        Target = name;
        _groupCamp = true;
        long limit = (long)IcNumbers.FloatOr(step.Args.Get("limitMs"), 120000);
        var until = Environment.TickCount64 + limit;
        while (FindActor(name) != null)
        {
            if (Environment.TickCount64 >= until) return IcStepOutcome.Fail($"named: '{name}' still up after {limit} ms");
            if (!ctx.Sleep(250)) return IcStepOutcome.Done;
        }
        return IcStepOutcome.Done;
    }

    /// <summary>Walks to a point; true once within radius. A walk that runs out of time stops and,
    /// unless off-mesh drops are allowed, returns to the nearest shore anchor.</summary>
    public bool WalkTo(Point3 to, float within, long limitMs, IcStepContext ctx)
    {
        if (Mover == null) return false;
        Mover.MoveTo(to);
        var until = Environment.TickCount64 + limitMs;
        while (Environment.TickCount64 < until)
        {
            var me = _data?.GetCharacter();
            if (me != null && Dist(me, to) <= within) return true;
            if (!ctx.Sleep(100)) { Mover.Stop(); return false; }
        }
        Mover.Stop();
        var anchors = ShoreAnchors?.Invoke();
        if (!OffMeshDropAllowed && anchors is { Count: > 0 } && _data?.GetCharacter() is { } at)
        {
            var near = anchors.OrderBy(a => Dist(at, new Point3(a[0], a[1], a[2]))).First();
            _log("[ic] walk timed out - back to the shore anchor " + string.Join(",", near));
            Mover.MoveTo(new Point3(near[0], near[1], near[2]));
        }
        return false;
    }

    public IReadOnlyList<float[]> FindActors(string query, IcStepContext ctx)
    {
        var name = ctx.Expand(query ?? "");
        int q = name.IndexOf('\'');
        if (q >= 0 && name.LastIndexOf('\'') > q) name = name[(q + 1)..name.LastIndexOf('\'')];
        return (_data?.GetAllActors() ?? Array.Empty<EQ2ActorData>())
            .Where(a => a.Name != null && a.Name.Contains(name.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(a => new[] { a.X, a.Y, a.Z }).ToList();
    }

    public bool? Test(string kind, string body, IcStepContext ctx)
    {
        string BodyText()
        {
            try { using var d = JsonDocument.Parse(body); return d.RootElement.ValueKind == JsonValueKind.String ? d.RootElement.GetString() : d.RootElement.GetRawText(); }
            catch (JsonException) { return body; }
        }
        switch (kind.ToLowerInvariant())
        {
            case "expr":
            {
                var text = ctx.Expand(body ?? "").Trim();
                if (text.Contains("${") && Evaluate != null) text = Evaluate(text).Trim();
                if (string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase)) return true;
                if (string.Equals(text, "FALSE", StringComparison.OrdinalIgnoreCase) || text == "NULL") return false;
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return n != 0;
                return null;
            }
            case "incombat":
            {
                var want = BodyText();
                bool fighting = InCombat?.Invoke() == true;
                return want is "false" ? !fighting : fighting;
            }
            case "zone":
            {
                var z = BodyText();
                return string.Equals(z, CurrentZone?.Invoke(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(z, CurrentZoneShortName?.Invoke(), StringComparison.OrdinalIgnoreCase);
            }
            case "actorpresent":
                return FindActors(BodyText(), ctx).Count > 0;
            case "event":
            {
                var text = BodyText();
                lock (_gate) return _chat.Any(l => l.Contains(text, StringComparison.OrdinalIgnoreCase));
            }
            case "nearspot":
            {
                using var d = JsonDocument.Parse(body);
                var me = _data?.GetCharacter();
                if (me == null) return null;
                float within = d.RootElement.TryGetProperty("within", out var w) && w.TryGetSingle(out var wf) ? wf : 0f;
                var pts = d.RootElement.TryGetProperty("spots", out var sp) ? Points(sp.GetRawText())
                    : d.RootElement.TryGetProperty("spot", out var one) ? Points("[" + one.GetRawText() + "]") : new List<float[]>();
                return pts.Any(p => Dist(me, new Point3(p[0], p[1], p[2])) <= within);
            }
        }
        return null;
    }

    private EQ2ActorData FindActor(string name) =>
        string.IsNullOrWhiteSpace(name) ? null
        : (_data?.GetAllActors() ?? Array.Empty<EQ2ActorData>()).FirstOrDefault(a => string.Equals(a.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    private static float Dist(EQ2ActorData a, Point3 p)
    {
        float dx = a.X - p.X, dy = a.Y - p.Y, dz = a.Z - p.Z;
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    // A JSON list of [x, y, z] points; malformed entries are left out.
    private static List<float[]> Points(string json)
    {
        var list = new List<float[]>();
        if (string.IsNullOrWhiteSpace(json)) return list;
        try
        {
            using var d = JsonDocument.Parse(json);
            if (d.RootElement.ValueKind != JsonValueKind.Array) return list;
            foreach (var p in d.RootElement.EnumerateArray())
            {
                if (p.ValueKind != JsonValueKind.Array) continue;
                var f = p.EnumerateArray().Select(x => x.TryGetSingle(out var v) ? v : float.NaN).ToArray();
                if (f.Length >= 3 && !f.Take(3).Any(float.IsNaN)) list.Add(f);
            }
        }
        catch (JsonException) { }
        return list;
    }
}
