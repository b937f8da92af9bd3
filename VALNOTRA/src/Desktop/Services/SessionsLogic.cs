using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>One squad command. The whole roster speaks plain `oc !c -&lt;Verb&gt;` text, so a command is just its
/// label/hint (the UI says what it does while you hover) plus the verb to send.</summary>
public sealed record SquadCommand(
    string Id,
    string Label,
    string Hint,
    string Verb,
    bool AddPrimaryName = false,
    string? Tail = null)
{
    /// <summary>Translation keys.</summary>
    public string KeyLabel => "Sessions_Cmd_" + Id;
    public string KeyHint => "Sessions_CmdHint_" + Id;
}

public static class SessionsLogic
{
    /// <summary>The command catalog.</summary>
    public static readonly IReadOnlyList<SquadCommand> Catalog = new[]
    {
        new SquadCommand("Follow",     "Follow me",         "Others follow the primary",          "OgreFollow"),
        new SquadCommand("Come",       "Come to me",        "Run to the primary once",            "Come2Me", AddPrimaryName: true),
        new SquadCommand("Hold",       "Hold up",           "Stop moving and stay",               "holdup"),
        new SquadCommand("LetsGo",     "Let's go",          "Resume after a hold",                "letsgo"),
        new SquadCommand("Assist",     "Assist me",         "Attack the primary target",          "Assist"),
        new SquadCommand("Revive",     "Revive",            "Revive at the nearest point",        "Revive"),
        new SquadCommand("Evac",       "Evacuate",          "Leave the zone now",                 "Evac"),
        new SquadCommand("Door",       "Use door",          "Click the nearest door or exit",     "ZoneDoor"),
        new SquadCommand("CallGH",     "Call to guild hall","Everyone recalls",                   "CallGH"),
        new SquadCommand("NoMove",     "Do not move",       "No movement in combat",              "DoNotMove"),
        new SquadCommand("Pause",      "Pause",             "Pause the bots",                     "pause"),
        new SquadCommand("Mount",      "Mount",             "Summon or dismiss the mount",        "Mount"),
        new SquadCommand("StartCombat","Start combat",      "Turn Bradetro Combat on",                "RawCommand", Tail: "huancombat on"),
    };

    public static SquadCommand? Find(string id) =>
        Catalog.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Pins fall back to a sensible set when a squad predates the pin feature (absent key).</summary>
    public static readonly IReadOnlyList<string> DefaultPins =
        new[] { "Follow", "Come", "Hold", "Assist", "Revive", "Evac" };

    /// <summary>The strip's keycaps: the squad's own pins, dropping any id the catalog no longer knows.</summary>
    public static IReadOnlyList<string> PinsOf(Team team) =>
        (team.PinnedCommands ?? DefaultPins.ToList()).Where(i => Find(i) is not null).ToList();

    /// <summary>Pins the command when it is not, unpins when it is. Persist the squad afterwards: this
    /// touches only the in-memory copy. A new pin is refused once <see cref="MaxPins"/> are pinned.
    ///
    /// Returns whether the command ended up PINNED.</summary>
    public static bool TogglePin(Team team, string id)
    {
        var cmd = Find(id);
        if (cmd is null) return false;
        // PinsOf copies the defaults when nothing is stored, so the first toggle on such a squad
        // writes out the default set with this one change. Ids the catalog no longer knows are
        // dropped from storage on any toggle.
        var pins = PinsOf(team).ToList();
        // Case-insensitive, so a pin stored in other casing still unpins.
        var at = pins.FindIndex(p => string.Equals(p, cmd.Id, StringComparison.OrdinalIgnoreCase));
        if (at >= 0)
        {
            pins.RemoveAt(at);
            team.PinnedCommands = pins;
            return false;
        }
        // At the cap nothing is written, and false here means "still not pinned".
        if (pins.Count >= MaxPins) return false;
        // Stores the catalog's casing, whatever casing the caller passed.
        pins.Add(cmd.Id);
        team.PinnedCommands = pins;
        return true;
    }

    /// <summary>The most pins a squad keeps; a further pin simply is not stored.</summary>
    public const int MaxPins = 24;

