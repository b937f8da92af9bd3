using System.Text.Json;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>
/// Watches a zone run for the operator: what runs now (the run word the fleet sees), pause
/// and skip between steps, and the manual-step prompt answered by `huanic continue|skip|stop`.
/// Each run is recorded in the <see cref="History"/>.
/// </summary>
public sealed class BradetroIcRunMonitor : IIcManualPrompter
{
    private readonly object _gate = new();
    private volatile bool _paused;
    private volatile bool _skip;
    private IcManualPrompt _prompt;
    private IcManualAnswer? _answer;

    public BradetroIcRunMonitor(BradetroIcRunHistory history = null, Action<string> log = null)
    {
        History = history;
        Log = log ?? (_ => { });
    }

    public BradetroIcRunHistory History { get; }
    public Action<string> Log { get; }
    public bool Paused => _paused;
    public bool SkipPending => _skip;
    /// <summary>What this client is doing, for the fleet roster: "" when no run.</summary>
    public string RunWord { get; private set; } = "";
    public string RunLabel { get; private set; }
    public string Step { get; private set; }
    /// <summary>The manual step waiting for an answer, or null.</summary>
    public IcManualPrompt Pending { get { lock (_gate) return _prompt; } }

    public void BeginRun(string label, string runId, string zone, IReadOnlyList<string> named)
    {
        RunLabel = label;
        RunWord = "IC " + zone;
        _paused = false;
        _skip = false;
        History?.Begin(runId ?? Guid.NewGuid().ToString("N")[..8], label, zone, named);
    }

    public void EndRun(IcRunResult result)
    {
        RunWord = "";
        Step = null;
        lock (_gate) { _prompt = null; Monitor.PulseAll(_gate); }
        History?.End(result);
    }

    public void Pause() => _paused = true;
    public void Resume() => _paused = false;

    /// <summary>Skips the current step (or answers a pending manual step with Skip).</summary>
    public void RequestSkip()
    {
        lock (_gate)
        {
            if (_prompt != null) { _answer = IcManualAnswer.Skip; Monitor.PulseAll(_gate); return; }
        }
        _skip = true;
    }

    /// <summary>Takes a pending skip: true once per request.</summary>
    public bool TakeSkip()
    {
        if (!_skip) return false;
        _skip = false;
        return true;
    }

    /// <summary>Answers the pending manual step; false when none waits.</summary>
    public bool Answer(IcManualAnswer answer)
    {
        lock (_gate)
        {
            if (_prompt == null) return false;
            _answer = answer;
            Monitor.PulseAll(_gate);
            return true;
        }
    }

    public IcManualAnswer Ask(IcManualPrompt prompt, Func<bool> stopRequested)
    {
        lock (_gate)
        {
            _prompt = prompt;
            _answer = null;
            Log($"[ic] MANUAL {prompt.Path} {prompt.Kind}: {prompt.Text} - answer with huanic continue|skip|stop");
            while (_answer == null && _prompt != null)
            {
                if (stopRequested?.Invoke() == true) { _prompt = null; return IcManualAnswer.Stop; }
                Monitor.Wait(_gate, 200);
            }
            var a = _answer ?? IcManualAnswer.Stop;
            _prompt = null;
            return a;
        }
    }

    /// <summary>The sink as the monitor sees it: each step waits out a pause, a pending skip
    /// skips it, and waits end early on a stop or a skip.</summary>
    public IIcSink Wrap(IIcSink inner, Func<bool> stop) => new Watched(this, inner, stop);

    private sealed class Watched : IIcSink
    {
        private readonly BradetroIcRunMonitor _m;
        private readonly IIcSink _inner;
        private readonly Func<bool> _stop;

        public Watched(BradetroIcRunMonitor m, IIcSink inner, Func<bool> stop) { _m = m; _inner = inner; _stop = stop ?? (() => false); }

        public IcStepSupport Classify(IcStep step) => _inner.Classify(step);
        public bool? Test(string kind, string body, IcStepContext ctx) => _inner.Test(kind, body, ctx);
        // The skip is taken first: the wait it ends is the step it skips, not the next one.
        public bool WaitCancelled => _m.TakeSkip() || _inner.WaitCancelled || _stop();

        public IcStepOutcome Execute(IcStep step, IcStepContext ctx)
        {
            while (_m._paused && !_stop()) Thread.Sleep(100);
            if (_m.TakeSkip()) return IcStepOutcome.Skip("skipped by the operator");
            _m.Step = step.StepId ?? ctx.Path;
            _m.History?.Step(_m.Step);
            return _inner.Execute(step, ctx);
        }
    }
}

/// <summary>The run history: one JSON line per finished run (label, zone, named, steps, travel
/// time, outcome), appended to a file.</summary>
public sealed class BradetroIcRunHistory
{
    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, object> _run;

    public BradetroIcRunHistory(string path) { _path = path; }

    /// <summary>The named mobs of a file, in step order, each once.</summary>
    public static IReadOnlyList<string> NamedOf(IcZoneFile file)
    {
        var list = new List<string>();
        if (file == null) return list;
        foreach (var s in file.AllSteps())
            if (s.Kind == IcStepKind.Named && s.Args.Get("name") is { } n && !string.IsNullOrWhiteSpace(n)
                && !list.Contains(n.Trim(), StringComparer.OrdinalIgnoreCase))
                list.Add(n.Trim());
        return list;
    }

    public void Begin(string runId, string label, string zone, IReadOnlyList<string> named)
    {
        lock (_gate)
            _run = new Dictionary<string, object>
            {
                ["runId"] = runId, ["file"] = label, ["zone"] = zone, ["named"] = named ?? Array.Empty<string>(),
                ["started"] = DateTime.UtcNow.ToString("o"), ["steps"] = 0, ["travelMs"] = 0L,
            };
    }

    public void Step(string step)
    {
        lock (_gate) if (_run != null) { _run["steps"] = (int)_run["steps"] + 1; _run["lastStep"] = step; }
    }

    /// <summary>Notes the travel phase's time for the run in progress.</summary>
    public void Travel(long ms)
    {
        lock (_gate) if (_run != null) _run["travelMs"] = ms;
    }

    public void End(IcRunResult result)
    {
        string line;
        lock (_gate)
        {
            if (_run == null) return;
            _run["ended"] = DateTime.UtcNow.ToString("o");
            _run["state"] = (result?.State ?? IcRunState.Idle).ToString();
            _run["message"] = result?.LastMessage ?? "";
            line = JsonSerializer.Serialize(_run);
            _run = null;
        }
        if (string.IsNullOrEmpty(_path)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.AppendAllText(_path, line + Environment.NewLine);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
