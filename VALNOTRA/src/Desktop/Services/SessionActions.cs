namespace VALNOTRA.Desktop.Services;

/// <summary>
/// What one of the session-page buttons did. A simple pair rather than counts and strings the window
/// would have to assemble, because the button only wants to tell the player whether it worked.
/// </summary>
public sealed record ActionResult(bool Ok, string Message);

/// <summary>
/// The things the session page can do with the selected client: focus it, enable its combat log,
/// send it a command, run its self-test, and close it.
///
/// Closing only ever stops a process that is still a marked GarteTro client - <see cref="MarkedClients"/>
/// checks the marker on the live process, because a pid can be reused by something else.
/// </summary>
public sealed class SessionActions
{
    /// <param name="procs">
    /// The same «UI-layer native only» seam <see cref="Reconciler"/> and the session telemetry
    /// probe use; this class does no direct OS calls.
    /// </param>
    /// <param name="controlFor">
    /// A pid to its control endpoint. Injected so a test supplies a scripted surface;
    /// the window builds the real one.
    /// </param>
    public SessionActions(IGameProcessControl procs, System.Func<int, ISessionControl> controlFor,
                          IWindowFocuser focuser, System.Func<string, string>? text = null)
    {
        _procs = procs;
        _controlFor = controlFor;
        _focuser = focuser;
        _text = text;
        // Ten seconds is only the starting value; the window can change GraceSec before each close
        // pass.
        GraceSec = 10;
    }

    private string T(string key, string english, params object[] args)
        => Localization.LocFormat.Text(_text, key, english, args);

    private readonly IGameProcessControl _procs;
    private readonly System.Func<int, ISessionControl> _controlFor;
    private readonly IWindowFocuser _focuser;
    private readonly System.Func<string, string>? _text;
    public const string FocusedFmtKey = "SessionActions_FocusedFmt";
    public const string FocusNoWindowFmtKey = "SessionActions_FocusNoWindowFmt";
    public const string CombatLogEnabledFmtKey = "SessionActions_CombatLogEnabledFmt";
    public const string CombatLogFailedFmtKey = "SessionActions_CombatLogFailedFmt";
    public const string EnterCommandKey = "SessionActions_EnterCommand";
    public const string SentToFmtKey = "SessionActions_SentToFmt";
    public const string SelfTestFailedFmtKey = "SessionActions_SelfTestFailedFmt";
    public const string ClosedFmtKey = "SessionActions_ClosedFmt";
    public const string ClosedSwimmingFmtKey = "SessionActions_ClosedSwimmingFmt";
    public const string NotClosedFmtKey = "SessionActions_NotClosedFmt";

    /// <summary>
    /// The result depends only on whether the focuser reports success for the stored window handle.
    /// </summary>
    public ActionResult Focus(RosterEntry e)
        => _focuser.Focus(e.Hwnd)
            ? new ActionResult(true, T(FocusedFmtKey, "Focused {0}.", e.Label))
            : new ActionResult(false, T(FocusNoWindowFmtKey, "Could not focus {0} (no window).", e.Label));

    /// <summary>
    /// A reported failure and a thrown exception give the same message, so this button never throws
    /// into the window.
    /// </summary>
    public ActionResult EnableCombatLog(RosterEntry e)
    {
        try
        {
            var r = _controlFor(e.Pid).EnableCombatLog();
            return r.Ok
                ? new ActionResult(true, T(CombatLogEnabledFmtKey, "Combat log enabled on {0}.", e.Label))
                : new ActionResult(false, T(CombatLogFailedFmtKey, "Enable combat log failed on {0}: {1}", e.Label, r.Error));
        }
        catch (System.Exception ex) { return new ActionResult(false, T(CombatLogFailedFmtKey, "Enable combat log failed on {0}: {1}", e.Label, ex.Message)); }
    }

    /// <summary>
    /// Runs one command against the selected client through the SAME runtime command surface the
    /// telemetry uses (<see cref="SlotControl.Exec"/>). Empty input is refused locally.
    /// </summary>
    public ActionResult SendCommand(RosterEntry e, string command)
    {
        // Whitespace-only input counts as empty and is refused before any control endpoint is
        // created.
        if (string.IsNullOrWhiteSpace(command))
            return new ActionResult(false, T(EnterCommandKey, "Enter a command."));
        try
        {
            var r = _controlFor(e.Pid).Exec(command);
            // Failure text is not localized: it is the label followed by the endpoint's own error
            // text.
            return r.Ok ? new ActionResult(true, T(SentToFmtKey, "Sent to {0}.", e.Label)) : new ActionResult(false, e.Label + ": " + r.Error);
        }
        catch (System.Exception ex) { return new ActionResult(false, e.Label + ": " + ex.Message); }
    }

