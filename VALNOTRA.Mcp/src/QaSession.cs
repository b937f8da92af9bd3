using System.Text.Json;

namespace VALNOTRA.Mcp;

/// <summary>One marked client in qa_session_status: Running = launched by this session, Adopted = adopted by it.</summary>
public sealed record ClientInfo(int Pid, string Character, string Server, bool Running, bool Adopted);

/// <summary>The open QA session as stored under the state dir.</summary>
public sealed record QaSessionInfo(
    string OpenedBy,
    DateTimeOffset OpenedAt,
    DateTimeOffset ExpiresAt,
    string? Note,
    string Payload,
    IReadOnlyList<string> Roster,
    IReadOnlyList<LaunchedClient> Adopted,
    IReadOnlyList<string> LaunchedFiles);

/// <summary>The payload a session launches: the repo's staged one or the installed release.</summary>
public static class QaPayload
{
    public const string Staged = "staged";
    public const string Installed = "installed";

    public static string Parse(string? payload)
    {
        var p = (payload ?? "").Trim().ToLowerInvariant();
        if (p.Length == 0 || p == Staged) return Staged;
        if (p == Installed) return Installed;
        throw new ToolError("payload must be staged or installed");
    }

    public static bool IsInstalled(string? payload) => string.Equals(payload, Installed, StringComparison.Ordinal);
}

/// <summary>Where the QA state lives and where each payload choice is found.</summary>
public sealed class QaConfig
{
    public const string PayloadFile = "VALNOTRA.Payload.dll";

    public string StateDir { get; init; } = "";
    public string StagedDir { get; init; } = "";
    public string InstalledDir { get; init; } = "";

    /// <summary>State under <c>&lt;YS_LOCAL_STATE_DIR or %LOCALAPPDATA%/GarteTro&gt;/qa</c> (the same root as
    /// <see cref="LogLocator"/>); the staged payload in <c>&lt;repo&gt;/artifacts/Payload</c> (YS_REPO_ROOT, else
    /// the nearest folder above this program holding a .sln); the installed one in
    /// <c>%LOCALAPPDATA%/GarteTro.Desktop/current/Payload</c>.</summary>
    public static QaConfig FromEnvironment()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var state = Environment.GetEnvironmentVariable("YS_LOCAL_STATE_DIR");
        var root = string.IsNullOrWhiteSpace(state) ? Path.Combine(local, "GarteTro") : state.Trim();
        var repo = Environment.GetEnvironmentVariable("YS_REPO_ROOT");
        if (string.IsNullOrWhiteSpace(repo))
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (d.EnumerateFiles("*.sln").Any()) { repo = d.FullName; break; }
        }
        return new QaConfig
        {
            StateDir = Path.Combine(root, "qa"),
            StagedDir = Path.Combine(repo ?? Directory.GetCurrentDirectory(), "artifacts", "Payload"),
            InstalledDir = Path.Combine(local, "GarteTro.Desktop", "current", "Payload"),
        };
    }

    /// <summary>The payload file of a choice; null for none.</summary>
    public string? PayloadFor(string? payload) =>
        payload == null ? null : Path.Combine(QaPayload.IsInstalled(payload) ? InstalledDir : StagedDir, PayloadFile);

    public void RequirePayload(string payload)
    {
        var path = PayloadFor(payload)!;
        if (!File.Exists(path))
            throw new ToolError("refused: payload " + payload + " is not there (" + path + "); install the Desktop app, or open the session with payload: staged");
    }
}

/// <summary>
/// The QA session note (<c>qa-session.json</c> in the state dir): who opened it and when, 12 h life, the
/// payload choice, the roster, the adopted clients and the launch-record files. An expired note reads as
/// no session.
/// </summary>
public sealed class QaSessionStore
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(12);
    private readonly object _lock = new();

    public QaSessionStore(string stateDir) => StateDir = stateDir;

    public string StateDir { get; }
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;
    private string NoteFile => Path.Combine(StateDir, "qa-session.json");

    public QaSessionInfo? Current()
    {
        lock (_lock)
        {
            if (!File.Exists(NoteFile)) return null;
            var s = JsonSerializer.Deserialize<QaSessionInfo>(File.ReadAllText(NoteFile));
            return s == null || s.ExpiresAt <= Clock() ? null : s;
        }
    }

    public QaSessionInfo Require() =>
        Current() ?? throw new ToolError("refused: no open QA session (qa_session_open, only when the operator said to; a session ends after 12 h)");

    public QaSessionInfo Open(string? note, string openedBy, string payload, IReadOnlyList<string> roster)
    {
        var now = Clock();
        var s = new QaSessionInfo(openedBy, now, now + Lifetime, note, payload, roster, [], []);
        lock (_lock) Save(s);
        return s;
    }

    public void Close()
    {
        lock (_lock) if (File.Exists(NoteFile)) File.Delete(NoteFile);
    }

    public void AddAdopted(LaunchedClient c) => Update(s => s with { Adopted = s.Adopted.Append(c).ToList() });

    public void AddLaunchedFile(string file) => Update(s => s with { LaunchedFiles = s.LaunchedFiles.Append(file).ToList() });

    public IReadOnlyList<string> LaunchedFiles() => Current()?.LaunchedFiles ?? [];

    private void Update(Func<QaSessionInfo, QaSessionInfo> change)
    {
        lock (_lock) Save(change(Require()));
    }

    private void Save(QaSessionInfo s)
    {
        Directory.CreateDirectory(StateDir);
        var tmp = NoteFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(s));
        File.Move(tmp, NoteFile, true);
    }
}
