using System.Text.RegularExpressions;
using System.Xml.Linq;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// One-shot importer for LavishScript teams saved by the old client
/// (MasterMode.xml -> LoginCharacter Sets). Each entry's character is
/// resolved to an imported roster account name; entries assigned to another
/// computer (uplink other than ThisUplink) are skipped. A read-only import -
/// nothing here writes to the old file.
/// </summary>
public static class OldBotLoginImport
{
    /// <summary>
    /// Matches setting names such as Entry1 or entry12 only. The parse below relies on the
    /// five-character "Entry" prefix when it slices off the number.
    /// </summary>
    private static readonly Regex EntryName = new(@"^Entry\d+$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The parse boundary: refuses a file that is missing or larger than
    /// 4 MB before reading it whole, so an oversized file cannot exhaust
    /// memory. Any failure yields an empty list.
    /// </summary>
    public static IReadOnlyList<OldBotLoginProfile> ParseFile(string path)
    {
        try
        {
            var file = new FileInfo(path);
            // The limit is 4,194,304 bytes. A file of exactly that size is still read.
            if (!file.Exists
                || file.Length > 4 * 1024 * 1024)
            {
                return [];
            }
            return Parse(File.ReadAllText(path));
        }
        catch
        {
            return [];
        }
    }

    public static IReadOnlyList<OldBotLoginProfile> Parse(string xml)
    {
        var profiles = new List<OldBotLoginProfile>();
        try
        {
            // DTD processing is off: the file is untrusted input and the
            // default parse expands entities.
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
            };
            using var sr = new StringReader(xml ?? "");
            using var xr = System.Xml.XmlReader.Create(sr, settings);
            var doc = System.Xml.Linq.XDocument.Load(xr);
            // Sets are taken from any depth. All element and attribute names are matched by local
            // name, ignoring case and namespace.
            foreach (var set in doc.Descendants().Where(e => Is(e, "Set")))
            {
                var entries = new List<(int Order, OldBotLoginEntry Entry)>();
                foreach (var setting in set.Elements().Where(e => Is(e, "Setting")))
                {
                    var name = Attr(setting, "Name");
                    if (!EntryName.IsMatch(name)) continue;
                    // Values have the form character:uplink:variable. "Kara:ThisUplink:a:b" gives
                    // the variable "a:b" because every part after the second is joined back
                    // together. With fewer than three parts, character and uplink are empty and
                    // only the last part is kept as the variable.
                    var parts = (setting.Value ?? "").Trim()
                        .Split(':');
                    var character = parts.Length >= 3 ? parts[0].Trim() : "";
                    var uplink = parts.Length >= 3 ? parts[1].Trim() : "";
                    var variable = parts.Length >= 3
                        ? string.Join(":", parts.Skip(2)).Trim()
                        : (parts.Length > 0 ? parts[^1].Trim() : "");
                    // name[5..] is the digits after "Entry". A number too large for int fails to
                    // parse and leaves order at 0, so that entry sorts first. OrderBy is stable,
                    // so entries with equal orders keep their file order.
                    int.TryParse(name[5..], out var order);
                    entries.Add((order, new OldBotLoginEntry(
                        uplink, variable, character)));
                }
                var setName = Attr(set, "Name");
                // Entries with an empty character are kept so Plan can report them. Only sets
                // without a name or without entries are dropped.
                if (entries.Count == 0 || setName.Length == 0) continue;
                profiles.Add(new OldBotLoginProfile(setName,
                    entries.OrderBy(x => x.Order).Select(x => x.Entry).ToList()));
            }
        }
        catch
        {
            // Malformed file: nothing is returned.
            profiles.Clear();
        }
        return profiles;
    }

