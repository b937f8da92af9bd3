using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>Where a zone run stands.</summary>
public enum IcRunState { Idle, Running, Completed, Failed, Stopped }

/// <summary>The outcome of one zone run.</summary>
public sealed class IcRunResult
{
    public IcRunState State { get; set; } = IcRunState.Idle;
    public int StepsRun { get; set; }
    public int StepsSkipped { get; set; }
    public int StepsNotImplemented { get; set; }
    public string LastMessage { get; set; }
}

/// <summary>What one step did: done, or failed with a reason; Skipped when a person skipped it.</summary>
public sealed class IcStepOutcome
{
    public bool Ok { get; init; }
    public bool Skipped { get; init; }
    public string Message { get; init; }
    public static readonly IcStepOutcome Done = new() { Ok = true };
    public static IcStepOutcome Fail(string why) => new() { Ok = false, Message = why };
    public static IcStepOutcome Skip(string why) => new() { Ok = true, Skipped = true, Message = why };
}

/// <summary>The run's view of one step as it executes: its variables and the stop check.</summary>
public sealed class IcStepContext
{
    private static readonly Regex Token = new(@"\{\{\s*([A-Za-z0-9_.]+)\s*\}\}", RegexOptions.CultureInvariant);

    public IcStepContext(IDictionary<string, string> vars, Func<bool> stop)
    {
        Vars = vars;
        Stop = stop ?? (() => false);
    }

    /// <summary>Run options plus the loop variables in scope.</summary>
    public IDictionary<string, string> Vars { get; }
    public Func<bool> Stop { get; }
    /// <summary>The step's path in the file, e.g. steps[2].steps[0].</summary>
    public string Path { get; set; }

    /// <summary>Fills each {{name}} from the variables; an unknown name stays as written.</summary>
    public string Expand(string text) =>
        text == null ? null : Token.Replace(text, m => Vars.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);

    /// <summary>Sleeps up to ms in short slices; false when a stop came first.</summary>
    public bool Sleep(long ms)
    {
        var until = Environment.TickCount64 + Math.Max(0, ms);
        while (Environment.TickCount64 < until)
        {
            if (Stop()) return false;
            Thread.Sleep((int)Math.Min(50, Math.Max(1, until - Environment.TickCount64)));
        }
        return !Stop();
    }
}

/// <summary>The game side of a zone run: it says which steps it can do, does them and
/// answers the leaf conditions (e.g. inCombat, zone, a LavishScript expression).</summary>
public interface IIcSink
{
    IcStepSupport Classify(IcStep step);
    IcStepOutcome Execute(IcStep step, IcStepContext ctx);
    /// <summary>One leaf condition: kind (a JSON key, or "expr" for a string) and its raw JSON body;
    /// null when it cannot be told.</summary>
    bool? Test(string kind, string body, IcStepContext ctx);
    /// <summary>True when a wait should end early (a stop or a pending skip).</summary>
    bool WaitCancelled { get; }
}

/// <summary>Actor positions for forEach find loops.</summary>
public interface IIcActorQuery
{
    IReadOnlyList<float[]> FindActors(string query, IcStepContext ctx);
}

/// <summary>The leader's own result of the last step (a chat verdict), or null.</summary>
public interface IIcResultSource
{
    string TakeResult();
}

/// <summary>The group's state as the run checks it.</summary>
public interface IIcGroupWatch
{
    /// <summary>Why the group cannot go on (a wipe, who is dead), or null while it can.</summary>
    string DeathReason();
}

/// <summary>Gets the character back on its feet and to the zone entrance after a wipe.</summary>
public interface IBradetroIcWipeRecovery
{
    bool Recover(IcZoneFile file, Func<bool> stop, Action<string> log);
}

/// <summary>
/// Walks a zone file's step tree: enter, steps, exit (or a chained run:json file), with the
/// flow steps wait, repeat and forEach, and the envelope when / onFail / throttleMs. A failing
/// step with the group dead runs onWipe, the wipe recovery and afterWipe, then the list again
/// (up to the file's wipeAttempts). Stops at the next step boundary after <see cref="Stop"/>.
/// </summary>
public sealed class IcEngine
{
    private readonly IcZoneFile _file;
    private readonly IIcSink _sink;
    private readonly Action<string> _log;
    private readonly Dictionary<string, string> _vars;
    private readonly Dictionary<IcStep, long> _lastRun = new();
    private readonly IcRunResult _result = new();
    private volatile bool _stop;
    private volatile string _current;
    private int _wipes;

