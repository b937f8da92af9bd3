/*
 * Each public mouse method validates the button and coordinates, resolves the target client
 * through ClientDirectory, and sends one QAMOUSE subcommand over IControlTransport. Result then
 * turns the reply into a MouseResult or a ToolError. Hold and idle timers share one lock and one
 * increasing token counter. Every armed timer captures its own token, so a callback whose map
 * entry has since been replaced or removed finds a mismatch and does nothing. The scheduler is
 * injectable; the default is a one-shot thread-pool timer.
 */
using System.Text.Json.Nodes;

namespace VALNOTRA.Mcp;

/// <summary>
/// Fields is passed through unchanged from the engine reply's ControlResponse.Fields.
/// </summary>
public sealed record MouseResult(int Pid, string Character, string Action, string Button, IReadOnlyList<string> Fields);

/// <summary>
/// Game mouse automation through the engine's <c>QAMOUSE</c> verb over the Control channel.
///
/// Hold policy: every held button is tracked as (appPid, button) together with an auto-release
/// timer; a hold is released by the server at its deadline (1 s by default, 5 s max per
/// <c>mouse_button</c>'s holdMs), never left for the player to clean up. Every mouse-tool call
/// that reaches the engine also refreshes a per-engine idle release (IdleOffMs) that switches
/// QAMOUSE off again after a quiet period in which no button is held.
/// </summary>
public sealed class MouseTools
{
    public const int DefaultHoldMs = 1000;
    public const int MaxHoldMs = 5000;
    public const int IdleOffMs = 15000;
    /// <summary>
    /// Coord accepts 0 through this value inclusive and rejects anything outside that range.
    /// </summary>
    public const int MaxCoord = 16384;

    /// <summary>Fixed refusal when the 'Allow automation tools' setting is off.</summary>
    public const string NotAvailable =
        "QAMOUSE not available: the setting 'Allow automation tools' is off. Switch it on in the GarteTro "
        + "Desktop app (Settings, Advanced), or launch a bundle staged with -QaTools";

    private readonly ClientDirectory _clients;
    private readonly IControlTransport _control;
    /// <summary>
    /// Called as (ms, action), it must run action once after ms milliseconds and stop the timer
    /// when the returned handle is disposed.
    /// </summary>
    private readonly Func<int, Action, IDisposable> _schedule;
    private readonly object _lock = new();
    /// <summary>
    /// Hold timers and idle timers both take a fresh value from this counter when armed, so tokens
    /// never repeat across the two maps.
    /// </summary>
    private long _token;
    /// <summary>
    /// Holds at most one entry per (pid, button); re-arming the same pair replaces its timer.
    /// </summary>
    private readonly Dictionary<(int Pid, string Button), (IDisposable Timer, long Token)> _held = new();
    private readonly Dictionary<int, (IDisposable Timer, long Token)> _idle = new();

    public MouseTools(ClientDirectory clients, IControlTransport control, Func<int, Action, IDisposable>? schedule = null)
    {
        _clients = clients;
        _control = control;
        // The default timer has an Infinite period, so it fires once. Exceptions from the callback
        // are swallowed because an unhandled exception on a thread-pool thread would end the
        // process.
        _schedule = schedule ?? ((ms, act) =>
        {
            return new System.Threading.Timer(_ =>
            {
                try { act(); } catch { }
            }, null, ms, System.Threading.Timeout.Infinite);
        });
    }

    public static string Button(string? b)
    {
        // Null, empty or whitespace means left; otherwise the value is trimmed and lower-cased, so
        // " Right " becomes "right".
        var v = string.IsNullOrWhiteSpace(b) ? "left" : b.Trim().ToLowerInvariant();
        return v is "left" or "right" or "middle" ? v : throw new ToolError("button must be left, right or middle");
    }

