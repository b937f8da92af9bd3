using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using VALNOTRA.Control;

namespace VALNOTRA.Mcp;

/// <summary>
/// The v2 game-interaction tools: key sending, waiting, chat reading, ui_text. They resolve the
/// receiving client (explicitly or deterministically), then talk to it over its control channel.
/// <para>
/// These tools PROBE a running client; they never start or end one, and no process handle is
/// ever created or kept.
/// </para> </summary>
public sealed class GameTools {
    /// <summary>How long a "hold" press keeps the game key down before the server releases it.</summary>
    public const int DefaultHoldMs = 3000;
    /// <summary>
    /// Upper bound for holdMs; with up to 3 release retries 1000 ms apart, the last release attempt
    /// can come as late as holdMs + 3000 ms after the press.
    /// </summary>
    public const int MaxHoldMs = 10000;
    /// <summary>
    /// The wait clamp: 300000 ms is five minutes.
    /// </summary>
    public const int MaxWaitMs = 300000;
    public const int PollMs = 500;

    private readonly ClientDirectory _clients;
    private readonly IControlTransport _control;
    private readonly LogLocator _logs;
    private readonly IWindowFacts _facts;
    private readonly Func<long> _nowMs;
    private readonly Action<int> _sleep;

    /// <summary>A "hold" must be undone no matter what happens between the press and its
    /// release: so each held key carries its own timer, server-side, independent of whichever
    /// call asked for it. Function-valued exactly like the waits' clock and sleep: production
    /// arms a real one; tests pass one that never fires, then fire it themselves and watch what
    /// it does.</summary>
    private readonly Func<int, Action, IDisposable> _schedule;
    // A failed release (timeout, window gone, refusal) must not strand the key:
    // 3 retries, 1s apart, after the first attempt.
    public const int ReleaseRetries = 3;
    public const int ReleaseRetryMs = 1000;
    private long _holdToken;
    /// <summary>
    /// Keyed by pid and lower-cased key name, so one client has at most one pending release per key
    /// and "W" and "w" share a slot.
    /// </summary>
    private readonly Dictionary<(int Pid, string Key), Held> _held = new();

    /// <summary>1-12 letters/digits (function keys: f1, f2...). No chording, no punctuation.</summary>
    private static readonly Regex KeyRe = new("^[A-Za-z0-9]{1,12}$", RegexOptions.Compiled);

    public GameTools(
        ClientDirectory clients, IControlTransport control, LogLocator logs, IWindowFacts facts,
        Func<long>? nowMs = null, Action<int>? sleep = null, Func<int, Action, IDisposable>? schedule = null) {
        _clients = clients;
        _control = control;
        _logs = logs;
        _facts = facts;
        var sw = Stopwatch.StartNew();
        // The default clock is elapsed time since construction, not wall time, so a system clock
        // change cannot stretch or cut a wait.
        _nowMs = nowMs ?? (() => sw.ElapsedMilliseconds);
        _sleep = sleep ?? Thread.Sleep;
        _schedule = schedule ?? RealSchedule;
    }