    /// <summary>
    /// Resolve a profile's characters against the current roster. The result
    /// is an advisory dry-run report (plus the teams to create); nothing is
    /// written until <see cref="Apply"/>.
    /// </summary>
    public static OldBotImportPlan Plan(
        IEnumerable<OldBotLoginProfile> profiles,
        IReadOnlyList<DirectoryAccount> accounts,
        IEnumerable<string> existingTeams)
    {
        var plan = new OldBotImportPlan();
        // A null list means there are no existing teams. Names match ignoring case, so "Raid" and
        // "raid" are the same team.
        var existing = new HashSet<string>(existingTeams ?? [],
            StringComparer.OrdinalIgnoreCase);
        foreach (var profile in profiles)
        {
            var team = new PlannedTeam
            {
                Name = profile.Name.Trim(),
                Exists = existing.Contains(profile.Name.Trim()),
            };
            foreach (var entry in profile.Entries)
            {
                // A row with no character, or one that belongs to another computer, gets a note
                // but never becomes a member.
                if (entry.Character.Length == 0)
                {
                    team.Notes.Add(new ImportRowNote("", ImportNote.NoCharacter));
                    continue;
                }
                // Any non-empty uplink other than ThisUplink belongs to
                // another computer.
                if (entry.Uplink.Length > 0
                    && !string.Equals(entry.Uplink, "ThisUplink", StringComparison.OrdinalIgnoreCase))
                {
                    team.Notes.Add(new ImportRowNote(entry.Character, ImportNote.OtherPc));
                    continue;
                }
                var match = AccountLabels.FindByCharacter(accounts, entry.Character, out var ambiguous);
                if (match is null)
                {
                    team.Notes.Add(new ImportRowNote(entry.Character, ImportNote.UnknownCharacter));
                }
                else if (ambiguous)
                {
                    team.Notes.Add(new ImportRowNote(entry.Character, ImportNote.AmbiguousCharacter));
                }
                // An unknown character still becomes a member with an empty account name. An
                // ambiguous one keeps whichever account the lookup returned.
                team.Members.Add((match?.Label ?? "", entry.Character));
            }
            // A team whose rows were all skipped, or whose name trims to empty, is left out of the
            // plan.
            if (team.Name.Length > 0 && team.Members.Count > 0) plan.Teams.Add(team);
        }
        return plan;
    }

    /// <summary>
    /// Write a plan into a store: a new team is created, an existing same-named
    /// team is overwritten only when <paramref name="overwrite"/> is set.
    /// </summary>
    public static OldBotImportResult Apply(OldBotImportPlan plan, TeamStore store, bool overwrite)
    {
        var imported = 0;
        var skipped = 0;
        var overwritten = 0;
        foreach (var pt in plan.Teams)
        {
            // Existence is checked against the store when the plan is applied; the plan's Exists
            // flag is not consulted. Each planned team adds exactly one to imported, skipped or
            // overwritten.
            var existing = store.FindTeam(pt.Name);
            if (existing is not null && !overwrite)
            {
                skipped++;
                continue;
            }
            if (existing is not null)
            {
                // The existing team object is refilled in place and saved once per team.
                existing.Members.Clear();
                foreach (var (account, character) in pt.Members)
                {
                    existing.Members.Add(new TeamMember { AccountName = account, CharacterName = character });
                }
                store.Save();
                overwritten++;
            }
            else
            {
                var team = new Team { Name = pt.Name };
                foreach (var (account, character) in pt.Members)
                {
                    team.Members.Add(new TeamMember { AccountName = account, CharacterName = character });
                }
                // A refused add counts as skipped, not imported.
                if (store.AddTeam(team)) imported++; else skipped++;
            }
        }
        return new OldBotImportResult(imported, skipped, overwritten);
    }

    private static bool Is(XElement e, string local) =>
        string.Equals(e.Name.LocalName, local, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Returns the trimmed value, or "" when the attribute is absent, so callers never handle null.
    /// </summary>
    private static string Attr(XElement e, string name)
    {
        foreach (var a in e.Attributes())
            if (string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
                return a.Value.Trim();
        return "";
    }
}
