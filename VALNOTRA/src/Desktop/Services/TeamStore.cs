using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Teams persisted to <c>teams.json</c>. The saved teams sit alongside the layouts
/// and hotkeys in our data folder. Every mutating method saves right away so the
/// file is always current.
/// </summary>
public sealed class TeamStore
{
    private readonly string _path;
    // File stamp taken on load and save, used to tell whether another instance
    // rewrote the file since, so a later reload can pick up its edits.
    private (DateTime mtimeUtc, long size)? _stamp;
    // Set when the file existed but could not be parsed and could not be set aside.
    // Saving then refuses rather than destroys data the user still needs.
    private bool _saveBlocked;


    /// <summary>
    /// Computed once, when the type is first used.
    /// </summary>
    public static string DefaultPath { get; } = DefaultPathFor(DesktopDataPaths.FromEnvironment());

    /// <summary>Same file location as every other client under one data root.</summary>
    public static string DefaultPathFor(DesktopDataPaths paths) => paths.File("teams.json");

    private readonly List<Team> _teams = [];
    // Legacy stored layouts still embedded
    private readonly Dictionary<Team, LegacyTeamLayout> _legacy = [];

    // When the file stamp was last checked, to debounce reload checks.
    private DateTime _lastCheckUtc = DateTime.MinValue;

    /// <summary>Team-launch timing this teams.json was saved with (defaults when absent).</summary>
    public TeamLaunchTiming Timing { get; private set; } = new();

    public TeamStore(string? path = null, bool autoLoad = true)
    {
        // A blank path falls back to the shared default location.
        _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
        if (autoLoad)
            Load();
    }

    public string Path => _path;

    /// <summary>
    /// Persist team-launch timing. Defaults are written as an absent <c>launch</c>
    /// section so an untouched file stays byte-compatible with what older builds
    /// wrote; non-default values round-trip across instances and installs.
    /// </summary>
    public void SetTiming(int? interLaunchDelayMs, int? inWorldTimeoutSec)
    {
        Timing = TeamLaunchTiming.Clamped(interLaunchDelayMs, inWorldTimeoutSec);
        Save();
    }

    /// <summary>Move a team by <paramref name="delta"/> places; returns its new index or -1.</summary>
    public int MoveTeam(string name, int delta)
    {
        var team = FindTeam(name ?? "");
        if (team is null) return -1;

        var index = _teams.IndexOf(team);
        // Clamp into the list. For example, with 3 teams, index 1 and delta 5 give target 2, and
        // delta -4 gives 0. Because target is at most Count - 1, it stays valid after RemoveAt.
        var target = Math.Max(0, Math.Min(_teams.Count - 1, index + delta));
        if (target != index)
        {
            _teams.RemoveAt(index);
            _teams.Insert(target, team);
        }
        // This saves even when the position did not change.
        Save();
        return target;
    }

    /// <summary>Find a team by name, ignoring case.</summary>
    public Team? FindTeam(string name) =>
        _teams.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool AddTeam(Team team)
    {
        ArgumentNullException.ThrowIfNull(team);
        if (string.IsNullOrWhiteSpace(team.Name))
            throw new ArgumentException("Team.Name is required", nameof(team));
        // Names are unique ignoring case. A clash returns false without saving.
        if (FindTeam(team.Name) is not null)
            return false;

        _teams.Add(team);
        Save();
        return true;
    }

    public bool RemoveTeam(string name)
    {
        var team = FindTeam(name);
        if (team is null) return false;

        _teams.Remove(team);
        Save();
        return true;
    }

    /// <summary>Replace the team with the same name.</summary>
    public bool UpdateTeam(Team team)
    {
        ArgumentNullException.ThrowIfNull(team);
        var index = _teams.FindIndex(t => string.Equals(t.Name, team.Name, StringComparison.OrdinalIgnoreCase));
        // Matches by name ignoring case; the new instance takes the old one's slot.
        if (index < 0) return false;

        if (_legacy.Remove(_teams[index], out var leg) && team.LayoutName is null)
            _legacy[team] = leg;
        _teams[index] = team;
        Save();
        return true;
    }