    /// <summary>Send a key to one marked client through its own control channel. A tap presses
    /// and releases, a hold keeps the key down until the server releases it after holdMs (or an
    /// explicit release), a release lets go of a held key.</summary>
    public PressResult PressKey(string? client, string key, string? mode, int holdMs, bool allowUnowned = false) {
        var keyText = (key ?? "").Trim();
        if (!KeyRe.IsMatch(keyText)) throw new ToolError("key must be a key name of 1 to 12 letters or digits (e.g. w, space, f1)");
        var m = string.IsNullOrWhiteSpace(mode) ? "tap" : mode!.Trim().ToLowerInvariant();
        if (m is not ("tap" or "hold" or "release")) throw new ToolError("mode must be tap, hold or release");
        if (m == "hold") {
            // Zero means "use the default" (3000 ms); a negative or over-limit value is refused
            // rather than clamped.
            if (holdMs == 0) holdMs = DefaultHoldMs;
            if (holdMs is < 1 or > MaxHoldMs) throw new ToolError($"holdMs must be 1 to {MaxHoldMs} (the server releases the key after it)");
        } else holdMs = 0;
        // A release must find the client the press went to; everything else stays under the
        // owned-target rule: a client nobody owns is refused up front.
        var c = m == "release" ? _clients.Resolve(client) : _clients.ResolveForAction(client, allowUnowned);
        // The id uses the lower-cased key while keyText keeps the caller's spelling for the
        // command sent to the client.
        var id = (c.Pid, keyText.ToLowerInvariant());
        if (m == "release") {
            // Releasing what was never held is harmless. The "hold" already underway must not
            // fire later and release whatever happens to be held by then.
            var reply = _control.Press(c.Pid, keyText, "release");
            // The hold is cancelled only when the release succeeded; after a failed release the
            // armed timer still fires and tries again.
            if (reply.Ok) CancelHold(id);
            return new PressResult(c.Pid, c.Character, keyText, m, 0, Ok(reply).Fields);
        }
        // With the input route off (MB3) presses drive the window in the FOREGROUND, so a press
        // for another client would land in whatever is in front instead: unless the route is
        // known to be armed, the client's window must be the foreground one.
        var (armed, keyguard) = InputRoute(c);
        // An unreadable route (null) is treated like "off", and a client with no window handle can
        // never count as the foreground window.
        if (armed != true && (c.WindowHandle == IntPtr.Zero || _facts.ForegroundWindow() != c.WindowHandle)) {
            throw new ToolError(armed == false
                ? "refused: background input is off in this client (MB3 off), so the key would go to the window in front; arm it again (MB3 on) or bring the client to the foreground"
                : "refused: could not read the client's input route (MB3 status) and the client window is not in the foreground");
        }
        if (m == "tap") return new PressResult(c.Pid, c.Character, keyText, m, 0, Ok(_control.Press(c.Pid, keyText, "tap")).Fields, armed, keyguard);
        ControlResponse held;
        try {
            held = _control.Press(c.Pid, keyText, "hold");
        } finally {
            // Armed as soon as the press command has been attempted, also when it fails: the
            // command may have put the key down before it answered, so the server-side timer
            // releases it either way.
            ArmRelease(id, keyText, holdMs);
        }
        // Ok throws when the client refused the hold, but by then the release timer is already
        // armed.
        return new PressResult(c.Pid, c.Character, keyText, m, holdMs, Ok(held).Fields, armed, keyguard);
    }

    /// <summary>What the server is holding right now, for the host's exit cleanup and
    /// diagnostics. Output is sorted ordinally, so the tool surface is stable across Dictionary
    /// internals.</summary>
    public IReadOnlyList<string> HeldKeys() {
        // Entries read "pid:key" with the key lower-cased, for example "4120:w".
        lock (_held) return _held.Keys.Select(h => $"{h.Pid}:{h.Key}").OrderBy(x => x, StringComparer.Ordinal).ToList();
    }

    /// <summary>Release every key the server is holding NOW. Called by the host on exit so a
    /// hold timer cannot fire later and release a key into whatever a recycled pid has become.
    /// Best-effort: failures are ignored.</summary>
    public void ReleaseAll() {
        List<KeyValuePair<(int Pid, string Key), Held>> todo;
        // Snapshot and clear under the lock, then release outside it; any timer that still fires
        // afterwards finds no entry and returns.
        lock (_held) { todo = _held.ToList(); _held.Clear(); }
        foreach (var (id, hold) in todo) {
            try { hold.Timer.Dispose(); } catch { }
            try { _control.Press(id.Pid, hold.KeyText, "release"); } catch { }
        }
    }

    // ---------------- hold-release scheduler ----------------

    /// <summary>(Re)arm the server-side release for one client's key. Whatever was armed for the
    /// same (client, key) is replaced and disposed: pressing the same key twice must not leave
    /// an earlier timer behind to release the later press early (that would silently shorten the
    /// second hold). </summary>
    private void ArmRelease((int Pid, string Key) id, string keyText, int ms, int retriesLeft = ReleaseRetries) {
        long token;
        lock (_held) {
            if (_held.Remove(id, out var old)) old.Timer.Dispose();
            // Each arm gets a fresh token captured by its callback, so a replaced timer that fires
            // anyway fails the token check in AutoRelease and does nothing.
            token = ++_holdToken;
            // Scheduling and storing happen inside the lock: a timer that fires at once blocks in
            // AutoRelease until its entry exists.
            _held[id] = new Held(keyText, _schedule(ms, () => AutoRelease(id, token, retriesLeft)), token);
        }
    }