    /// <summary>The command catalog narrowed by the search. Every command stays listed while the text
    /// is empty; once the operator types, matching is case-insensitive and runs over both the (translated)
    /// label and the (translated) hint, so "follow" finds "Follow me" / "Others follow the primary" in
    /// either language. <paramref name="shown"/> resolves the display strings through the UI's translation
    /// lookup; left null it searches the raw label and hint.</summary>
    public static IReadOnlyList<SquadCommand> Search(string query, Func<SquadCommand, (string Label, string Hint)>? shown = null)
    {
        // A null query behaves as empty.
        var q = (query ?? "").Trim();
        if (q.Length == 0) return Catalog;
        return Catalog.Where(c =>
        {
            // shown must not return a null label or hint, or Contains throws.
            var (label, hint) = shown is null ? (c.Label, c.Hint) : shown(c);
            return label.Contains(q, StringComparison.OrdinalIgnoreCase)
                || hint.Contains(q, StringComparison.OrdinalIgnoreCase);
        }).ToList();
    }

    /// <summary>One squad's worth of items: a members-tab card or an orphans row.</summary>
    public sealed record Group<T>(string? SquadName, IReadOnlyList<T> Items);

    public static bool MatchesFilter(string name, string filter) =>
        string.IsNullOrWhiteSpace(filter) || name.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Buckets sessions into squads IN SQUAD ORDER, then another bucket for the unlinked ones.
    /// A session claimed by an earlier squad is not listed again under a later one.</summary>
    public static IReadOnlyList<Group<T>> BuildGroups<T>(
        IEnumerable<T> sessions, Func<T, string> nameOf, IReadOnlyList<Team> squads, string filter)
    {
        // The filter runs first, so hidden sessions are absent from every bucket, the unlinked one
        // included.
        var left = sessions.Where(s => MatchesFilter(nameOf(s), filter)).ToList();
        var groups = new List<Group<T>>();
        foreach (var squad in squads)
        {
            // Sessions with an empty name never join a squad and land in the unlinked bucket.
            var theirs = left.Where(s => !string.IsNullOrEmpty(nameOf(s))
                && squad.Members.Any(m => string.Equals(m.CharacterName, nameOf(s), StringComparison.OrdinalIgnoreCase)))
                .ToList();
            if (theirs.Count == 0) continue;
            // Removing claimed sessions is what lets the earlier squad win when a name sits in
            // several rosters.
            foreach (var t in theirs) left.Remove(t);
            groups.Add(new Group<T>(squad.Name, theirs));
        }
        // The unlinked bucket comes last, has a null name, and is left out when empty.
        if (left.Count > 0) groups.Add(new Group<T>(null, left));
        return groups;
    }