    public IcEngine(IcZoneFile file, IIcSink sink, IDictionary<string, string> runOptions = null, Action<string> log = null)
    {
        _file = file ?? throw new ArgumentNullException(nameof(file));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
        _log = log ?? (_ => { });
        _vars = new Dictionary<string, string>(runOptions ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
    }

    public IIcActorQuery ActorQuery { get; init; }
    public IIcResultSource ResultSource { get; init; }
    /// <summary>Loads the file a run:json names; null when it cannot be read.</summary>
    public Func<string, IcZoneFile> RunJsonLoader { get; init; }
    /// <summary>Asked at manual steps; null answers Continue after logging the step.</summary>
    public IIcManualPrompter Manual { get; init; }
    public IIcGroupWatch GroupWatch { get; init; }
    public Func<bool> LeaderInCombat { get; init; }
    public IcSafetyWatch Safety { get; init; }
    public IBradetroIcWipeRecovery WipeRecovery { get; init; }
    /// <summary>Wait for the leader to leave combat before a named step.</summary>
    public bool GatherBeforeNamed { get; init; }
    public Action<string> NamedBlockEnded { get; init; }
    /// <summary>Called when the run cannot go on; answers what it did, or null when it did nothing.</summary>
    public Func<Func<bool>, string> CallToGuildHall { get; init; }
    /// <summary>Told (alert id, text) when the group wipes and when the run gives up after its wipe attempts.</summary>
    public Action<string, string> Alert { get; init; }

    public IcRunState State { get; private set; } = IcRunState.Idle;
    /// <summary>The step id (or path) being executed, or null between steps.</summary>
    public string CurrentStep => _current;

    public void Stop() => _stop = true;

    private bool Stopped => _stop;

    public IcRunResult Run()
    {
        State = IcRunState.Running;
        string failure = null;
        try
        {
            var file = _file;
            if (file.HasRun)
            {
                if (!string.IsNullOrWhiteSpace(file.RunIss))
                {
                    var script = new IcStep { Kind = IcStepKind.RunScript, RawKind = "runScript", StepId = "run", SourcePath = "run" };
                    script.Args.Set("script", file.RunIss);
                    failure = RunList(new List<IcStep> { script }, "run", false);
                    return Finish(failure);
                }
                file = RunJsonLoader?.Invoke(file.RunJson);
                if (file == null) return Finish("run:json: cannot load '" + _file.RunJson + "'");
                _log($"[ic] run:json -> {file.FileLabel}");
            }
            failure = RunList(file.Enter, "enter", false);
            if (failure == null) failure = RunWithWipes(file);
            if (failure == null) failure = RunList(file.Exit, "exit", false);
            return Finish(failure);
        }
        catch (Exception ex)
        {
            return Finish("engine EX " + ex.GetType().Name + ": " + ex.Message);
        }
        finally { _current = null; }
    }

    // The main steps, again after each recovered wipe, while attempts remain.
    private string RunWithWipes(IcZoneFile file)
    {
        while (true)
        {
            var failure = RunList(file.Steps, "steps", false);
            if (failure == null || Stopped) return failure;
            var dead = GroupWatch?.DeathReason();
            if (dead == null) return failure;
            if (_wipes >= Math.Max(0, file.WipeAttempts))
            {
                Alert?.Invoke("bradetro.instances.gave_up", $"{file.FullName}: gave up after {_wipes} wipe(s): {failure}");
                return failure;
            }
            _wipes++;
            _log($"[ic] wipe {_wipes}/{file.WipeAttempts}: {dead}");
            Alert?.Invoke("bradetro.instances.wipe", $"{file.FullName}: wipe {_wipes}/{file.WipeAttempts}: {dead}");
            if (RunList(file.OnWipe, "onWipe", false) is { } w) return "onWipe: " + w;
            if (WipeRecovery != null && !WipeRecovery.Recover(file, () => Stopped, _log))
                return Stopped ? null : "wipe recovery failed";
            if (RunList(file.AfterWipe, "afterWipe", false) is { } a) return "afterWipe: " + a;
            _lastRun.Clear();
        }
    }

    private IcRunResult Finish(string failure)
    {
        if (Stopped) { State = IcRunState.Stopped; _result.LastMessage ??= "stopped"; }
        else if (failure != null)
        {
            State = IcRunState.Failed;
            _result.LastMessage = failure;
            try { if (CallToGuildHall?.Invoke(() => Stopped) is { } gh) _log("[ic] " + gh); } catch { }
        }
        else State = IcRunState.Completed;
        _result.State = State;
        return _result;
    }

    // Runs a list in order; the failure that ends it, or null. A stop ends it with null.
    private string RunList(List<IcStep> list, string prefix, bool insideLoop)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (Stopped) return null;
            var step = list[i];
            if (step == null) continue;
            var path = step.SourcePath ?? $"{prefix}[{i}]";
            var why = RunStep(step, path, insideLoop);
            if (why == null || Stopped) continue;
            var onFail = step.OnFail ?? (insideLoop || step.Kind is IcStepKind.ForEach or IcStepKind.Repeat ? "proceed" : "fail");
            if (onFail == "proceed") { _log($"[ic] {path}: {why} - proceeding"); continue; }
            return $"{path}: {why}";
        }
        return null;
    }

    // One step; the reason it failed, or null.
    private string RunStep(IcStep step, string path, bool insideLoop)
    {
        var ctx = new IcStepContext(_vars, () => Stopped) { Path = path };
        if (step.When != null)
        {
            var holds = Condition(step.When, ctx);
            if (holds != true)
            {
                _result.StepsSkipped++;
                _log($"[ic] {path}: skipped (when {(holds == null ? "unreadable" : "false")})");
                return null;
            }
        }
        if (step.ThrottleMs > 0 && _lastRun.TryGetValue(step, out var last))
        {
            var left = last + step.ThrottleMs - Environment.TickCount64;
            if (left > 0 && !ctx.Sleep(left)) return null;
        }
        _lastRun[step] = Environment.TickCount64;
        if (Safety?.Check() is { } unsafeWhy) { Stop(); _result.LastMessage = unsafeWhy; return unsafeWhy; }
        _current = step.StepId ?? path;

        switch (step.Kind)
        {
            case IcStepKind.Comment:
                _result.StepsRun++;
                return null;
            case IcStepKind.Wait:
                _result.StepsRun++;
                return Wait(step, ctx);
            case IcStepKind.Repeat:
                _result.StepsRun++;
                return Repeat(step, path, ctx);
            case IcStepKind.ForEach:
                _result.StepsRun++;
                return ForEach(step, path, ctx);
        }

        var support = _sink.Classify(step);
        if (support.Manual || step.Kind == IcStepKind.Unmapped)
        {
            var prompt = step.Kind == IcStepKind.Unmapped ? IcManualText.ForUnmapped(step) : IcManualText.ForSink(step);
            var answer = Manual?.Ask(prompt, () => Stopped) ?? IcManualAnswer.Continue;
            _log($"[ic] {path}: manual step '{prompt.Text}' -> {answer}");
            if (answer == IcManualAnswer.Stop) { Stop(); return null; }
            if (answer == IcManualAnswer.Skip) { _result.StepsSkipped++; return null; }
            _result.StepsRun++;
            return RunChildren(step, path, insideLoop);
        }
        if (!support.Executable)
        {
            _result.StepsNotImplemented++;
            return "not implemented: " + (support.Reason ?? step.RawKind);
        }
        if (step.Kind == IcStepKind.Named && GatherBeforeNamed && LeaderInCombat != null)
        {
            while (LeaderInCombat() && ctx.Sleep(250)) { }
            if (Stopped) return null;
        }

        IcStepOutcome outcome;
        try { outcome = _sink.Execute(step, ctx) ?? IcStepOutcome.Fail("no outcome"); }
        catch (Exception ex) { outcome = IcStepOutcome.Fail(ex.GetType().Name + ": " + ex.Message); }
        var verdict = ResultSource?.TakeResult();
        if (outcome.Skipped) { _result.StepsSkipped++; return null; }
        _result.StepsRun++;
        if (step.Kind == IcStepKind.Named)
            try { NamedBlockEnded?.Invoke(step.Args.Get("name")); } catch { }
        if (!outcome.Ok)
            return outcome.Message + (verdict == null ? "" : " (" + verdict + ")");
        return RunChildren(step, path, insideLoop);
    }

    private string RunChildren(IcStep step, string path, bool insideLoop)
    {
        if (step.Steps.Count == 0) return null;
        return RunList(step.Steps, path + ".steps", insideLoop);
    }

    private string Wait(IcStep step, IcStepContext ctx)
    {
        var w = step.Wait ?? new IcWait { IsFixed = true };
        var until = Environment.TickCount64 + Math.Max(0, w.LimitMs);
        if (w.IsFixed)
        {
            // A fixed wait runs out its time in slices; a stop or a skip ends it, as below.
            while (Environment.TickCount64 < until && !_sink.WaitCancelled && ctx.Sleep(Math.Min(100, until - Environment.TickCount64))) { }
            return null;
        }
        while (true)
        {
            if (Condition(w.Condition, ctx) == true) return null;
            if (Stopped) return null;
            if (_sink.WaitCancelled) return null;
            if (Environment.TickCount64 >= until) break;
            ctx.Sleep(Math.Min(100, until - Environment.TickCount64));
        }
        var onTimeout = (w.OnTimeout ?? "fail").Trim();
        if (string.Equals(onTimeout, "proceed", StringComparison.OrdinalIgnoreCase))
        {
            _log($"[ic] {ctx.Path}: wait timed out after {w.LimitMs} ms - proceeding");
            return null;
        }
        return $"wait timed out after {w.LimitMs} ms";
    }

    private string Repeat(IcStep step, string path, IcStepContext ctx)
    {
        var r = step.Repeat ?? new IcRepeat { Times = 0 };
        var started = Environment.TickCount64;
        int max = r.Until != null ? Math.Max(0, r.Max) : Math.Max(0, r.Times ?? 0);
        for (int i = 0; i < max && !Stopped; i++)
        {
            if (r.Until != null && Condition(r.Until, ctx) == true) return null;
            if (r.Until != null && r.LimitMs > 0 && Environment.TickCount64 - started >= r.LimitMs)
                return $"repeat until: {r.LimitMs} ms passed";
            if (RunChildren(step, path, true) is { } why) return why;
        }
        if (r.Until != null && !Stopped && Condition(r.Until, ctx) != true)
            return $"repeat until: not met after {max} time(s)";
        return null;
    }

    private string ForEach(IcStep step, string path, IcStepContext ctx)
    {
        var fe = step.ForEach ?? new IcForEach();
        IReadOnlyList<float[]> points = fe.Spots;
        if (fe.Spots.Count == 0 && fe.Find != null)
        {
            if (ActorQuery == null) return "forEach find: no actor query";
            points = ActorQuery.FindActors(Unquote(fe.Find), ctx) ?? Array.Empty<float[]>();
        }
        int n = fe.Max > 0 ? Math.Min(fe.Max, points.Count) : points.Count;
        var name = string.IsNullOrWhiteSpace(fe.As) ? "it" : fe.As;
        string[] keys = { name, name + ".x", name + ".y", name + ".z" };
        try
        {
            for (int i = 0; i < n && !Stopped; i++)
            {
                var p = points[i];
                _vars[name] = string.Join(" ", p.Select(f => f.ToString(CultureInfo.InvariantCulture)));
                for (int a = 1; a < keys.Length && a <= p.Length; a++)
                    _vars[keys[a]] = p[a - 1].ToString(CultureInfo.InvariantCulture);
                if (RunChildren(step, path, true) is { } why) return why;
            }
            return null;
        }
        finally
        {
            // The loop variable is in scope inside the loop only.
            foreach (var k in keys) _vars.Remove(k);
        }
    }

    private static string Unquote(string raw)
    {
        try
        {
            using var d = JsonDocument.Parse(raw);
            return d.RootElement.ValueKind == JsonValueKind.String ? d.RootElement.GetString() : raw;
        }
        catch (JsonException) { return raw; }
    }

    /// <summary>A when / wait / until condition as the file holds it (raw JSON): a string is
    /// one expression; an object holds conditions that must all hold ("not" and "any" nest);
    /// an array, the same. Null when a leaf cannot be told.</summary>
    private bool? Condition(string raw, IcStepContext ctx)
    {
        if (string.IsNullOrWhiteSpace(raw)) return true;
        try
        {
            using var d = JsonDocument.Parse(raw);
            return Eval(d.RootElement, ctx);
        }
        catch (JsonException) { return _sink.Test("expr", raw, ctx); }
    }

    private bool? Eval(JsonElement e, IcStepContext ctx)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.String: return _sink.Test("expr", e.GetString(), ctx);
            case JsonValueKind.Array:
                bool? all = true;
                foreach (var x in e.EnumerateArray())
                {
                    var v = Eval(x, ctx);
                    if (v == false) return false;
                    if (v == null) all = null;
                }
                return all;
            case JsonValueKind.Object:
                bool? every = true;
                foreach (var p in e.EnumerateObject())
                {
                    if (p.Name.StartsWith("_", StringComparison.Ordinal)) continue;
                    bool? v;
                    if (string.Equals(p.Name, "not", StringComparison.OrdinalIgnoreCase))
                        v = Eval(p.Value, ctx) is { } b ? !b : null;
                    else if (string.Equals(p.Name, "any", StringComparison.OrdinalIgnoreCase))
                        v = Any(p.Value, ctx);
                    else
                        v = _sink.Test(p.Name, p.Value.GetRawText(), ctx);
                    if (v == false) return false;
                    if (v == null) every = null;
                }
                return every;
            default:
                return null;
        }
    }

    private bool? Any(JsonElement e, IcStepContext ctx)
    {
        if (e.ValueKind != JsonValueKind.Array) return Eval(e, ctx);
        bool? any = false;
        foreach (var x in e.EnumerateArray())
        {
            var v = Eval(x, ctx);
            if (v == true) return true;
            if (v == null) any = null;
        }
        return any;
    }
}