    // Fires when a hold's time is up. A failed release is retried after ReleaseRetryMs, at most
    // ReleaseRetries times.
    private void AutoRelease((int Pid, string Key) id, long token, int retriesLeft) {
        Held? stillMine;
        lock (_held) {
            if (!_held.TryGetValue(id, out stillMine) || stillMine.Token != token) return; // released or re-armed since
            // The entry is removed before the release is sent, so the command goes out without the
            // lock and a cancel or re-arm during it finds nothing to undo.
            _held.Remove(id);
        }
        bool ok;
        try { ok = _control.Press(id.Pid, stillMine.KeyText, "release").Ok; } catch { ok = false; }
        // Retry only while the client is still marked: a dead pid reads unmarked and the
        // retries stop there (bounded either way).
        if (!ok && retriesLeft > 0 && _clients.ListMarked().Any(m => m.Pid == id.Pid)) ArmRelease(id, stillMine.KeyText, ReleaseRetryMs, retriesLeft - 1);
    }

    private void CancelHold((int Pid, string Key) id) {
        lock (_held) {
            if (_held.Remove(id, out var old)) old.Timer.Dispose();
        }
    }

    private sealed record Held(string KeyText, IDisposable Timer, long Token);

    /// <summary>INPUT STATUS read for the route decision, each flag from its field in the status
    /// reply. A client too old to answer (or any transport error) yields null for that flag:
    /// unknown cannot masquerade as certain.</summary>
    private (bool? Armed, bool? KeyGuard) InputRoute(MarkedClient c) {
        try {
            var s = _control.InputStatus(c.Pid);
            // FirstOrDefault(StartsWith), not a positional read: the status may carry further
            // fields.
            bool? Flag(string name) {
                var f = s.Fields.FirstOrDefault(x => x != null && x.StartsWith(name + "=", StringComparison.Ordinal));
                // "armed=1" gives true, "armed=" with any other value gives false, a missing field
                // gives null.
                return f == null ? null : f[(name.Length + 1)..] == "1";
            }
            return s.Ok ? (Flag("armed"), Flag("keyguard")) : (null, null);
        } catch { return (null, null); }
    }

    private static IDisposable RealSchedule(int ms, Action a) {
        // One-shot timer (no period); disposing it before it fires cancels the release.
        return new Timer(_ => {
            // Exceptions are swallowed because an unhandled exception in a thread-pool timer
            // callback ends the process.
            try { a(); } catch { }
        }, null, ms, Timeout.Infinite);
    }

    // ---------------- waits ----------------

    /// <summary>The supported conditions.</summary>
    public static readonly IReadOnlyList<string> Conditions = new[] {
        "in_combat", "out_of_combat", "in_world", "zone_is", "expression_true", "log_line", "chat_line", "ui_text",
    };

