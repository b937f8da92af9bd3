/*
 * Forms an in-game group or raid for a team. It first checks that the team has at least two
 * members, that the primary is in the world (found by a case-insensitive character-name match) and
 * that no fewer members are in the world than on the roster. The primary then invites each other
 * member who is not already grouped, and those invited are polled until they join or the time runs
 * out. All game access, waiting and output go through the caller's delegates. The raid flag only
 * switches which localized keys and English texts are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>Forming a squad group or raid: the primary invites every other in-world member.</summary>
public static class SquadGroupFormer
{
    public const int DefaultTimeoutMs = 30000;
    public const int DefaultPollMs = 1000;
    public const int GroupMax = 6;

    /// <summary>The game tags a grouped character with its group number or TRUE.</summary>
    public static bool ParseGrouped(string text)
    {
        // Null or blank text counts as not grouped; "TRUE" in any case or a positive number such
        // as "2" counts as grouped, while "0" or "-1" does not.
        string trimmed = (text ?? "").Trim();
        if (trimmed.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
        return int.TryParse(trimmed, out int number) && number > 0;
    }

    /// <summary>Form the squad group or raid; every precondition check lives here.</summary>
    public static void Run<T>(
        Team team,
        IReadOnlyList<T> inWorld,
        Func<T, string> characterOf,
        Func<T, string, bool> invite,
        Func<T, bool> isGrouped,
        Action<int> sleep,
        Action<string, bool> report,
        Func<string, string>? text = null,
        int timeoutMs = DefaultTimeoutMs,
        int pollMs = DefaultPollMs,
        bool raid = false)
        where T : class
    {
        string Say(string key, string english, params object[] args) =>
            LocFormat.Text(text, key, english, args);
        string Pick(string groupKey, string groupEnglish, string raidKey, string raidEnglish, params object[] args) =>
            raid ? Say(raidKey, raidEnglish, args) : Say(groupKey, groupEnglish, args);

        int expected = team.Members.Count;
        // A team of one has nobody to invite, so it returns without any report.
        if (expected < 2) return;
        string? primName = team.EffectivePrimary?.CharacterName;
        T? primary = string.IsNullOrWhiteSpace(primName)
            ? null : inWorld.FirstOrDefault(m =>
                string.Equals(characterOf(m), primName, StringComparison.OrdinalIgnoreCase));
        if (primary is null)
        {
            report(Pick("Group_NoPrimaryFmt", "Squad {0}: no group formed, the primary is not in the world.",
                "Raid_NoPrimaryFmt", "Squad {0}: no raid formed, the primary is not in the world.", team.Name), true);
            return;
        }
        // Only the counts are compared, so an in-world list at least as long as the roster passes.
        if (inWorld.Count < expected)
        {
            report(Pick("Group_NotAllFmt", "Squad {0}: no group formed, only {1} of {2} members are in the world.",
                "Raid_NotAllFmt", "Squad {0}: no raid formed, only {1} of {2} members are in the world.",
                team.Name, inWorld.Count, expected), true);
            return;
        }
        var waiting = new List<T>();
        foreach (T member in inWorld)
        {
            // Reference identity skips the exact primary item found above, so the primary never
            // invites itself.
            if (ReferenceEquals(member, primary)) continue;
            string name = characterOf(member);
            if (isGrouped(member))
                report(Pick("Group_AlreadyFmt", "{0} was already in a group.",
                    "Raid_AlreadyFmt", "{0} was already in a raid.", name), false);
            else if (invite(primary, name)) waiting.Add(member);
            else
                report(Pick("Group_InviteFailedFmt", "Could not invite {0}.",
                    "Raid_InviteFailedFmt", "Could not raid-invite {0}.", name), true);
        }
        // With 30000 ms and 1000 ms polls, the joins are checked at waited = 0, 1000 … 30000 (31
        // checks) with 30 sleeps in between, because the check before sleeping stops once the next
        // step would pass the timeout.
        for (int waited = 0; waiting.Count > 0 && waited <= timeoutMs; waited += pollMs)
        {
            // Walking backwards lets RemoveAt drop a joined member without skipping the one after
            // it.
            for (int i = waiting.Count - 1; i >= 0; i--)
            {
                if (!isGrouped(waiting[i])) continue;
                report(Pick("Group_JoinedFmt", "{0} joined the group.",
                    "Raid_JoinedFmt", "{0} joined the raid.", characterOf(waiting[i])), false);
                waiting.RemoveAt(i);
            }
            if (waiting.Count == 0) break;
            if (waited + pollMs > timeoutMs) break;
            sleep(pollMs);
        }
        // Integer division shows the timeout in whole seconds, so 2500 ms is reported as 2 s.
        foreach (T m in waiting)
            report(Pick("Group_TimeoutFmt", "{0} did not join the group within {1} s.",
                "Raid_TimeoutFmt", "{0} did not join the raid within {1} s.",
                characterOf(m), timeoutMs / 1000), true);
    }
}
