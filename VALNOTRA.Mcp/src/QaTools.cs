using VALNOTRA.Control;

namespace VALNOTRA.Mcp;

public sealed class QaTools
{
    private readonly QaConfig _cfg;
    private readonly QaSessionStore _session;
    private readonly ClientDirectory _clients;
    private readonly ILaunchBackend? _backend;
    private readonly SessionClients _owned;
    public  const int MaxRoster = 24;
    public  Task? LastLaunch { get; private set; }

    private readonly object _gate = new();
    /// <summary>
    /// Keyed ignoring case, matching every other character-name comparison here.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _closedAt = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Clock and Sleep can be replaced, so the hold window and marker waits can run without real
    /// time.
    /// </summary>
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    public int SoloGraceMs { get; set; } = 4000;
    public int MarkerWaitMs { get; set; } = 60000;
    public int MarkerPollMs { get; set; } = 500;
    public Action<int> Sleep { get; set; } = ms => Thread.Sleep(ms);

    public QaTools(QaConfig cfg, QaSessionStore session, ClientDirectory clients,
        ILaunchBackend? backend = null)
    {
        _cfg = cfg;
        _session = session;
        _clients = clients;
        _backend = backend;
        _owned = new SessionClients(session);
    }

    /// <summary>
    /// Gives "pid 4120 (Name)", or just "pid 4120" when the character is empty.
    /// </summary>
    internal static string Who(MarkedClient c) =>
        "pid " + c.Pid + (c.Character.Length > 0 ? " (" + c.Character + ")" : "");

    /// <summary>
    /// Keeps the last n items, so 5 items with n = 3 keep items 3 to 5. A list of n or fewer is
    /// returned as is.
    /// </summary>
    internal static IReadOnlyList<string> Tail(IReadOnlyList<string> l, int n) =>
        l.Count > n ? l.Skip(l.Count - n).ToList() : l;

    internal static string CleanName(string? v, string what)
    {
        var s = (v ?? "").Trim();
        // Trimmed length must be 1 to 64. A leading '-' is refused.
        if (s.Length == 0 || s.Length > 64 || s.Any(char.IsControl) || s.StartsWith("-", StringComparison.Ordinal))
            throw new ToolError(what + " must be 1 to 64 characters, no control characters, not starting with '-'");
        return s;
    }