    /// <summary>Poll a marked client until a condition holds or the timeout passes. Resolution is
    /// the standard deterministic rule (the single marked client, or the one named in `client`);
    /// a character name with no marked client among the slots is reported, not guessed.</summary>
    public WaitResult WaitFor(string? client, string condition, string? value, int timeoutMs,
        string? window = null, string? selector = null) {
        var cond = (condition ?? "").Trim().ToLowerInvariant();
        if (!Conditions.Contains(cond)) throw new ToolError("condition must be one of: " + string.Join(", ", Conditions));
        // Zero or negative means 30 seconds; anything over MaxWaitMs is clamped, not refused.
        if (timeoutMs <= 0) timeoutMs = 30_000;
        if (timeoutMs > MaxWaitMs) timeoutMs = MaxWaitMs;
        var started = _nowMs();
        // The client may not be there yet (a fresh logout wait): resolve until it appears or the
        // clock runs out, never forever.
        MarkedClient? found;
        while ((found = _clients.ResolveOrNull(client)) == null) {
            var waited = _nowMs() - started;
            // Pid 0 in the result marks that no client was ever resolved.
            if (waited >= timeoutMs) return new WaitResult(0, (client ?? "").Trim(), cond, false, waited, $"timeout (no marked client with that character name appeared){LoginScreenNote(null)}");
            _sleep(PollMs);
        }
        MarkedClient target = found;
        // The time spent resolving comes out of the budget: 30000 ms with 4000 ms spent leaves
        // 26000. The floor of 1 keeps the budget positive.
        timeoutMs = Math.Max(1, timeoutMs - (int)(_nowMs() - started));

        ILineSource? follower = null;
        Func<string?> check;
        switch (cond) {
            case "in_combat":
                check = () => IsTrue(EvalText(target, "${Me.InCombat}")) ? "Me.InCombat=TRUE" : null;
                break;
            case "out_of_combat":
                check = () => IsFalse(EvalText(target, "${Me.InCombat}")) ? "Me.InCombat=FALSE" : null;
                break;
            case "in_world":
                check = () => InWorld(StatusOf(target));
                break;
            case "zone_is":
                check = ZoneIs(target, Need(value, "zone name"));
                break;
            case "expression_true":
                check = ExprTrue(target, Need(value, "expression"));
                break;
            case "log_line":
                follower = new FileFollower(_logs.PayloadLogFor(target.Pid));
                check = LineMatch(follower, Rx(value), raw => raw);
                break;
            case "chat_line":
                follower = new FileFollower(ChatLog.PathFor(target, _facts));
                check = LineMatch(follower, Rx(value), raw => ChatLog.Parse(raw).Text);
                break;
            case "ui_text":
                check = UiText(target, UiScript.Window(window, true), UiScript.Target(selector), Rx(value));
                break;
            default: throw new ToolError("unknown condition"); // unreachable: allow-list above
        }

        var pollStarted = _nowMs();
        while (true) {
            // The condition is checked before the elapsed time, so a match found on the final poll
            // still counts as a success.
            var match = check();
            var elapsed = _nowMs() - pollStarted;
            if (match != null) return new WaitResult(target.Pid, target.Character, cond, true, elapsed, match);
            if (elapsed >= timeoutMs) return new WaitResult(target.Pid, target.Character, cond, false, elapsed, LineWait.TimeoutText(follower) + (cond == "in_world" ? LoginScreenNote(target.Pid) : ""));
            // The client may have ended while we waited: the condition then cannot match,
            // so stop polling and say why instead of spinning to the timeout.
            if (_clients.ListMarked().All(m => m.Pid != target.Pid)) return new WaitResult(target.Pid, target.Character, cond, false, elapsed, "client no longer marked");
            _sleep(PollMs);
        }
    }

    /// <summary>Diagnostic appendix for timed-out waits: an owned marked client (the given one,
    /// or any when no pid is given) that is still on the login screen may be stuck behind a
    /// refusal dialog.</summary>
    private string LoginScreenNote(int? pid) {
        try {
            // An empty character name is read as still being on the login screen; any failure
            // yields no note, so the timeout result itself is never lost.
            var stuck = _clients.ListMarked().FirstOrDefault(m => m.Character.Length == 0 && (pid == null || m.Pid == pid) && _clients.IsOwned(m));
            return stuck == null ? "" : $"; a client of this session (pid {stuck.Pid}) is still at the login screen: the game may be showing a refusal dialog; take a screenshot";
        } catch { return ""; }
    }

    // ---------------- chat ----------------

    /// <summary>Recent chat of one marked client, parsed from its chat log (the same parsing as
    /// the wait's chat_line match).</summary>
    public ChatTailResult ChatTail(string? client, int lines, string? filter) {
        var c = _clients.Resolve(client);
        var path = ChatLog.PathFor(c, _facts);
        IEnumerable<ChatLine> all = LogTail.Read(path, LogTail.MaxLines, null).Select(ChatLog.Parse);
        // The filter runs before the line cap, so the cap counts matching lines only.
        if (!string.IsNullOrEmpty(filter)) all = all.Where(l => l.Text.Contains(filter, StringComparison.OrdinalIgnoreCase));
        // Zero or negative means 50; above 500 the count is clamped to 500.
        if (lines <= 0) lines = 50;
        if (lines > LogTail.MaxLines) lines = LogTail.MaxLines;
        var list = all.ToList();
        // Keeps the newest entries: with 120 lines and lines = 50 the result is entries 70 to 119.
        return new ChatTailResult(c.Pid, c.Character, path, list.Count <= lines ? list : list.GetRange(list.Count - lines, lines));
    }

