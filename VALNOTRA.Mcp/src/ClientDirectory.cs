using System.Diagnostics;

namespace VALNOTRA.Mcp;

/// <summary>A top-level game window: its process, title, handle and the process start time (null when unreadable).</summary>
public sealed record GameWindow(int Pid, string Title, nint WindowHandle, DateTimeOffset? StartedAtUtc);

/// <summary>A game client whose window title carries the marker (<see cref="TitleMarker"/>); an empty
/// character means the client is not in world yet.</summary>
public sealed record MarkedClient(int Pid, string Character, string Server, nint WindowHandle, DateTimeOffset? StartedAtUtc);

/// <summary>Where the game windows come from: the OS window list, or a stand-in off Windows.</summary>
public interface IGameWindowSource
{
    IReadOnlyList<GameWindow> List();
}

/// <summary>The marker the payload stamps into its game window's title: <c>[YS:Character/Server]</c>.</summary>
public static class TitleMarker
{
    public const string Open = "[YS:";

    public static bool TryParse(string? title, out string character, out string server)
    {
        character = server = "";
        var t = title ?? "";
        var a = t.IndexOf(Open, StringComparison.Ordinal);
        if (a < 0) return false;
        var end = t.IndexOf(']', a);
        if (end < 0) return false;
        var body = t[(a + Open.Length)..end];
        var slash = body.IndexOf('/');
        if (slash < 0) return false;
        character = body[..slash].Trim();
        server = body[(slash + 1)..].Trim();
        return true;
    }
}

/// <summary>
/// The marked game clients and how a tool's <c>client</c> argument picks one: no name takes the single
/// marked client, digits are a pid, anything else a character name (case-insensitive). Action tools also
/// need the client to be owned by the QA session unless the caller says allow_unowned.
/// </summary>
public sealed class ClientDirectory
{
    private readonly IGameWindowSource _windows;
    private readonly ISessionOwnership _owned;

    public ClientDirectory(IGameWindowSource windows, ISessionOwnership owned)
    {
        _windows = windows;
        _owned = owned;
    }

    public IReadOnlyList<GameWindow> ListGameWindows() => _windows.List();

    public IReadOnlyList<MarkedClient> ListMarked()
    {
        var list = new List<MarkedClient>();
        foreach (var w in _windows.List())
            if (TitleMarker.TryParse(w.Title, out var character, out var server))
                list.Add(new MarkedClient(w.Pid, character, server, w.WindowHandle, w.StartedAtUtc));
        return list.OrderBy(c => c.Pid).ToList();
    }

    public bool IsOwned(MarkedClient c) => _owned.Owns(c);

    public bool IsAdopted(MarkedClient c) => _owned.IsAdopted(c);

    public MarkedClient Resolve(string? client) => Find(client, out var why) ?? throw new ToolError(why);

    /// <summary>Null when no marked client answers the name (yet); several matches still refuse.</summary>
    public MarkedClient? ResolveOrNull(string? client) => Find(client, out _);

    public MarkedClient ResolveForAction(string? client, bool allowUnowned)
    {
        var c = Resolve(client);
        if (!allowUnowned && !IsOwned(c))
            throw new ToolError("refused: " + QaTools.Who(c) + " was not launched or adopted by this QA session; " +
                "pass allow_unowned=true only on the operator's word (or adopt_client it in a QA session)");
        return c;
    }

    private MarkedClient? Find(string? client, out string why)
    {
        var marked = ListMarked();
        var want = (client ?? "").Trim();
        List<MarkedClient> hits;
        if (want.Length == 0)
        {
            hits = marked.ToList();
            why = "no marked client is running (a client's window title carries [YS:Character/Server] once the payload runs)";
        }
        else if (want.All(char.IsAsciiDigit))
        {
            hits = marked.Where(c => c.Pid.ToString(System.Globalization.CultureInfo.InvariantCulture) == want).ToList();
            why = "no marked client with pid " + want;
        }
        else
        {
            hits = marked.Where(c => string.Equals(c.Character, want, StringComparison.OrdinalIgnoreCase)).ToList();
            why = "no marked client with character " + want + " (list_clients shows the marked clients)";
        }
        if (hits.Count > 1)
            throw new ToolError((want.Length == 0 ? "several marked clients are running" : "several marked clients answer " + want) +
                " (" + string.Join(", ", hits.Select(c => QaTools.Who(c) + (c.Server.Length > 0 ? " on " + c.Server : ""))) + "); name one by pid");
        return hits.Count == 1 ? hits[0] : null;
    }
}

/// <summary>The game windows on Windows: the game processes' main windows.</summary>
public sealed class SystemGameWindowSource : IGameWindowSource
{
    public const string ProcessName = "EverQuest2";

    public IReadOnlyList<GameWindow> List()
    {
        var list = new List<GameWindow>();
        foreach (var p in Process.GetProcessesByName(ProcessName))
        {
            using (p)
            {
                try
                {
                    if (p.MainWindowHandle == nint.Zero) continue;
                    DateTimeOffset? started = null;
                    try { started = new DateTimeOffset(p.StartTime.ToUniversalTime(), TimeSpan.Zero); } catch { }
                    list.Add(new GameWindow(p.Id, p.MainWindowTitle, p.MainWindowHandle, started));
                }
                catch (InvalidOperationException) { /* exited while listed */ }
            }
        }
        return list;
    }
}
