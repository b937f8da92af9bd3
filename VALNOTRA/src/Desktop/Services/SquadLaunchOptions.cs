using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

/// <summary>Turns a team's two launch options into steps and applies them: the other launching
/// characters can start combat, and all of them can follow the primary member. Also records the
/// result of applying them.</summary>
public static class SquadLaunchOptions
{
    /// <summary>One scripted step: send <paramref name="Line"/> through the character
    /// <paramref name="Via"/>.</summary>
    public sealed record Step<T>(T Via, string Line);

    /// <summary>What applying the launch options did; <paramref name="Problems"/> and
    /// <paramref name="NotInWorld"/> are empty when there's nothing to report.</summary>
    public sealed record Outcome(int Steps, int Sent, IReadOnlyList<string> Problems, IReadOnlyList<string> NotInWorld)
    {
        public bool HasProblems => Problems.Count > 0 || NotInWorld.Count > 0;
    }

    /// <summary>One line saying who an account's character is, for error lists and tooltips:
    /// the account name when more than one account in <paramref name="accounts"/> has a character
    /// of that name, then the class and level, then the server.</summary>
    public static string CharacterDetail(AccountStore accounts, Account a, Character c)
    {
        // Level is shown only with a class, e.g. "Mage 40".
        var cls = string.IsNullOrWhiteSpace(c.Class) ? "" : c.Class + (c.Level.HasValue ? " " + c.Level : "");
        var parts = new List<string>();
        // Counts accounts, not characters; one account with two same-named characters counts once.
        if (accounts.Accounts.Count(x => x.Characters.Any(y => string.Equals(y.Name, c.Name, StringComparison.OrdinalIgnoreCase))) > 1)
            parts.Add(a.Name);
        parts.Add(cls);
        parts.Add(c.Server);
        // Blank parts are dropped, so no empty ", " segments.
        return string.Join(", ", parts.Where(x => !string.IsNullOrWhiteSpace(x)));
    }

    /// <summary>The combat steps for every character but the primary, then the follow step sent
    /// through the primary when it is in the world alongside others.</summary>
    public static IReadOnlyList<Step<T>> Plan<T>(Team team, IReadOnlyList<T> inWorld, Func<T, string> characterOf) where T : class
    {
        var steps = new List<Step<T>>();

        var primName = team.EffectivePrimary?.CharacterName;
        // Null when the primary has no name or no in-world character matches it
        // (case-insensitive); the first match wins.
        T? prim = string.IsNullOrWhiteSpace(primName)
            ? null
            : inWorld.FirstOrDefault(m => string.Equals(characterOf(m), primName, StringComparison.OrdinalIgnoreCase));

        if (team.StartCombatOnOthers)
            foreach (var m in inWorld)
                if (!ReferenceEquals(m, prim))
                    steps.Add(new(m, "huancombat on"));

        // Follow is sent through the primary only, and only when at least one other character is
        // in the world.
        if (team.FollowPrimary && prim is not null && inWorld.Count > 1)
            steps.Add(new(prim, "oc !c -OgreFollow others"));

        return steps;
    }

    /// <summary>Applies both options after the launch, one step at a time. Members of the team that are
    /// in none of the given characters are reported when forming a group or one of the options is on.
    /// <paramref name="send"/> returns false with an error when a step could not be sent; an exception
    /// it throws counts as such a failure.</summary>
    public static Outcome Apply<T>(Team team, IReadOnlyList<T> inWorld, Func<T, string> characterOf, Func<Step<T>, (bool Sent, string? Error)> send) where T : class
    {
        var missing = team.FormGroup || team.StartCombatOnOthers || team.FollowPrimary
            ? team.Members.Where(m => !inWorld.Any(e => string.Equals(characterOf(e), m.CharacterName, StringComparison.OrdinalIgnoreCase))).Select(m => m.CharacterName).ToList()
            : new List<string>();

        // With both options off there are no steps, so Steps and Sent are 0.
        var steps = (team.StartCombatOnOthers || team.FollowPrimary) ? Plan(team, inWorld, characterOf) : Array.Empty<Step<T>>();
        var problems = new List<string>();
        var sent = 0;
        foreach (var s in steps)
        {
            (bool Sent, string? Error) r;
            // A throwing send becomes a failure so the remaining steps still run.
            try { r = send(s); }
            catch (Exception ex) { r = (false, ex.Message); }
            if (r.Sent) sent++;
            else problems.Add($"{characterOf(s.Via)}: {s.Line} - {r.Error}");
        }

        return new Outcome(steps.Count, sent, problems, missing);
    }
}