    internal static string? CleanPipe(string? v)
    {
        var s = (v ?? "").Trim();
        // An empty or blank pipe means no relay pipe and yields null.
        if (s.Length == 0) return null;
        if (s.Length > 64 || !s.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-' || ch == '_'))
            throw new ToolError("relayPipe must be 1 to 64 letters, digits, dash or underscore");
        return s;
    }

    private ILaunchBackend RequireBackend() =>
        _backend ?? throw new ToolError(
            "this build has no launch backend, so it cannot launch, close or restage; use the Desktop app's automation server or a dev build");

    // ---- tools ----

    public QaSessionResult Open(string? note, string? payload = null, IReadOnlyList<string>? roster = null)
    {
        var payloadChoice = QaPayload.Parse(payload);
        var names = CleanRoster(roster);
        // Only an installed payload is checked against the config; a staged one is not.
        if (QaPayload.IsInstalled(payloadChoice)) _cfg.RequirePayload(payloadChoice);
        _session.Open(note, Environment.UserName + " via " + CallerInfo.LocalStdio.Id, payloadChoice, names);
        return Status();
    }

    // The roster is the set of characters this QA session is allowed to touch. Each entry is a single
    // character name made of letters only; a pid or a name with other characters is refused, and
    // duplicates (ignoring case) are dropped.
    private static IReadOnlyList<string> CleanRoster(IReadOnlyList<string>? roster)
    {
        var names = new List<string>();
        foreach (var raw in roster ?? [])
        {
            var n = CleanName(raw, "a roster name");
            // The digit test runs first so a pid gets its own message; digits would also fail the
            // letters-only test.
            if (n.All(char.IsAsciiDigit))
                throw new ToolError("a roster name is a character name, not a pid");
            if (!n.All(char.IsLetter))
                throw new ToolError("a roster entry is one character name, letters only (got \"" + n + "\"); " +
                    "give each name as its own entry of the roster list");
            // The first spelling of a duplicate is the one kept.
            if (!names.Contains(n, StringComparer.OrdinalIgnoreCase)) names.Add(n);
        }
        // The cap applies after duplicates are dropped. Thirty entries that collapse to 24 names
        // pass.
        if (names.Count > MaxRoster)
            throw new ToolError("the roster holds at most " + MaxRoster + " characters");
        return names;
    }

    // The bring-a-client-along path: a client that is already running and marked for this server,
    // but was not launched by this session, takes the session's mark and becomes an owned client.
    // Identity is the client's process start time, read once here and stored, so a pid that is
    // reused later cannot pass for the adopted client.
    public AdoptResult Adopt(string client)
    {
        var s = _session.Require();
        var name = CleanName(client, "client");
        if (name.All(char.IsAsciiDigit))
            throw new ToolError("adopt_client takes a character name, not a pid: the name is what is checked " +
                "against the session's roster");
        var roster = s.Roster ?? [];
        if (roster.Count == 0)
            throw new ToolError("refused: this QA session has no roster, so it can adopt nothing. The roster is " +
                "set at qa_session_open (roster: the characters the operator named)");
        if (!roster.Contains(name, StringComparer.OrdinalIgnoreCase))
            throw new ToolError("refused: " + name + " is not on this QA session's roster (" +
                string.Join(", ", roster) + "); a client outside the roster is never adopted");
        var c = _clients.Resolve(name);
        // The start time must be readable, since it is stored below as Unix milliseconds and is
        // the adopted client's identity.
        if (c.StartedAtUtc is not DateTimeOffset started)
            throw new ToolError("refused: the process start time of " + Who(c) +
                " cannot be read, so the client cannot be told from a later process with the same pid");
        // IsAdopted is tested before Owns because an adopted client can also count as owned, as
        // Status and Restage treat it. Reversing the order would report an adopted client as
        // launched.
        if (_owned.IsAdopted(c))
            return new AdoptResult(c.Pid, c.Character, c.Server, false,
                "already adopted by this QA session", s.ExpiresAt);
        if (_owned.Owns(c))
            return new AdoptResult(c.Pid, c.Character, c.Server, false,
                "launched by this QA session: already owned, nothing to adopt", s.ExpiresAt);
        _session.AddAdopted(new LaunchedClient(c.Pid, started.ToUnixTimeMilliseconds(), c.Character));
        return new AdoptResult(c.Pid, c.Character, c.Server, true,
            "adopted until the QA session closes or expires: the action tools work on it without " +
            "allow_unowned, and close_clients closes it only when it is named", s.ExpiresAt);
    }

    public QaSessionResult Close()
    {
        _session.Close();
        return Status();
    }

    public QaSessionResult Status()
    {
        var s = _session.Current();
        // With no backend there is no harness, and the harness list is reported as null when
        // empty.
        var (harness, harnesses) = _backend?.StatusHarness() ?? (null, []);
        var clients = _clients.ListMarked().Select(c =>
        {
            var adopted = _owned.IsAdopted(c);
            return new ClientInfo(c.Pid, c.Character, c.Server,
                Running: !adopted && _owned.Owns(c), Adopted: adopted);
        }).ToList();
        // The payload is "installed" or "staged" with a session and null without one. A null path
        // leaves the exists flag null.
        var payload = s == null ? null : QaPayload.IsInstalled(s.Payload) ? "installed" : "staged";
        var path = s == null ? null : _cfg.PayloadFor(payload);
        return new QaSessionResult(s != null, s?.OpenedBy, s?.OpenedAt, s?.ExpiresAt, s?.Note,
            harness, clients, harnesses.Count == 0 ? null : harnesses.ToList(), payload, path,
            path == null ? null : File.Exists(path), s?.Roster);
    }

    public QaRunResult LaunchTeam(string team, string teamsFile, string? relayPipe = null)
    {
        var session = _session.Require();
        var teamName = CleanName(team, "team");
        var pipe = CleanPipe(relayPipe);
        var backend = RequireBackend();
        var before = Snapshot(backend);
        // The snapshot is taken on the calling thread before the launch starts, so it cannot
        // include the launched client.
        if (backend.LaunchBlocksUntilInWorld)
            return StartBackgroundLaunch("launch_team", () =>
            {
                if (backend.LaunchTeam(session, teamName, teamsFile, pipe, SoloGraceMs).ExitCode == 0)
                    RecordLaunched(backend, session, before);
            });
        // Here the launch returns when done, so ownership is recorded before the result goes back.
        var r = backend.LaunchTeam(session, teamName, teamsFile, pipe, SoloGraceMs);
        if (r.ExitCode == 0) RecordLaunched(backend, session, before);
        return r;
    }

    // A backend whose launch blocks until the clients are in world runs it in the background, so the
    // call returns at once; failures there are swallowed. The Task the runner returns is kept in
    // LastLaunch so tests can await the launch's effects.
    public Func<Action, Task> LaunchRunner { get; set; } = work => Task.Run(work);

    /// <summary>
    /// After a close, launch_character warns for this long that the account may still be held.
    /// </summary>
    public static readonly TimeSpan AccountHoldWindow = TimeSpan.FromSeconds(60);

    private static readonly string[] AsyncLaunchStarted =
    [
        "launch started; it runs in the app in the background, so this call returns at once instead of " +
        "holding the request until every client is in world. Members already running (same squad) are " +
        "skipped and the rest launch together. Follow it with list_clients, or wait_for(in_world), then a screenshot."
    ];

    private QaRunResult StartBackgroundLaunch(string action, Action work)
    {
        // Every exception from the work is swallowed, so LastLaunch completes normally even when
        // the launch failed.
        LastLaunch = LaunchRunner(() => { try { work(); } catch { } });
        return new QaRunResult(action, null, Running: true, 0, AsyncLaunchStarted);
    }

    // The (pid, process start) pairs of the game windows already up before a launch, so a window that
    // existed earlier cannot pass for "this launch's client".
    // A backend that owns its own ledger (RecordsOwnLaunches) skips the title scan entirely.
    private HashSet<(int, long)>? Snapshot(ILaunchBackend backend) =>
        backend.RecordsOwnLaunches
            ? null
            : _clients.ListGameWindows()
                .Where(w => w.StartedAtUtc != null)
                .Select(w => (w.Pid, w.StartedAtUtc!.Value.ToUnixTimeMilliseconds()))
                .ToHashSet();

    // True once a window that was not up before the launch carries a parsable mark for a roster
    // member (the asked-for character, when one is given). A new window whose title does not parse
    // yet ends this check with false.
    private bool NewClientMarked(HashSet<(int, long)> before, IReadOnlyList<string> roster, string? character)
    {
        var marked = false;
        foreach (var w in _clients.ListGameWindows())
        {
            if (w.StartedAtUtc is not { } started) continue;
            // The key is pid plus start time, so a reused pid with a later start counts as a new
            // window.
            if (before.Contains((w.Pid, started.ToUnixTimeMilliseconds()))) continue;
            // A new window whose title does not parse yet makes the whole check false, so the wait
            // goes on until every new window is stamped. The scan below would otherwise skip a
            // client still stamping its title.
            if (!TitleMarker.TryParse(w.Title, out var markedName, out _)) return false;
            if (!roster.Contains(markedName, StringComparer.OrdinalIgnoreCase)) continue;
            if (character == null || string.Equals(markedName, character, StringComparison.OrdinalIgnoreCase))
                marked = true;
        }
        return marked;
    }

    // A team-launch backend doesn't know the pids it spawned; this server owns the marking, so it
    // records pid+start-time for each stamped client found after the launch, for later closing.
    // The window appears after the backend returns (or inside its solo grace), so this waits until a
    // marked client belonging to the roster shows up, up to MarkerWaitMs.
    private void RecordLaunched(ILaunchBackend backend, QaSessionInfo session, HashSet<(int, long)>? before,
        string? character = null)
    {
        // A null snapshot means the backend keeps its own ledger, so nothing is recorded here.
        if (before == null) return;
        var roster = session.Roster ?? [];
        // With no roster nothing can match, so launches in a roster-less session are not recorded
        // as owned.
        if (roster.Count == 0) return;
        // Polls every MarkerPollMs until a new marked roster client shows up, for at most
        // MarkerWaitMs. With 60000 and 500 that is at most 120 sleeps. On timeout it goes on and
        // records whatever the scan below finds, which may be nothing.
        for (var waited = 0; waited < MarkerWaitMs && !NewClientMarked(before, roster, character); waited += MarkerPollMs)
            Sleep(MarkerPollMs);
        var found = new List<LaunchedClient>();
        foreach (var w in _clients.ListGameWindows())
        {
            if (w.StartedAtUtc is not { } started) continue;
            if (!TitleMarker.TryParse(w.Title, out var markedName, out _)) continue;
            var startedAt = started.ToUnixTimeMilliseconds();
            if (before.Contains((w.Pid, startedAt))) continue;
            if (roster.Contains(markedName, StringComparer.OrdinalIgnoreCase)) found.Add(new LaunchedClient(w.Pid, startedAt, markedName));
        }
        _owned.RecordLaunched(found);
    }

    // launch_character must never camp a client this server did not launch, and must not leave two
    // clients up: so any running, marked client of the same character is checked before the backend
    // is called, and a copy this session launched is closed first.
    private void ReplaceOwnedOrRefuse(ILaunchBackend backend, string character)
    {
        var existing = _clients.ListMarked()
            .Where(m => string.Equals(m.Character, character, StringComparison.OrdinalIgnoreCase)).ToList();
        if (existing.Count == 0) return;
        // An adopted client counts as "other" here even though the session owns it, so
        // launch_character never closes an adopted copy.
        var other = existing.Where(m => _owned.IsAdopted(m) || !_owned.Owns(m)).ToList();
        if (other.Count > 0)
            throw new ToolError("refused: " + string.Join(", ", other.Select(Who)) +
                " is already running and was not launched by this QA session; launch_character never camps or " +
                "closes a client it did not launch. Close it yourself, or use a different character");
        var owned = _owned.Running(existing).Select(t => new OwnedClient(t.Client.Pid, t.StartedMs, t.Client.Character)).ToList();
        if (owned.Count == 0) return;
        // If the close is not recorded, the call throws before any launch, so two copies are never
        // left up.
        if (!backend.Close(owned).Recorded)
            throw new ToolError("refused: the running " + character + " client launched by this session could not " +
                "be closed, so it was not relaunched");
        // Recorded, not observed: the server may still hold the account for a while after the close,
        // so launch_character warns while that hold lasts.
        lock (_gate)
            _closedAt[character] = Clock();
    }

    public QaRunResult LaunchCharacter(string name, string? label = null)
    {
        var session = _session.Require();
        var character = CleanName(name, "name");
        string? warning = null;
        // The TotalMilliseconds >= 0 test drops a close time that lies ahead of Clock(). For
        // example, a close 20 s ago gives "20 s ago"; from 60 s on, no warning.
        if (_closedAt.TryGetValue(character, out var closedAt) &&
            Clock() - closedAt is { TotalMilliseconds: >= 0 } held && held < AccountHoldWindow)
            warning = "warning: " + character + " was closed by this session " + (int)held.TotalSeconds +
                " s ago; the server may still hold the account, so the login can be refused (\"This account is " +
                "in use.\"). Wait about a minute, or watch for it with wait_for(in_world) and a screenshot.";
        var backend = RequireBackend();
        // Only a backend without its own ledger gets this check; the other kind handles an
        // existing copy itself.
        if (!backend.RecordsOwnLaunches) ReplaceOwnedOrRefuse(backend, character);
        var before = Snapshot(backend);
        if (backend.LaunchBlocksUntilInWorld)
        {
            var launched = StartBackgroundLaunch("launch_character", () =>
            {
                if (backend.LaunchCharacter(session, character, label, SoloGraceMs, Clock).ExitCode == 0)
                    RecordLaunched(backend, session, before, character);
            });
            // The warning rides on the immediate result in both paths, not on the background
            // launch.
            return warning == null ? launched : launched with { Warning = warning };
        }
        var r = backend.LaunchCharacter(session, character, label, SoloGraceMs, Clock);
        if (r.ExitCode == 0) RecordLaunched(backend, session, before, character);
        return warning == null ? r : r with { Warning = warning };
    }

    // Closing is restricted to clients this session launched or adopted (only those, by name when asked).
    // No name closes every client the session launched, but leaves the adopted ones running.
    public QaRunResult CloseClients(string? client = null)
    {
        _session.Require();
        var backend = RequireBackend();
        var ownedAll = _owned.Running(_clients.ListMarked());
        // These are the owned clients that are not adopted; with no name given, they are the
        // targets.
        var launchedOwned = ownedAll.Where(r => !_owned.IsAdopted(r.Client)).ToList();
        // Adopted clients are listed only for an unnamed close, to report them as left running.
        var adoptedLeftRunning = string.IsNullOrWhiteSpace(client)
            ? ownedAll.Where(r => _owned.IsAdopted(r.Client)).Select(r => Who(r.Client)).ToList()
            : [];
        List<(MarkedClient Client, long StartedAt)> targets;
        if (!string.IsNullOrWhiteSpace(client))
        {
            var n = client.Trim();
            // A client still logging in has no mark in its title yet and is matched by pid from the
            // session's launch record, so a named close can stop it before it is in world.
            var pending = n.All(char.IsAsciiDigit) && int.TryParse(n, out var pid)
                ? ownedAll.Where(r => r.Client.Pid == pid).Concat(_owned.RunningUnmarked(_clients.ListGameWindows()).Where(r => r.Client.Pid == pid)).ToList()
                : [];
            // A name, or a pid not found above, is resolved to a marked client. It is accepted
            // only if that client's pid is among the owned ones, adopted included.
            if (pending.Count == 0)
            {
                var m = _clients.Resolve(client);
                pending = ownedAll.Where(r => r.Client.Pid == m.Pid).ToList();
                if (pending.Count == 0)
                    throw new ToolError("refused: " + Who(m) + " was not launched by this QA session; close_clients " +
                        "closes only the clients this session launched or adopted (adopt_client, roster names only)");
            }
            targets = pending;
        }
        else targets = launchedOwned;
        var owned = targets.Select(t => new OwnedClient(t.Client.Pid, t.StartedAt, t.Client.Character)).ToList();
        var outcome = backend.Close(owned);
        // Close times are kept only when the close was recorded. A target with an empty character
        // name has no entry to key.
        if (outcome.Recorded)
            lock (_gate)
                foreach (var (c, _) in targets)
                    if (c.Character.Length > 0) _closedAt[c.Character] = Clock();
        var output = outcome.Output;
        if (adoptedLeftRunning.Count > 0)
            output = new[]
                {
                    "left running: " + adoptedLeftRunning.Count + " adopted client(s) (" +
                    string.Join(", ", adoptedLeftRunning) + "); close_clients closes an adopted client only " +
                    "when it is named"
                }.Concat(outcome.Output).ToList();
        return new QaRunResult("close_clients", outcome.ExitCode, outcome.Running, outcome.Pid, output,
            Targets: targets.Select(t => t.Client.Pid).ToList());
    }

    public QaRunResult Restage(bool qaTools = true)
    {
        // The installed payload is checked before any client, so that refusal comes first.
        if (QaPayload.IsInstalled(_session.Require().Payload))
            throw new ToolError("refused: this QA session launches the installed payload, and restage only " +
                "replaces the staged payload of the repo (the installed release is never changed). Open a session " +
                "with payload: staged to restage");
        var marked = _clients.ListMarked();
        // Foreign clients are refused first, so that message wins even when owned clients are also
        // running.
        var foreign = marked.Where(c => !_owned.Owns(c)).ToList();
        if (foreign.Count > 0)
            throw new ToolError("refused: " + foreign.Count + " marked client(s) not launched by this QA session " +
                "still running (" + string.Join(", ", foreign.Select(Who)) +
                "); the payload files cannot be replaced under a running client, and this server never closes a " +
                "client it did not launch");
        var adopted = marked.Where(_owned.IsAdopted).ToList();
        // The foreign clients were refused above, so the marked clients that are not adopted are
        // the ones this session launched.
        if (marked.Count > adopted.Count)
            throw new ToolError("refused: " + (marked.Count - adopted.Count) + " client(s) launched by this QA " +
                "session still running; close_clients first" +
                (adopted.Count > 0 ? " (it leaves the " + adopted.Count + " adopted client(s) running: " +
                string.Join(", ", adopted.Select(Who)) + "; close each of those by name, or from the Desktop app)" : ""));
        if (adopted.Count > 0)
            throw new ToolError("refused: " + adopted.Count + " client(s) adopted by this QA session still running (" +
                string.Join(", ", adopted.Select(Who)) + "); the payload files cannot be replaced under a running " +
                "client. close_clients with no name does not close an adopted client: close each by name " +
                "(close_clients(<name>), stopped at once, no camp) or from the Desktop app");
        return RequireBackend().Restage(_session.Require(), qaTools);
    }
}