    public bool AddMember(string teamName, TeamMember member)
    {
        ArgumentNullException.ThrowIfNull(member);
        var team = FindTeam(teamName);
        if (team is null) return false;

        team.Members.Add(member);
        Save();
        return true;
    }

    public bool RemoveMember(string teamName, TeamMember? member)
    {
        var team = FindTeam(teamName);
        if (team is null || member is null) return false;
        // Removal finds the member through List.Remove equality, and nothing is saved when no
        // member is found.
        if (!team.Members.Remove(member)) return false;

        Save();
        return true;
    }

    /// <summary>Move a member by <paramref name="delta"/> places; returns its new index or -1.</summary>
    public int MoveMember(string teamName, TeamMember? member, int delta)
    {
        var team = FindTeam(teamName);
        if (team is null || member is null) return -1;

        var index = team.Members.IndexOf(member);
        if (index < 0) return -1;

        // Same clamp as MoveTeam, within the member list.
        var target = Math.Max(0, Math.Min(team.Members.Count - 1, index + delta));
        if (target != index) team.Members.Move(index, target);
        Save();
        return target;
    }



    /// <summary>Every team, in the order saved in the file.</summary>
    public IReadOnlyList<Team> Teams => _teams;

    /// <summary>True when the current file could not be read. Callers can warn that
    /// the teams shown are empty by that fault rather than the user having none, and the
    /// teams must not be overwritten until the file is repaired or replaced.</summary>
    public bool LoadFailed { get; private set; }

    /// <summary>Reload when another instance saved the file since we last loaded or
    /// saved, merging into the existing Team instances. Checks are debounced; returns
    /// true when the teams were reloaded.</summary>
    public bool ReloadIfChanged(TimeSpan? debounce = null)
    {
        var now = DateTime.UtcNow;
        var since = now - _lastCheckUtc;
        // _lastCheckUtc starts at MinValue, so the first call always checks the file.
        if (since < (debounce ?? TimeSpan.FromMilliseconds(500)))
            return false;
        _lastCheckUtc = now;

        var current = ReadStamp();
        // A missing file reads as a null stamp, so a file that is still absent counts as
        // unchanged.
        if (current == _stamp)
            return false;

        // The probe store runs a full Load, so an unreadable file also goes through the set-aside
        // path there, while this store keeps its current teams and stamp.
        var fresh = new TeamStore(_path);
        if (fresh.LoadFailed)
            return false;

        _stamp = fresh._stamp;
        Timing = fresh.Timing;
        LoadFailed = false;
        _saveBlocked = false;

        // Merge into the *existing* Team instances rather than swapping in the new list.
        var merged = new List<Team>();
        foreach (var newTeam in fresh._teams)
        {
            var existing = FindTeam(newTeam.Name);
            // A second file entry whose name matches the same existing team case-insensitively
            // gets its own new instance instead of merging twice into one.
            if (existing is null || merged.Contains(existing))
            {
                merged.Add(newTeam);
                if (fresh._legacy.TryGetValue(newTeam, out var leg))
                    _legacy[newTeam] = leg;
                continue;
            }

            // Match members by exact account and character so existing TeamMember instances
            // survive the reload; each old member is used at most once, so two identical entries
            // map to two distinct instances.
            var missing = existing.Members.ToList();
            existing.Members.Clear();
            foreach (var m in newTeam.Members)
            {
                var match = missing.FirstOrDefault(o => o.AccountName == m.AccountName && o.CharacterName == m.CharacterName);
                if (match is not null)
                    missing.Remove(match);
                existing.Members.Add(match ?? m);
            }

            existing.LayoutName = newTeam.LayoutName;
            existing.PrimaryAccountName = newTeam.PrimaryAccountName;
            existing.PrimaryCharacterName = newTeam.PrimaryCharacterName;
            existing.StartCombatOnOthers = newTeam.StartCombatOnOthers;
            existing.FollowPrimary = newTeam.FollowPrimary;
            existing.FormGroup = newTeam.FormGroup;
            existing.ArrangeOnLaunch = newTeam.ArrangeOnLaunch;
            existing.PinnedCommands = newTeam.PinnedCommands;
            if (fresh._legacy.TryGetValue(newTeam, out var leg2))
                _legacy[existing] = leg2;
            else
                _legacy.Remove(existing);
            merged.Add(existing);
        }
        // Teams no longer in the file drop their legacy entries so the map holds no dead keys.
        foreach (var gone in _teams.Where(t => !merged.Contains(t)))
            _legacy.Remove(gone);

        _teams.Clear();
        _teams.AddRange(merged);
        return true;
    }

