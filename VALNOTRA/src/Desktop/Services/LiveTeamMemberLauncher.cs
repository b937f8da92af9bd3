using System.Diagnostics;
using VALNOTRA.Control;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>A member whose client was started: its pid, its control path and whether its login went out.</summary>
public sealed record LaunchedMember(TeamLaunchItem Item, int Pid, bool LoginSent, IPayloadControl Control);

/// <summary>
/// The real per-member launch: start the game and inject the payload (<see cref="IGameInjector"/>),
/// wait until the payload answers on its control pipe, then hand the login over with LOGIN2.
/// Never throws; a failure comes back as a failed result with the reason, credential-scrubbed.
/// </summary>
public sealed class LiveTeamMemberLauncher : ITeamMemberLauncher
{
    /// <summary>The member the next started client is for: character and world. Set on this process right
    /// before the start so the client inherits it (the stand-in game client of stubs/ reads them; the
    /// injector interface carries only the exe and the dll).</summary>
    public const string CharacterEnv = "YS_LAUNCH_CHARACTER", ServerEnv = "YS_LAUNCH_SERVER";

    private readonly IGameInjector _injector;
    private readonly Func<int, IPayloadControl> _controlFor;
    private readonly string _exe, _dll;
    private readonly Redactor _redactor;
    private readonly Action<int> _sleep;
    private readonly Action<string> _log;
    private readonly Func<string, string>? _text;
    private readonly List<LaunchedMember> _launched = new();

    public LiveTeamMemberLauncher(IGameInjector injector, Func<int, IPayloadControl> controlFor, string exePath, string dllPath,
        Redactor redactor, Action<int> sleep, Action<string> log, Func<string, string>? text)
    {
        _injector = injector; _controlFor = controlFor; _exe = exePath; _dll = dllPath;
        _redactor = redactor; _sleep = sleep; _log = log; _text = text;
    }

    /// <summary>Stage reports while one member is brought up (Injected, AtLogin).</summary>
    public Action<TeamLaunchItem, LaunchStage>? Phase { get; set; }

    /// <summary>How long the payload may take to open its control pipe after the inject.</summary>
    public int ControlReadyTimeoutMs { get; init; } = 60_000;

    /// <summary>Every member whose client was started, in launch order.</summary>
    public IReadOnlyList<LaunchedMember> Launched { get { lock (_launched) return _launched.ToList(); } }

    private string T(string key, string english, params object[] args) => LocFormat.Text(_text, key, english, args);

    public TeamMemberLaunchResult Launch(TeamLaunchItem item)
    {
        TeamMemberLaunchResult Fail(int pid, string why) => new() { Item = item, Success = false, Pid = pid, Message = _redactor.Scrub(why) };
        int startedPid = 0;
        try
        {
            // With a stored blob the plan carries no plain password: it is read here, for this login only.
            string password = item.Password;
            if (password.Length == 0 && item.PasswordBlob.Length > 0)
            {
                try { password = AccountStore.DefaultProtector().Unprotect(item.PasswordBlob); }
                catch { return Fail(0, T("Launch_PasswordUnreadableFmt", "the saved password of '{0}' cannot be read by this user", item.AccountLabel)); }
            }
            _redactor.Register(password);

            Environment.SetEnvironmentVariable(CharacterEnv, item.CharacterName);
            Environment.SetEnvironmentVariable(ServerEnv, item.Server);
            var (ok, pid, detail) = _injector.LaunchAndInject(_exe, _dll);
            if (!ok) return Fail(pid, T("Launch_InjectFailedFmt", "start/inject failed: {0}", detail));
            startedPid = pid;
            Phase?.Invoke(item, LaunchStage.Injected);
            _log(T("Launch_LogInjectedFmt", "{0}: started pid {1}, payload injected", item.CharacterName, pid));

            var control = _controlFor(pid);
            if (!WaitForControl(control))
            {
                startedPid = 0;
                lock (_launched) _launched.Add(new LaunchedMember(item, pid, false, control));
                return Fail(pid, T("Launch_NoControlFmt", "the payload did not answer on its control pipe within {0} s", ControlReadyTimeoutMs / 1000));
            }
            Phase?.Invoke(item, LaunchStage.AtLogin);
            var login = control.Login(item.StationLogin, password);
            startedPid = 0;
            lock (_launched) _launched.Add(new LaunchedMember(item, pid, login.Ok, control));
            if (!login.Ok) return Fail(pid, T("Launch_LoginFailedFmt", "login failed: {0}", login.Error ?? ""));
            _log(T("Launch_LogLoginSentFmt", "{0}: login sent", item.CharacterName));
            return new TeamMemberLaunchResult { Item = item, Success = true, Pid = pid, Message = T("Launch_RowLoginSent", "login sent") };
        }
        catch (Exception ex)
        {
            // A client already started stays listed as launched (left running, not logged in).
            if (startedPid != 0) lock (_launched) _launched.Add(new LaunchedMember(item, startedPid, false, _controlFor(startedPid)));
            return Fail(startedPid, ex.Message);
        }
    }

    private bool WaitForControl(IPayloadControl control)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            ControlResponse? r = null;
            try { r = control.Status(); } catch { }
            if (r is { Ok: true }) return true;
            if (sw.ElapsedMilliseconds >= ControlReadyTimeoutMs) return false;
            _sleep(250);
        }
    }
}

/// <summary>Waits for launched members to reach a populated world, polling each one's STATUS.</summary>
public static class TeamWorldWaiter
{
    public sealed record State(LaunchedMember Member, bool Populated, string? Zone, int Level, int ElapsedMs, bool Slow);

    /// <summary>Reports every still-waiting member once per step until all are populated, the budget
    /// (<paramref name="timeoutMs"/>) is spent or <paramref name="isCancelled"/> says stop. A member is
    /// reported populated once and then no longer polled.</summary>
    public static void WaitAll(IReadOnlyList<LaunchedMember> members, int timeoutMs, int stepMs, Action<int> pause,
        Func<bool> isCancelled, int slowMs, Action<State> report)
    {
        var sw = Stopwatch.StartNew();
        var waiting = members.ToList();
        while (waiting.Count > 0 && !isCancelled())
        {
            foreach (var m in waiting.ToList())
            {
                ControlResponse? r = null;
                try { r = m.Control.Status(); } catch { }
                bool populated = SessionStateClassifier.Classify(true, r) == SessionState.Populated;
                int elapsed = (int)sw.ElapsedMilliseconds;
                int level = r is { Ok: true } && int.TryParse(r.Field(6), out var l) ? l : 0;
                report(new State(m, populated, r is { Ok: true } ? r.Field(1) : null, level, elapsed, !populated && slowMs > 0 && elapsed >= slowMs));
                if (populated) waiting.Remove(m);
            }
            if (waiting.Count == 0 || sw.ElapsedMilliseconds >= timeoutMs) break;
            pause(Math.Max(1, stepMs));
        }
    }
}