    /// <summary>The picker's cards inside a squad section: saved members that no running client is playing,
    /// in roster order, each name once. Running clients whose name matches NO saved member are absent.
    /// Case-insensitive on both sides because a character's casing is the client's to decide.</summary>
    public static IReadOnlyList<TeamMember> MissingMembers(Team team, IEnumerable<string> runningNames)
    {
        var up = new HashSet<string>(runningNames.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // seen.Add runs only for names that passed the other tests, so the first roster entry of
        // each absent name is kept.
        return team.Members.Where(m => !string.IsNullOrWhiteSpace(m.CharacterName)
            && !up.Contains(m.CharacterName.Trim()) && seen.Add(m.CharacterName.Trim())).ToList();
    }

    /// <summary>One log line as an activity row: the time, the text, and whether it is a warning or an
    /// error. Lines that are not in the expected stamped format, DEBUG lines, and other lines outside the
    /// sessions, launch, banner, alert and update categories give nothing. A leading "shown: " is cut off
    /// the text.</summary>
    public static (string At, string Text, bool Bad)? ActivityFrom(string line)
    {
        // "yyyy-" prefix of a full ISO stamp is cut: the feed is about the last minutes, not the day.
        if (line.Length < 30 || line[4] != '-' || line[13] != ':') return null;
        // The length guard of 30 keeps every index used here in range. Only the five characters 11
        // to 15, around the colon checked at 13, are kept.
        var at = line.Substring(11, 5);
        // The level is the first word after the 24-character stamp.
        var rest = line[24..].TrimStart();
        var sp = rest.IndexOf(' ');
        if (sp < 0) return null;
        var level = rest[..sp];
        // The category is the text between the first '[' and the first ']' after the stamp. A ']'
        // before any '[' rejects the line.
        var open = rest.IndexOf('[');
        var close = rest.IndexOf(']');
        if (open < 0 || close < open) return null;
        var cat = rest.Substring(open + 1, close - open - 1);
        var text = rest[(close + 1)..].Trim();
        // Cut only when it follows the category directly, and case-sensitively.
        if (text.StartsWith("shown: ", StringComparison.Ordinal)) text = text[7..];
        if (level == "DEBUG") return null;
        var bad = level is "WARN" or "ERROR";
        // WARN and ERROR rows pass from any category, other levels only from the five listed.
        if (!bad && cat is not ("sessions" or "launch" or "banner" or "alert" or "update")) return null;
        return text.Length == 0 ? null : (at, text, bad);
    }

    /// <summary>
    /// Reverse then Take gives the last max parsed rows, last one on top. Reverse reads the whole
    /// sequence first.
    /// </summary>
    public static IReadOnlyList<(string At, string Text, bool Bad)> Activity(
        IEnumerable<string> logLines, int max = 8) =>
        logLines.Select(ActivityFrom).Where(a => a.HasValue).Select(a => a!.Value).Reverse().Take(max).ToList();

    /// <summary>Resolves a send's fan-out: who is talking, the lines to send and the recipients, or the
    /// reason it cannot happen. The view turns the reason into translated words.
    ///
    /// The sender is the Primary when one is named and running, else the first member. `others` sends to
    /// everyone but the Primary and needs one; `all` sends to everyone; otherwise each ticked member gets
    /// its own line.</summary>
    public static (Plan<T>? Plan, string? Why) Resolve<T>(
        SquadCommand cmd, SendTo to, IReadOnlyList<T> members,
        Func<T, string> nameOf, Func<T, bool> ticked, string? primary) where T : class
    {
        // An empty roster reports NoRecipients before any mode check.
        if (members.Count == 0) return (null, "NoRecipients");                 // nothing running
        // A primary that is named but not running counts as no primary.
        var prim = string.IsNullOrWhiteSpace(primary) ? null
            : members.FirstOrDefault(m => string.Equals(nameOf(m), primary, StringComparison.OrdinalIgnoreCase));
        var recipients = to switch
        {
            SendTo.Others   => members.Where(m => m != prim).ToList(),
            SendTo.Ticked   => members.Where(ticked).ToList(),
            _               => members.ToList()
        };
        // Check order sets the reason. Ticked with nothing ticked gives NoneTicked, Others without
        // a running primary gives NoPrimary, and Others with only the primary running gives
        // NoRecipients.
        if (to == SendTo.Ticked && recipients.Count == 0) return (null, "NoneTicked");
        if (to == SendTo.Others && prim is null) return (null, "NoPrimary");
        if (recipients.Count == 0) return (null, "NoRecipients");              // e.g. everyone running is the sender

        // Without a primary the first running member speaks, even when it is not ticked.
        var sender = prim ?? members[0];
        // Example: Come to others with primary Alpha sends "oc !c -Come2Me others Alpha", and
        // StartCombat to all sends "oc !c -RawCommand all huancombat on".
        var tail = (cmd.AddPrimaryName ? " " + nameOf(sender) : "")
                 + (string.IsNullOrEmpty(cmd.Tail) ? "" : " " + cmd.Tail);
        // Broadcast modes send a single line, and every other mode sends one line per recipient.
        var lines = to switch
        {
            SendTo.Others   => new List<string> { $"oc !c -{cmd.Verb} others{tail}" },
            SendTo.Everyone => new List<string> { $"oc !c -{cmd.Verb} all{tail}" },
            _               => recipients.Select(w => $"oc !c -{cmd.Verb} {nameOf(w)}{tail}").ToList()
        };
        // Recipients is filled for broadcasts too, though their line names nobody.
        return (new Plan<T>(sender, lines, recipients), null);
    }

    public sealed record Plan<T>(T Sender, IReadOnlyList<string> Lines, IReadOnlyList<T> Recipients);
}