    /// <summary>Rename an account everywhere it appears in a team; returns the number of changes.</summary>
    public int RenameAccountReferences(string oldName, string newName)
    {
        if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName) || string.Equals(oldName, newName, StringComparison.Ordinal))
            return 0;

        // Counts each changed member plus each changed primary. For example, two members and one
        // primary give 3.
        var changed = 0;
        foreach (var team in _teams)
        {
            foreach (var m in team.Members)
            {
                if (AccountUsage.Matches(m, oldName, null) && !string.Equals(m.AccountName, newName, StringComparison.Ordinal))
                {
                    m.AccountName = newName;
                    changed++;
                }
            }
        }
        foreach (var team in _teams)
        {
            // The primary account is compared case-insensitively and counted as a separate change
            // from member edits. A case-only rename such as "bob" to "Bob" passes the guard above.
            if (!string.IsNullOrWhiteSpace(team.PrimaryAccountName)
                && string.Equals(team.PrimaryAccountName, oldName, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(team.PrimaryAccountName, newName, StringComparison.Ordinal))
            {
                team.PrimaryAccountName = newName;
                changed++;
            }
        }
        if (changed > 0) Save();
        return changed;
    }

    /// <summary>Rename a character of one account everywhere it appears in a team; returns the number of changes.</summary>
    public int RenameCharacterReferences(string accountLabel, string oldName, string newName)
    {
        if (string.IsNullOrWhiteSpace(oldName) || string.IsNullOrWhiteSpace(newName) || string.Equals(oldName, newName, StringComparison.Ordinal))
            return 0;

        var changed = 0;
        foreach (var team in _teams)
        {
            foreach (var m in team.Members)
            {
                if (AccountUsage.Matches(m, accountLabel, oldName))
                {
                    m.CharacterName = newName;
                    changed++;
                }
            }
            // A null primary account compares as empty, so it matches only an empty account label.
            if (string.Equals(team.PrimaryAccountName ?? "", accountLabel, StringComparison.OrdinalIgnoreCase)
                && string.Equals(team.PrimaryCharacterName, oldName, StringComparison.OrdinalIgnoreCase))
            {
                team.PrimaryCharacterName = newName;
                changed++;
            }
        }
        if (changed > 0) Save();
        return changed;
    }

    public bool SetPrimary(string teamName, TeamMember? member)
    {
        var team = FindTeam(teamName);
        if (team is null) return false;

        // A null member clears the leader.
        if (member is null)
        {
            team.PrimaryAccountName = null;
            team.PrimaryCharacterName = null;
            Save();
            return true;
        }

        var index = team.Members.IndexOf(member);
        if (index < 0) return false;

        team.PrimaryAccountName = member.AccountName;
        team.PrimaryCharacterName = member.CharacterName;
        // The leader is always moved to index 0.
        if (index > 0) team.Members.Move(index, 0);
        Save();
        return true;
    }
    public bool RenameTeam(string oldName, string? newName)
    {
        var team = FindTeam(oldName ?? "");
        var fresh = newName?.Trim() ?? "";
        // Names are trimmed, and an identical name is rejected as no change.
        if (team == null || fresh.Length == 0 || string.Equals(team.Name, fresh, StringComparison.Ordinal))
            return false;

        var clash = FindTeam(fresh);
        // A case-only rename finds the team itself here and is allowed.
        if (clash != null && !ReferenceEquals(clash, team))
            return false;

        team.Name = fresh;
        Save();
        return true;
    }

    public Team? DuplicateTeam(string sourceName, string? newName)
    {
        var source = FindTeam(sourceName);
        var fresh = newName?.Trim() ?? "";
        if (source == null || fresh.Length == 0 || FindTeam(fresh) != null)
            return null;

        var copy = new Team
        {
            Name = fresh,
            LayoutName = source.LayoutName,

            PrimaryAccountName = source.PrimaryAccountName,
            PrimaryCharacterName = source.PrimaryCharacterName,
            StartCombatOnOthers = source.StartCombatOnOthers,
            FollowPrimary = source.FollowPrimary,
            FormGroup = source.FormGroup,
            ArrangeOnLaunch = source.ArrangeOnLaunch,
            PinnedCommands = source.PinnedCommands == null
                ? null
                : [.. source.PinnedCommands],
        };

        // Members are new instances, and the pinned list is a fresh list, so edits to the copy
        // never touch the source. A legacy stored layout is not carried over.
        foreach (var m in source.Members)
            copy.Members.Add(new TeamMember { AccountName = m.AccountName, CharacterName = m.CharacterName });

        _teams.Add(copy);
        Save();
        return copy;
    }

    /// <summary>
    /// A name for a duplicate of source team. <paramref name="copyFormat"/> and
    /// <paramref name="numberedFormat"/> are host-language templates; placeholders are
    /// positional (<c>{0}</c> source, and <c>{1}</c> number on the numbered one). A format that
    /// fails to substitute falls back to the plain English sketch rather than crashing or
    /// suggesting a literal "{0}".
    /// </summary>
    public string SuggestCopyName(string sourceName, string copyFormat = "{0} copy", string numberedFormat = "{0} copy {1}")
    {
        var baseName = sourceName?.Trim() ?? "";
        // A numbered format without {1} would give the same name every pass and never end the
        // loop, so it is replaced.
        if (string.IsNullOrEmpty(numberedFormat) || !numberedFormat.Contains("{1}", StringComparison.Ordinal))
            numberedFormat = "{0} copy {1}";
        var first = FormatOrFallback(copyFormat ?? "", "{0} copy", baseName);
        // An empty result is never returned, even when the format yields only whitespace.
        if (FindTeam(first) == null && first.Length > 0)
            return first;

        // Numbers start at 2. For example, with "Raid copy" taken, "Raid" gets "Raid copy 2".
        for (var n = 2; ; n++)
        {
            var candidate = FormatOrFallback(numberedFormat, "{0} copy {1}", baseName, n);
            if (FindTeam(candidate) == null && candidate.Length > 0)
                return candidate;
        }
    }
    /// <summary>Reload from disk, discarding any in-memory edits.</summary>
    public void Load()
    {
        // The stamp is taken before the read, so a write landing mid-read leaves an older stamp
        // and the next reload check picks it up.
        _stamp = ReadStamp();
        _teams.Clear();
        _legacy.Clear();
        LoadFailed = false;
        _saveBlocked = false;
        Timing = new TeamLaunchTiming();
        try
        {
            if (!File.Exists(_path))
                return;

            var dto = JsonSerializer.Deserialize<StoreDto>(File.ReadAllText(_path), JsonOpts);
            var l = dto?.Launch;
            if (l is not null)
                Timing = TeamLaunchTiming.Clamped(l.InterLaunchDelayMs, l.InWorldTimeoutSec);
            if (dto?.Teams is null) return;

            foreach (var t in dto.Teams)
            {
                var team = new Team { Name = t.Name ?? "" };
                if (t.Members is not null)
                    foreach (var m in t.Members)
                        team.Members.Add(new TeamMember { AccountName = m.AccountName ?? "", CharacterName = m.CharacterName ?? "" });
                team.LayoutName = string.IsNullOrWhiteSpace(t.LayoutName) ? null : t.LayoutName;
                // A primary account is kept only alongside a primary character name; otherwise
                // both load as null. Save applies the same rule.
                team.PrimaryAccountName = string.IsNullOrWhiteSpace(t.PrimaryCharacterName) ? null : t.PrimaryAccountName;
                team.PrimaryCharacterName = string.IsNullOrWhiteSpace(t.PrimaryCharacterName) ? null : t.PrimaryCharacterName;
                team.StartCombatOnOthers = t.StartCombatOnOthers ?? false;
                team.FollowPrimary = t.FollowPrimary ?? false;
                team.FormGroup = t.FormGroup ?? false;
                team.ArrangeOnLaunch = t.ArrangeOnLaunch ?? true;
                team.PinnedCommands = t.PinnedCommands is null
                    ? null
                    : [.. t.PinnedCommands];
                // A stored layout is kept only while the team has no named layout. Save writes it
                // back under the same condition.
                if (team.LayoutName is null && t.Layout is not null)
                    _legacy[team] = FromDto(t.Layout);
                _teams.Add(team);
            }
        }
        catch (Exception ex)
        {
            // Keep the single corrupt file for forensic analysis.
            _teams.Clear();
            _legacy.Clear();
            LoadFailed = true;
            // Saving stays blocked only when the unreadable file could not be moved aside, so Save
            // cannot overwrite it.
            _saveBlocked = !StoreFile.SetAside(_path, ex);
        }
    }

    /// <summary>
    /// Write every team to the file atomically. Does nothing while an unreadable
    /// file could not be set aside.
    /// </summary>
    public void Save()
    {
        if (_saveBlocked) return;
        var dto = new StoreDto
        {
            Launch = Timing.IsDefault ? null : new LaunchDto { InterLaunchDelayMs = Timing.InterLaunchDelayMs, InWorldTimeoutSec = Timing.InWorldTimeoutSec },
            Teams = _teams.Select(t => new TeamDto
            {
                Name = t.Name ?? "",
                Members = t.Members.Select(m => new MemberDto { AccountName = m.AccountName ?? "", CharacterName = m.CharacterName ?? "" }).ToList(),
                LayoutName = string.IsNullOrWhiteSpace(t.LayoutName) ? null : t.LayoutName,
                PrimaryAccountName = string.IsNullOrWhiteSpace(t.PrimaryCharacterName) ? null : t.PrimaryAccountName,
                PrimaryCharacterName = string.IsNullOrWhiteSpace(t.PrimaryCharacterName) ? null : t.PrimaryCharacterName,

                StartCombatOnOthers = t.StartCombatOnOthers ? true : null,
                FollowPrimary = t.FollowPrimary ? true : null,
                FormGroup = t.FormGroup ? true : null,
                ArrangeOnLaunch = t.ArrangeOnLaunch ? null : false,
                PinnedCommands = t.PinnedCommands is null
                    ? null
                    : [.. t.PinnedCommands],
                Layout = t.LayoutName is null && _legacy.TryGetValue(t, out var l) ? ToDto(l) : null,
            }).ToList(),
        };
        StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(dto, JsonOpts));
        // Refresh the stamp after our own write so ReloadIfChanged does not treat it as another
        // instance's edit.
        _stamp = ReadStamp();
    }

    private (DateTime mtimeUtc, long size)? ReadStamp()
    {
        try
        {
            var f = new FileInfo(_path);
            return f.Exists ? (f.LastWriteTimeUtc, f.Length) : null;
        }
        catch
        {
            // Any error reading the file info is treated the same as a missing file.
            return null;
        }
    }

    private static LayoutDto ToDto(LegacyTeamLayout l) => new()
    {
        Name = l.Name,
        Kind = l.Manual ? LegacyLayoutKind.Manual : LegacyLayoutKind.Grid,
        Rows = l.Rows,
        Cols = l.Cols,
        OriginX = l.OriginX,
        OriginY = l.OriginY,
        Windows = l.Windows.Count == 0
            ? null
            : l.Windows.Select(w => new RectDto { Name = w.Name, X = w.X, Y = w.Y, Width = w.Width, Height = w.Height }).ToList(),
    };

    private static LegacyTeamLayout FromDto(LayoutDto d)
    {
        // A missing Kind deserializes as Grid, the enum's zero value.
        var manual = d.Kind == LegacyLayoutKind.Manual;
        var windows = new List<LegacyTeamWindowRect>();
        windows.AddRange((d.Windows ?? []).Select(w => new LegacyTeamWindowRect(w.Name ?? "", w.X, w.Y, w.Width, w.Height)));
        // A missing layout name becomes "Layout"; missing window names become empty.
        return new LegacyTeamLayout(d.Name ?? "Layout", manual, d.Rows, d.Cols, d.OriginX, d.OriginY, windows.AsReadOnly());
    }
    /// <summary>Legacy stored layouts still embedded Teams, keyed by the Team they belonged to.</summary>
    public IReadOnlyDictionary<Team, LegacyTeamLayout> PendingLegacyLayouts => _legacy;

    /// <summary>Resolve one pending legacy stored layout into a named layout reference and persist.</summary>
    public void ResolveLegacyLayout(Team team, string layoutName)
    {
        ArgumentNullException.ThrowIfNull(team);
        team.LayoutName = layoutName;
        // Once resolved, the stored layout is no longer written, because it is dropped from the
        // map here and Save writes one only while LayoutName is null.
        _legacy.Remove(team);
        Save();
    }

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>Format with the invariant culture; a malformed format falls back to <paramref name="fallback"/>.</summary>
    internal static string FormatOrFallback(string format, string fallback, params object[] args)
    {
        try
        {
            // Only the successful result is trimmed; the fallback result is returned as formatted.
            return string.Format(CultureInfo.InvariantCulture, format, args).Trim();
        }
        catch (FormatException)
        {
            return string.Format(CultureInfo.InvariantCulture, fallback, args);
        }
    }

    /// <summary>
    /// Kinds are stored as their names, not numbers, so renaming a member changes the file format.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    private enum LegacyLayoutKind
    {
        Grid,
        Manual
    }

    private sealed class StoreDto
    {
        /// <summary>Team-launch timing; absent when left at defaults.</summary>
        public LaunchDto? Launch { get; set; }
        public List<TeamDto>? Teams { get; set; }
    }

    private sealed class LaunchDto
    {
        public int? InterLaunchDelayMs { get; set; }
        public int? InWorldTimeoutSec { get; set; }
    }

    private sealed class TeamDto
    {
        public string Name { get; set; } = "";
        public List<MemberDto>? Members { get; set; }
        public string? LayoutName { get; set; }
        public string? PrimaryAccountName { get; set; }
        public string? PrimaryCharacterName { get; set; }
        public bool? StartCombatOnOthers { get; set; }
        public List<string>? PinnedCommands { get; set; }
        public bool? FollowPrimary { get; set; }
        public bool? FormGroup { get; set; }
        public bool? ArrangeOnLaunch { get; set; }
        public LayoutDto? Layout { get; set; }
    }

    private sealed class MemberDto
    {
        public string AccountName { get; set; } = "";
        public string CharacterName { get; set; } = "";
    }

    private sealed class LayoutDto
    {
        public string? Name { get; set; }
        public LegacyLayoutKind Kind { get; set; }
        public int Rows { get; set; }
        public int Cols { get; set; }
        public int OriginX { get; set; }
        public int OriginY { get; set; }
        public List<RectDto>? Windows { get; set; }
    }

    private sealed class RectDto
    {
        public string? Name { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}

/// <summary>
/// Team-launch pacing, stored in <c>teams.json</c>: the delay between client launches
/// and the timeout for reaching the world.
/// </summary>
public sealed class TeamLaunchTiming
{
    public const int MaxDelayMs = 120_000;
    public const int MinTimeoutSec = 30;
    public const int MaxTimeoutSec = 3_600;

    /// <summary>User intent: <c>null</c> = use the host's built-in value.</summary>
    public int? InterLaunchDelayMs { get; init; }
    /// <summary><c>null</c> = use the host's built-in value.</summary>
    public int? InWorldTimeoutSec { get; init; }

    /// <summary>True when both settings are left at the host's built-in behavior.</summary>
    public bool IsDefault => InterLaunchDelayMs is null && InWorldTimeoutSec is null;

    /// <summary>Clamp user input into sane bounds; null (host-default) inputs stay null.</summary>
    public static TeamLaunchTiming Clamped(int? delayMs, int? timeoutSec) =>
        new()
        {
            InterLaunchDelayMs = delayMs is null ? null : Math.Clamp(delayMs.Value, 0, MaxDelayMs),
            InWorldTimeoutSec = timeoutSec is null ? null : Math.Clamp(timeoutSec.Value, MinTimeoutSec, MaxTimeoutSec),
        };
}