    /// <summary>
    /// Runs the selected client's `l1-selftest` script over its own control endpoint, rather than
    /// spawning `GarteTro.exe` - a second process would always pick ANOTHER free slot and prove nothing
    /// about the client the user is actually looking at. The result is what that session REPORTED,
    /// verbatim.
    /// </summary>
    public ActionResult RunSelfTest(RosterEntry e)
    {
        try
        {
            var r = _controlFor(e.Pid).RunScript("l1-selftest");
            // On success each reported field becomes one line; an Ok result with no fields gives
            // an empty message.
            return r.Ok ? new ActionResult(true, string.Join("\n", r.Fields))
                        : new ActionResult(false, T(SelfTestFailedFmtKey, "Self-test failed on {0}: {1}", e.Label, r.Error));
        }
        catch (System.Exception ex) { return new ActionResult(false, T(SelfTestFailedFmtKey, "Self-test failed on {0}: {1}", e.Label, ex.Message)); }
    }

    /// <summary>
    /// How many of <paramref name="list"/> <see cref="MarkedClientCloser"/> would select for closing -
    /// the window's confirmation reads this BEFORE the destructive action, so the count it shows is not
    /// a guess made at selection time, and the confirmation and the action never disagree about what
    /// was selected.
    /// </summary>
    public int CloseCount(System.Collections.Generic.IEnumerable<RosterEntry> list) =>
        MarkedClientCloser.Select(_procs, list.Select(e => e.Pid).ToHashSet()).Count;

    /// <summary>Grace seconds for the camp pass, user-tunable.</summary>
    public int GraceSec { get; set; }

    /// <summary>
    /// Injected sleep (production <c>Thread.Sleep</c>, tests no-op).
    /// </summary>
    public System.Action<int>? Sleep { get; set; }

    /// <summary>
    /// Close selected, with CAMP run FIRST and the whole pass bounded by the grace. Camp failures DO NOT
    /// block the kill - the player chose to close; a camp that fails because the ACCOUNT SERVER is down is
    /// unrelated to whether we should tear the client down. The camp is commanded per selected pid,
    /// so what gets broadcast is that exact selected set and nothing else; the kill then goes through
    /// <see cref="MarkedClientCloser"/> - marked-only, pid-reuse-safe.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ActionResult> CloseMany(System.Collections.Generic.IReadOnlyList<RosterEntry> list)
    {
        // Pids go into a set, so a roster that lists one pid twice is camped and closed once. Each
        // callback turns a thrown error into false or null, so no single client can abort the
        // pass.
        var r = MarkedClientCloser.Close(
            _procs, list.Select(e => e.Pid).ToHashSet(),
            pid =>
            {
                // The camp command is sent to each selected pid on its own, never as a broadcast.
                try { return _controlFor(pid).Exec("camp desktop").Ok; }
                catch { return false; }
            },
            Sleep, GraceSec,
            // why a camp did or did not finish
            m => DesktopLog.Default.Info("sessions-diag", m),
            // whether the character is swimming, which the game will not camp from
            pid => { try { return SwimmingProbe.Probe(_controlFor(pid)); } catch { return null; } });

        // One result per roster entry, in list order. Swimming is checked first, so a pid in
        // ForcedSwimming gets that message even if it is also in Forced. A pid in none of the
        // three sets reports not closed.
        return list.Select(e => r.ForcedSwimming.Contains(e.Pid)
                ? new ActionResult(true, T(ClosedSwimmingFmtKey,
                    "Closed {0} (pid {1}): the character was swimming and the game cannot camp while swimming, so the client was stopped at once.", e.Label, e.Pid))
            : r.Exited.Contains(e.Pid) || r.Forced.Contains(e.Pid)
                ? new ActionResult(true, T(ClosedFmtKey, "Closed {0} (pid {1}).", e.Label, e.Pid))
                : new ActionResult(false, T(NotClosedFmtKey, "Not closed: pid {0} is not a marked GarteTro client (or could not be stopped).", e.Pid))).ToList();
    }

    /// <summary>
    /// A single close sends no camp and waits for no grace; it goes straight to the marker-checked
    /// kill.
    /// </summary>
    public ActionResult Close(RosterEntry e)
        => MarkedClients.KillIfMarked(_procs, e.Pid)
            ? new ActionResult(true, T(ClosedFmtKey, "Closed {0} (pid {1}).", e.Label, e.Pid))
            : new ActionResult(false, T(NotClosedFmtKey, "Not closed: pid {0} is not a marked GarteTro client (or could not be stopped).", e.Pid));
}
