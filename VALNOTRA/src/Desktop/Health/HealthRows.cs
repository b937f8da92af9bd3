using VALNOTRA.Control.Health;
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Health;

/// <summary>
/// Pure mapping from the wire-level health protocol (<see cref="VALNOTRA.Control.Health"/>) to what
/// the operator sees. Lives in a UI-free file so failure classification is unit tested, and
/// two facts the wire deliberately does not encode are decided exactly once, here:
/// which check can be repaired from a button, and whether a failure earns a persisted
/// "current" record.
/// </summary>
public static class HealthRows
{
    /// <summary>
    /// The spaces are part of the marker, and only its first occurrence splits a detail, so further
    /// " | next: " text stays in the guidance.
    /// </summary>
    private const string NextMarker = " | next: ";

    /// <summary>
    /// Any status other than Degraded and Failed reads as Ok, including Healed, so a healed check shows as
    /// passing.
    /// </summary>
    public static HealthLevel LevelOf(HealthStatus s) => s switch
    {
        HealthStatus.Degraded => HealthLevel.Warn,
        HealthStatus.Failed => HealthLevel.Bad,
        _ => HealthLevel.Ok,
    };

    /// <summary>
    /// The repair a failed check can be turned into. Only the configuration checks whose
    /// inputs the user owns are repairable here: a pasted payload or an offset patch goes
    /// stale when game data changes, so those are fixed by signed release data or by
    /// telling VALNOTRA, never by a button that would pretend to heal.
    /// </summary>
    public static HealthFixKind FixFor(string id) => id switch
    {
        "setup.game" => HealthFixKind.PickGame,
        "setup.accounts" => HealthFixKind.OpenCharacters,
        _ => HealthFixKind.None,
    };

    /// <summary>
    /// These ids get the "Run Setup again" advice in Map instead of a button. FixFor returns None
    /// for them.
    /// </summary>
    private static bool IsAddInBundleCheck(string id) =>
        id is "setup.payload" or "setup.offsets" or "addin.files";

    /// <summary>Button text for a repair, "" when there is nothing to do.</summary>
    public static string FixText(HealthFixKind k, Func<string, string>? text) => k switch
    {
        HealthFixKind.PickGame => LocFormat.Text(text, "Health_FixPickGame", "Pick game location"),
        HealthFixKind.OpenCharacters => LocFormat.Text(text, "Health_FixCharacters", "Open Characters"),
        _ => "",
    };

    /// <summary>
    /// The display name for a check id. A failing dependent check carries a problem variant
    /// when one exists, so the row names the mistake ("the app is not installed") instead of
    /// the check. Falls back to the id when no string is registered, so a row never reads as
    /// an empty label.
    /// </summary>
    public static string NameOf(string id, Func<string, string>? text, HealthLevel level = HealthLevel.Ok)
    {
        // For example, "setup.game" becomes "HealthCheck_setup_game", and its failing variant is
        // "HealthCheck_setup_game_problem".
        var basis = "HealthCheck_" + id.Replace('.', '_').Replace('-', '_');
        if (level != HealthLevel.Ok)
        {
            // A localizer that echoes the key back for a missing string counts as having no
            // string, so the key itself never reaches the row.
            var problem = text?.Invoke(basis + "_problem");
            if (!string.IsNullOrEmpty(problem) && problem != basis + "_problem") return problem!;
        }
        var normal = text?.Invoke(basis);
        return string.IsNullOrEmpty(normal) || normal == basis ? id : normal;
    }

    /// <summary>
    /// The detail an operator reads. A failed check carries its operator guidance after a
    /// " | next: " marker so the written record is one line; the display shows it as its own
    /// sentence, and the same guidance goes through the localizer so its semicolon lists read
    /// as proper sentences in a translation too.
    /// </summary>
    public static string SentenceOf(string? detail, Func<string, string>? text = null)
    {
        // A null or blank detail yields "", and CapitalizeFirst leaves "" unchanged.
        var s = (detail ?? "").Trim();
        // With a localizer that changes nothing, "payload hash differs. | next: run setup" becomes
        // "Payload hash differs. Run setup".
        var i = s.IndexOf(NextMarker, StringComparison.Ordinal);
        if (i < 0) return CapitalizeFirst(HealthDetailText.Localize(s, text));
        // Trailing periods and spaces are dropped so the join below adds exactly one ". ".
        var what = HealthDetailText.Localize(s[..i].TrimEnd('.', ' '), text);
        var next = HealthDetailText.Localize(s[(i + NextMarker.Length)..].Trim(), text);
        return CapitalizeFirst(next.Length == 0 ? what : what + ". " + CapitalizeFirst(next));
    }

    /// <summary>
    /// Only the first character is raised, using invariant casing. A leading digit, symbol or
    /// capital passes through untouched.
    /// </summary>
    private static string CapitalizeFirst(string s) => s.Length > 0 && char.IsLower(s[0]) ? char.ToUpperInvariant(s[0]) + s[1..] : s;

    /// <summary>Dialog status wording. Bad reads "Failed", not the wire word "Fail".</summary>
    public static string StatusText(HealthLevel l, Func<string, string>? text) => l switch
    {
        HealthLevel.Ok => LocFormat.Text(text, "Health_StatusOk", "OK"),
        HealthLevel.Warn => LocFormat.Text(text, "Health_StatusWarn", "Warning"),
        _ => LocFormat.Text(text, "Health_StatusBad", "Failed"),
    };

    /// <summary>
    /// One check line -> one row. <paramref name="owner"/> is the client the line came from
    /// ("" for the Desktop's own checks): per-client checks carry the same ids as the
    /// Desktop's, so a disclosure that merged them would silently hide a working host.
    /// </summary>
    public static HealthRow Map(HealthCheckResult c, Func<string, string>? text, string owner = "")
    {
        var level = LevelOf(c.Result);
        // A failing check says what failed; the detail says why.
        var name = NameOf(c.Id, text, level);
        // Only the Desktop's own rows can offer a repair button. A client row with the same id
        // never gets one.
        var fix = owner.Length == 0 && level != HealthLevel.Ok ? FixFor(c.Id) : HealthFixKind.None;
        // A damaged add-in is not a character fault and Desktop never ships files; the row
        // says so instead of suggesting a button that cannot help.
        var advice = owner.Length == 0 && level != HealthLevel.Ok && IsAddInBundleCheck(c.Id)
            ? LocFormat.Text(text, "Health_RunSetupAgain", "Run Setup again to repair it.")
            : "";
        // A client row is labeled as the check name followed by the owner in parentheses, so two
        // rows with one id stay distinguishable.
        var label = owner.Length == 0 ? name : LocFormat.Text(text, "Health_ClientCheckFmt", "{0} ({1})", name, owner);
        return new(c.Id, name, level, StatusText(level, text), SentenceOf(c.Detail, text),
                   fix, FixText(fix, text), owner, label, advice);
    }

    /// <summary>
    /// A null report maps to an empty list, never to null.
    /// </summary>
    public static IReadOnlyList<HealthRow> Map(HealthReport? r, Func<string, string>? text, string owner = "") =>
        r is null ? [] : r.Checks.Select(c => Map(c, text, owner)).ToList();
}
