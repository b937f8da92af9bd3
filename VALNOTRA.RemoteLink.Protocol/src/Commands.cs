/*
 * Defines command and result frames and the validator both ends share for commands. Validate
 * checks in a fixed order: non-null, a non-negative id, a defined kind, every arg key against that
 * kind's allowed list, and only then each kind's own values. It returns Fail with the name of the
 * first failing item. The factory methods build commands whose keys already fit the allowed list.
 * TryParseVerb and the mode check both match a value against the camelCase form of an enum name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VALNOTRA.RemoteLink.Protocol;

/// <summary>
/// Sent as camelCase names; renaming a member changes its wire token.
/// </summary>
public enum CommandKind
{
    LaunchCharacter,
    LaunchSquad,
    CloseSession,
    CloseAll,
    StartBradetro,
    StopBradetro,
    SquadCommand,
    RequestBundle
}

/// <summary>
/// Wire values are "combat", "harvest" and "craft". Validate matches the mode arg against these
/// exactly, so "Harvest" fails with "mode".
/// </summary>
public enum BradetroMode { Combat, Harvest, Craft }

/// <summary>
/// Args may be null, which Validate treats the same as an empty map.
/// </summary>
public sealed class Command : LinkMessage
{
    public int Id { get; set; }
    public CommandKind Kind { get; set; }
    public Dictionary<string, string>? Args { get; set; }
}

/// <summary>
/// Validate requires a non-negative Id and a Message that passes TextRules.IsMessage.
/// </summary>
public sealed class CommandResult : LinkMessage
{
    public int Id { get; set; }
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// The one set of rules a command must meet, on either side. Arg keys: character, squad, session,
/// mode, verb, destination; a kind accepts only its own keys.
/// </summary>
public static class CommandValidator
{
    /// <summary>Mariner bell cities a TravelByBell verb may name.</summary>
    public static readonly IReadOnlyCollection<string> BellDestinations =
        new HashSet<string>(StringComparer.Ordinal) { "qeynos", "freeport", "kelethin", "neriak", "gorowyn", "new_halas" };

    /// <summary>
    /// Only the key is set here. The name itself is checked later, by Validate against
    /// TextRules.IsName.
    /// </summary>
    public static Command LaunchCharacter(int id, string character) =>
        new() { Id = id, Kind = CommandKind.LaunchCharacter, Args = new() { ["character"] = character } };

    public static Command LaunchSquad(int id, string squad) =>
        new() { Id = id, Kind = CommandKind.LaunchSquad, Args = new() { ["squad"] = squad } };

    /// <summary>
    /// Args stays null, which passes because a bundle request allows no keys at all.
    /// </summary>
    public static Command RequestBundle(int id) => new() { Id = id, Kind = CommandKind.RequestBundle };

    /// <summary>Parses a squad verb's wire token (camelCase name, exact case).</summary>
    public static bool TryParseVerb(string? token, out SquadVerb verb)
    {
        // A null or unknown token matches no value, so the method returns false with verb set to
        // default. The comparison is ordinal, so a token in a different case also fails.
        foreach (var v in Enum.GetValues<SquadVerb>())
        {
            if (JsonNamingPolicy.CamelCase.ConvertName(v.ToString()) == token)
            {
                verb = v;
                return true;
            }
        }
        verb = default;
        return false;
    }

    public static ValidationResult Validate(Command? c)
    {
        if (c is null) return ValidationResult.Fail("command");
        if (c.Id < 0) return ValidationResult.Fail("id");
        if (!Enum.IsDefined(c.Kind)) return ValidationResult.Fail("kind");
        var a = c.Args ?? new Dictionary<string, string>();
        // Kinds not listed here, CloseAll and RequestBundle, allow no keys. For example, a
        // LaunchCharacter holding both character and squad fails with "args" before its name is
        // checked.
        string[] allowed = c.Kind switch
        {
            CommandKind.LaunchCharacter => ["character"],
            CommandKind.LaunchSquad => ["squad"],
            CommandKind.CloseSession => ["session"],
            CommandKind.StartBradetro or CommandKind.StopBradetro => ["mode", "session"],
            CommandKind.SquadCommand => ["verb", "destination"],
            _ => [],
        };
        foreach (var kv in a)
        {
            if (!allowed.Contains(kv.Key) || kv.Value is null) return ValidationResult.Fail("args");
        }
        switch (c.Kind)
        {
            case CommandKind.LaunchCharacter:
                return Need(a, "character", TextRules.IsName);
            case CommandKind.LaunchSquad:
                return Need(a, "squad", TextRules.IsName);
            case CommandKind.CloseSession:
                return Need(a, "session", TextRules.IsId);
            case CommandKind.StartBradetro:
            case CommandKind.StopBradetro:
                // Session is optional here but checked when present, while mode is required.
                if (a.TryGetValue("session", out var s) && !TextRules.IsId(s)) return ValidationResult.Fail("session");
                return Need(a, "mode", m => Enum.GetValues<BradetroMode>()
                    .Any(v => JsonNamingPolicy.CamelCase.ConvertName(v.ToString()) == m));
            case CommandKind.SquadCommand:
                if (!a.TryGetValue("verb", out var verb) || !TryParseVerb(verb, out _)) return ValidationResult.Fail("verb");
                // Destination is optional, and when present it must exactly match one of the bell
                // cities. It is not checked against the chosen verb.
                if (a.TryGetValue("destination", out var d) && !BellDestinations.Contains(d))
                    return ValidationResult.Fail("destination");
                return ValidationResult.Valid;
            default:
                return ValidationResult.Valid;
        }
    }

    /// <summary>
    /// Fails with the key name both when the key is missing and when its value breaks the rule.
    /// </summary>
    private static ValidationResult Need(Dictionary<string, string> a, string key, Func<string, bool> rule) =>
        a.TryGetValue(key, out var v) && rule(v) ? ValidationResult.Valid : ValidationResult.Fail(key);
}