    private static string Coord(int v)
    {
        if (v < 0 || v > MaxCoord) throw new ToolError("coordinates are client-area pixels (0 or more)");
        // The invariant culture keeps the digits in the same form under any locale.
        return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public MouseResult Move(string? client, int x, int y, bool allowUnowned = false)
    {
        // Arguments are validated before the client is resolved, so bad input fails without
        // touching the client directory.
        var cx = Coord(x); var cy = Coord(y);
        var c = _clients.ResolveForAction(client, allowUnowned);
        return Send(c, "move", "", cx, cy);
    }

    public MouseResult Click(string? client, int x, int y, string? button = null, bool allowUnowned = false)
    {
        var b = Button(button);
        var cx = Coord(x); var cy = Coord(y);
        var c = _clients.ResolveForAction(client, allowUnowned);
        // The button is stored in the result and also sent as the first argument; a right click at
        // (10, 20) sends click right 10 20.
        return Send(c, "click", b, b, cx, cy);
    }

    public MouseResult Drag(string? client, int x1, int y1, int x2, int y2, string? button = null, int steps = 0, bool allowUnowned = false)
    {
        var b = Button(button);
        var ax = Coord(x1); var ay = Coord(y1); var bx = Coord(x2); var by = Coord(y2);
        if (steps < 0 || steps > 20) throw new ToolError("steps must be 1 to 20 (0 = default 8)");
        var c = _clients.ResolveForAction(client, allowUnowned);
        // When steps is 0, no steps argument is sent and the engine uses its own default; 1 to 20
        // is sent as the last argument.
        return steps == 0
            ? Send(c, "drag", b, b, ax, ay, bx, by)
            : Send(c, "drag", b, b, ax, ay, bx, by, steps.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    public MouseResult ButtonAction(string? client, string? action, string? button = null, int x = 0, int y = 0, int holdMs = 0, bool allowUnowned = false)
    {
        var b = Button(button);
        var act = (action ?? "").Trim().ToLowerInvariant();
        if (act == "up")
        {
            // up skips the coordinate and holdMs checks and resolves the client without the
            // allowUnowned opt-in.
            var target = _clients.Resolve(client); // release touches no foreign app
            var reply = _control.Mouse(target.Pid, "up", b);
            // The tracked hold is dropped only when the engine confirms the release; after a
            // failed up, the timer stays armed and still releases the button at its deadline.
            if (reply.Ok) Cancel(target.Pid, b);
            return Result(target, "up", b, reply);
        }
        if (act != "down") throw new ToolError("action must be down or up");
        // 0 means 1000 ms; a value such as 6000 or -1 throws before anything is sent.
        if (holdMs == 0) holdMs = DefaultHoldMs;
        if (holdMs < 1 || holdMs > MaxHoldMs)
            throw new ToolError($"holdMs must be 1 to {MaxHoldMs} (the server releases the button after it)");
        var cx = Coord(x); var cy = Coord(y);
        var c = _clients.ResolveForAction(client, allowUnowned);
        VALNOTRA.Control.ControlResponse r;
        // ArmRelease runs in finally, so a release timer is armed even when the down call throws
        // after the press could already have reached the engine.
        try        {            r = _control.Mouse(c.Pid, "down", b, cx, cy);        }
        finally        {
            ArmRelease(c.Pid, b, holdMs);
        }
        // This line is reached only when the down call returned. For an error reply, Result still
        // throws here, and the release timer stays armed.
        TouchIdle(c.Pid);
        return Result(c, "down", b, r);
    }

    /// <summary>
    /// Which held buttons the server is still holding (<c>appPid:button</c>), sorted ordinally.
    /// Read-only (no transport call).
    /// </summary>
    public IReadOnlyList<string> HeldButtons()
    {
        // The keys are copied under the lock because timer callbacks change _held from other
        // threads.
        lock (_lock)
            return _held.Keys.Select(k => $"{k.Pid}:{k.Button}").OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Final safety: cancels every timer, then releases the buttons and switches QAMOUSE off for
    /// every engine that had a hold or an idle timer. Safe to call more than once; errors are
    /// swallowed (it's a last-ditch best-effort cleanup path).
    /// </summary>
    public void ReleaseAll()
    {
        List<int> engines;
        lock (_lock)
        {
            // The engine list is taken before the maps are cleared. It covers each pid that has a
            // hold, an idle timer or both, and lists each pid once.
            engines = _held.Keys.Select(k => k.Pid).Concat(_idle.Keys).Distinct().ToList();
            foreach (var kv in _held.Values)
                try { kv.Timer.Dispose(); } catch { }
            foreach (var kv in _idle.Values)
                try { kv.Timer.Dispose(); } catch { }
            // After clearing, any timer callback that was already running finds no entry and
            // returns without sending anything.
            _held.Clear();
            _idle.Clear();
        }
        // Transport calls run outside the lock, so a slow engine cannot block timer callbacks or
        // other tool calls.
        foreach (var pid in engines)
        {
            // Each call has its own try, so a failed release still lets off run, and one failing
            // engine does not skip the rest.
            try { _control.Mouse(pid, "release"); } catch { }
            try { _control.Mouse(pid, "off"); } catch { }
        }
    }

    MouseResult Send(MarkedClient c, string sub, string button, params string[] args)
    {
        var r = _control.Mouse(c.Pid, sub, args);
        // The idle countdown restarts even when the reply is an error, but not when the transport
        // throws.
        TouchIdle(c.Pid);
        return Result(c, sub, button, r);
    }

    static MouseResult Result(MarkedClient c, string action, string button, VALNOTRA.Control.ControlResponse r)
    {
        if (!r.Ok)
        {
            // A null error becomes "error". IsRefusal then chooses between the fixed NotAvailable
            // text and a "mouse:" prefix.
            var msg = (r.Error ?? "error").Trim();
            if (VALNOTRA.Control.AutomationToolsSetting.IsRefusal(msg))
                throw new ToolError(NotAvailable);
            throw new ToolError($"mouse: {msg}");
        }
        return new MouseResult(c.Pid, c.Character, action, button, r.Fields);
    }

    void ArmRelease(int pid, string button, int ms)
    {
        long tok;
        lock (_lock)
        {
            // The newest holdMs wins: down with 5000 followed by down with 100 releases the button
            // after 100 ms.
            if (_held.Remove((pid, button), out var prior)) prior.Timer.Dispose();
            tok = ++_token;
            _held[(pid, button)] = (_schedule(ms, () => AutoRelease(pid, button, tok)), tok);
        }
    }

    void AutoRelease(int pid, string button, long token)
    {
        lock (_lock)
        {
            // A missing entry (cancelled, released elsewhere or cleared by ReleaseAll) or a
            // different token marks this callback as stale.
            if (!_held.TryGetValue((pid, button), out var cur) || cur.Token != token) return;
            _held.Remove((pid, button));
        }
        bool released;
        try
        {
            // If up fails or throws, a general release is sent as a best-effort fallback.
            released = _control.Mouse(pid, "up", button).Ok;
        }
        catch
        {
            released = false;
        }
        if (!released)
        {
            try { _control.Mouse(pid, "release"); } catch { }
        }
    }

    void Cancel(int pid, string button)
    {
        lock (_lock)
        {
            if (_held.Remove((pid, button), out var prior)) prior.Timer.Dispose();
        }
    }

    void TouchIdle(int pid)
    {
        long tok;
        lock (_lock)
        {
            // Each call restarts the full 15000 ms countdown, so off is sent only after 15 s with
            // no mouse call to that engine.
            if (_idle.Remove(pid, out var prior)) prior.Timer.Dispose();
            tok = ++_token;
            _idle[pid] = (_schedule(IdleOffMs, () => IdleOff(pid, tok)), tok);
        }
    }

    void IdleOff(int pid, long token)
    {
        lock (_lock)
        {
            if (!_idle.TryGetValue(pid, out var cur) || cur.Token != token) return;
            // While a button is still held, the idle timer re-arms instead of switching off.
            // TouchIdle re-enters _lock, which Monitor allows on the same thread.
            if (_held.Keys.Any(k => k.Pid == pid))
            {
                _idle.Remove(pid);
                TouchIdle(pid);
                return;
            }
            _idle.Remove(pid);
        }
        // off is sent outside the lock; a failure is ignored, and no idle timer remains for that
        // engine.
        try { _control.Mouse(pid, "off"); } catch { }
    }
}
