using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>Desktop adapter: look up identities server-side and act through the existing batch services, never arbitrary text from the link.</summary>
public sealed class DesktopRemoteLinkActions : IRemoteLinkActions
{
    private readonly AccountStore _accounts;
    private readonly TeamStore _teams;
    private readonly Func<Team, Task> _launch;
    private readonly SessionRoster _roster;
    private readonly IGameProcessControl _procs;
    private readonly Func<int, ISessionControl> _controlFor;
    private readonly WindowCaptureService _capture;
    private readonly DesktopLogger _log;

    /// <summary>Thumbnail caps: capture width, starting JPEG quality and the largest encoded tile sent.</summary>
    private const int ThumbTargetWidth = 480;
    private const int ThumbJpegQuality = 70;
    private const int ThumbMaxBytes = Limits.MaxThumbnailJpegBytes;

    /// <summary>Session ids are the client pid with a prefix: stable for a roster entry's lifetime, never a full process image name.</summary>
    public static string SessionId(int pid) => "s" + pid;

    public DesktopRemoteLinkActions(AccountStore accounts, TeamStore teams, Func<Team, Task> launch, SessionRoster roster,
        IGameProcessControl procs, Func<int, ISessionControl> controlFor, WindowCaptureService capture,
        DesktopLogger? log = null)
    {
        _accounts = accounts; _teams = teams; _launch = launch; _roster = roster;
        _procs = procs; _controlFor = controlFor; _capture = capture;
        _log = log ?? DesktopLog.Default;
    }

    /// <summary>
    /// Character names are deduplicated with the default case-sensitive comparer and blanks
    /// dropped; squad member lists pass through unchanged.
    /// </summary>
    public RemoteRosterData GetRoster() => new(
        _accounts.Accounts.SelectMany(a => a.Characters).Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList(),
        _teams.Teams.Select(t => (t.Name, (IReadOnlyList<string>)t.Members.Select(m => m.CharacterName).ToList())).ToList());

    public async Task<RemoteActionResult> LaunchCharacterAsync(string character)
    {
        // Matched case-insensitively; when several accounts hold the name, the first account wins.
        var account = _accounts.Accounts.FirstOrDefault(a => a.Characters.Any(c => string.Equals(c.Name, character, StringComparison.OrdinalIgnoreCase)));
        if (account is null) return RemoteActionResult.Fail("unknown character");
        // A single character is launched as a one-member ad-hoc team named after it, so it takes
        // the same launch path as a squad.
        var team = new Team { Name = character };
        team.Members.Add(new TeamMember { AccountName = account.Name, CharacterName = character });
        // Done means the launch delegate completed; an exception from it propagates to the caller.
        await _launch(team).ConfigureAwait(false);
        return RemoteActionResult.Done("launch started");
    }

    public async Task<RemoteActionResult> LaunchSquadAsync(string squad)
    {
        var team = _teams.FindTeam(squad);
        if (team is null) return RemoteActionResult.Fail("unknown squad");
        await _launch(team).ConfigureAwait(false);
        return RemoteActionResult.Done("launch started");
    }

    public RemoteActionResult CloseSession(string session)
    {
        // On this route the protocol field carries the client pid ("s<pid>"), not a process image name: one client only.
        var entry = _roster.Entries.FirstOrDefault(e => SessionId(e.Pid) == session);
        if (entry is null) return RemoteActionResult.Fail("no such session");
        // Refuse an unmarked client: a paired window may not close ordinary clients, only its own.
        return MarkedClients.KillIfMarked(_procs, entry.Pid) ? RemoteActionResult.Done("closed") : RemoteActionResult.Fail("not a marked client");
    }

    public RemoteActionResult CloseAll() => RemoteActionResult.Done("closed " + MarkedClients.CloseAll(_procs).Count);

    public RemoteActionResult Bradetro(bool start, BradetroMode mode, string? session)
    {
        // Only these fixed lines are ever sent. Options with start false has no command, so it
        // fails as unsupported.
        string? CmdText() => mode switch
        {
            BradetroMode.Combat => start ? "huancombat on" : "huancombat off",
            BradetroMode.Harvest => start ? "bradetro harvest" : null,
            _ => null,
        };
        var line = CmdText();
        if (line is null) return RemoteActionResult.Fail("not supported on this build");
        return Send(Targets(session), line);
    }