    // ---------------- helpers ----------------

    private static string Need(string? v, string what) {
        if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        throw new ToolError("value is required for this condition (" + what + ")");
    }

    private static Regex Rx(string? v) {
        var pattern = Need(v, "regex");
        try {
            // The 200 ms match timeout bounds a pathological pattern; UiText treats a timed-out
            // match as no match.
            return new Regex(pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(200));
        } catch (ArgumentException) {
            throw new ToolError("value is not a valid regex");
        }
    }

    /// <summary>
    /// Null (a failed eval) is neither true nor false, so in_combat and out_of_combat both keep
    /// waiting on it.
    /// </summary>
    private static bool IsTrue(string? s) =>
        s != null && (s.Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase) || s.Trim() == "1");

    private static bool IsFalse(string? s) =>
        s != null && (s.Trim().Equals("FALSE", StringComparison.OrdinalIgnoreCase) || s.Trim() == "0");

    private string? EvalText(MarkedClient c, string expr) {
        var reply = _control.Eval(c.Pid, expr);
        return reply.Ok ? reply.Field(0) : null;
    }

    private Dictionary<string, string>? StatusOf(MarkedClient c) {
        var reply = _control.Status(c.Pid);
        return reply.Ok ? StatusParser.Parse(reply.Fields) : null;
    }

    internal static string? InWorld(Dictionary<string, string>? s) {
        if (s == null) return null;
        if (!s.TryGetValue("name", out var name) || name.Length == 0) return null;
        if (!s.TryGetValue("zone", out var zone) || zone.Length == 0) return null;
        // A status without a vitals field still counts as in world; a vitals value other than
        // exactly "ok" does not.
        if (s.TryGetValue("vitals", out var vitals) && !string.Equals(vitals, "ok", StringComparison.Ordinal)) return null;
        return "zone=" + zone;
    }

    private Func<string?> ZoneIs(MarkedClient c, string zone) {
        return () => {
            var s = StatusOf(c);
            // Case-insensitive substring match: the value "hall" matches a current zone of "Great
            // Hall".
            if (s == null || !s.TryGetValue("zone", out var current) || !current.Contains(zone, StringComparison.OrdinalIgnoreCase)) return null;
            return "zone=" + current;
        };
    }

    private Func<string?> UiText(MarkedClient c, string window, string target, Regex rx) {
        return () => {
            var reply = _control.UiJs(c.Pid, window, UiScript.Text(target), UiScript.DefaultTimeoutMs);
            if (UiScript.IsNotAvailable(reply)) {
                // Thrown rather than returning null: polling again cannot succeed while the
                // setting is off, so the wait ends now with the reason.
                throw new ToolError("UIJS not available: the setting 'Allow automation tools' is off. Switch it on in the GarteTro Desktop app (Settings, Advanced), or launch a bundle staged with -QaTools");
            }
            if (!reply.Ok) return null;
            string? text;
            try {
                // The reply fields are joined with spaces and read as one JSON string; anything
                // else counts as no text yet and the poll continues.
                text = JsonSerializer.Deserialize<string>(string.Join(" ", reply.Fields));
            } catch (JsonException) {
                text = null;
            }
            if (text == null) return null;
            try {
                // The text returned on a match is cut to its first 500 characters.
                return rx.IsMatch(text) ? (text.Length > 500 ? text.Substring(0, 500) : text) : null;
            } catch (RegexMatchTimeoutException) {
                return null;
            }
        };
    }

    private Func<string?> ExprTrue(MarkedClient c, string expr) {
        return () => {
            var v = EvalText(c, expr);
            return IsTrue(v) ? "value=" + v : null;
        };
    }

    private static Func<string?> LineMatch(ILineSource follower, Regex rx, Func<string, string> text) =>
        LineWait.Probe(follower, rx, text);

    private static ControlResponse Ok(ControlResponse r) {
        // A refusal with no error text still throws, with the message "error".
        if (!r.Ok) throw new ToolError(r.Error ?? "error");
        return r;
    }
}