    public RemoteActionResult Squad(SquadVerb verb, string destination)
    {
        var entries = _roster.Entries.ToList();
        // Resolved before mapping so the mapper can embed it; an empty string is passed when no
        // running client has a character name.
        var primary = PrimaryName(entries);
        var mapped = SquadVerbMap.Map(verb, destination, primary ?? "");
        if (mapped is null) return RemoteActionResult.Fail("not supported");
        // PersonalPrimary reaches only the primary's client; every other scope goes to all roster
        // entries.
        if (mapped.Scope == SquadVerbMap.Scope.PrimaryOnly)
        {
            var p = entries.FirstOrDefault(e => string.Equals(e.Character, primary, StringComparison.OrdinalIgnoreCase));
            return p is null ? RemoteActionResult.Fail("no running squad") : Send(new[] { p }, mapped.Line);
        }
        return Send(entries, mapped.Line);
    }

    public IReadOnlyList<(string Name, byte[] Bytes)> Thumbnails()
    {
        var outList = new List<(string, byte[])>();
        // Snapshot of the roster, so entries added or removed during a slow capture do not disturb
        // the loop.
        foreach (var entry in _roster.Entries.ToList())
        {
            try
            {
                var shot = _capture.Capture(entry.Pid, ThumbTargetWidth);
                // A non-Ok capture or a missing PNG skips that window silently; an exception skips
                // it and logs only the exception type.
                if (shot.Status != WindowCaptureService.CaptureStatus.Ok || shot.Png is null) continue;
                var jpeg = ToJpeg(shot.Png, ThumbMaxBytes);
                if (jpeg is not null) outList.Add((SessionId(entry.Pid), jpeg));
            }
            catch (Exception ex)
            {
                _log.Warn("remote-link", "thumbnail skipped: " + ex.GetType().Name);
            }
        }
        return outList;
    }

    /// <summary>Re-encode to JPEG within <paramref name="maxBytes"/>, stepping the quality down; null when even the lowest quality is too large.</summary>
    public static byte[]? ToJpeg(byte[] png, int maxBytes)
    {
        // The stream is left open because GDI+ needs it for the Bitmap's lifetime.
        using var img = new Bitmap(new MemoryStream(png));
        var encoder = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        // Quality ladder 70, 50, 30 against ThumbMaxBytes (262144, 256 KiB). Example: a 300 KB
        // tile at 70 that fits at 50 is returned at 50.
        foreach (var q in new[] { ThumbJpegQuality, 50, 30 })
        {
            using var ms = new MemoryStream();
            using var parms = new EncoderParameters(1);
            parms.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)q);
            img.Save(ms, encoder, parms);
            if (ms.Length <= maxBytes) return ms.ToArray();
        }
        return null;
    }

    /// <summary>All live sessions, or the one named by its <c>s&lt;pid&gt;</c> route id; an unknown id matches nobody, so an Apply addressed to a vanished window lands on none rather than on the wrong one.</summary>
    private IReadOnlyList<RosterEntry> Targets(string? session) =>
        session is not null
            ? _roster.Entries.Where(e => SessionId(e.Pid) == session).ToList()
            : _roster.Entries.ToList();

    private string? PrimaryName(IReadOnlyList<RosterEntry> entries)
    {
        // Team order decides: the first team whose primary character is running wins; otherwise
        // the first running entry with a character name.
        foreach (var t in _teams.Teams)
            if (!string.IsNullOrWhiteSpace(t.PrimaryCharacterName) && entries.Any(e => string.Equals(e.Character, t.PrimaryCharacterName, StringComparison.OrdinalIgnoreCase)))
                return t.PrimaryCharacterName;
        return entries.Select(e => e.Character).FirstOrDefault(c => !string.IsNullOrEmpty(c));
    }

    private RemoteActionResult Send(IReadOnlyList<RosterEntry> targets, string line)
    {
        // An empty target list, such as an unknown session id, fails before any write.
        if (targets.Count == 0) return RemoteActionResult.Fail("no running client");
        // Counted by real acknowledgements: a failed pipe write counts as zero, never success.
        var delivered = 0;
        foreach (var e in targets)
            try { if (_controlFor(e.Pid).Exec(line).Ok) delivered++; }
            catch { }
        return delivered > 0 ? RemoteActionResult.Done("sent to " + delivered) : RemoteActionResult.Fail("not delivered");
    }
}
