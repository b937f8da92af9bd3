using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>
/// One lint finding: a stable key plus its arguments, with no prose of its own.
/// </summary>
/// <remarks>
/// Exists because every lint message used to be string-built inline, which meant
/// a second language could never reach it - the editor re-lints on every
/// keystroke and must show profile-language prose, so a C# string assembled at
/// the call site was shown whatever language the user chose.
///
/// <see cref="Templates"/> is the single place English lives. The same table is
/// copied (key for key, by a conformance test) into the LavishScript linter,
/// which formats its messages itself. <b>Keys are stable</b>: translations and
/// the other linter key on them, and a template's <c>{0}</c>/<c>{1}</c> slots are
/// filled in C# argument order, so templates must not be edited to reorder them.
/// </remarks>
public sealed class IcMsg
{
    /// <summary>The stable key - what translations and the other linter key on.</summary>
    public string Key { get; }

    /// <summary>The ordered substitution arguments (rendered as invariant text).</summary>
    public string[] Args { get; }

    /// <summary>The step kind the message is about, or "" for a whole-file one.</summary>
    public string Kind { get; }

    /// <summary>
    /// The "did you mean" candidate, kept separate from <see cref="Key"/> so one
    /// translated hint template serves every misspelling, and so the suggestion is
    /// machine-actionable rather than only prose.
    /// </summary>
    public string Suggestion { get; private set; } = "";

    /// <summary>
    /// Kind and Args are never null, so Full() and Render can use them directly.
    /// </summary>
    IcMsg(string kind, string key, string[] args) { Kind = kind ?? ""; Key = key; Args = args ?? Array.Empty<string>(); }

    /// <summary>Builds a localisable message; <paramref name="args"/> fill {0}, {1}, … in order.</summary>
    public static IcMsg Of(string kind, string key, params object[] args)
    {
        // An unknown key throws here, when the message is built, rather than later when it is
        // rendered.
        if (!Templates.ContainsKey(key)) throw new ArgumentException("no lint template for " + key);
        var a = new string[args?.Length ?? 0];
        // args is null only when a.Length is 0, so the loop never dereferences it. Invariant
        // culture renders 1.5 as "1.5", and a null argument becomes "".
        for (var i = 0; i < a.Length; i++) a[i] = Convert.ToString(args![i], CultureInfo.InvariantCulture) ?? "";
        return new IcMsg(kind, key, a);
    }

    /// <summary>A key with no step kind (a whole-file finding) - the <c>law</c>'s <c>CodeMessage</c> convention.</summary>
    public static IcMsg Bare(string key, params object[] args) => Of("", key, args);

    /// <summary>
    /// Records the "did you mean" candidate onto the structured message. <paramref name="dymText"/> is the text the call site already builds
    /// (" - did you mean `x`?" or ""); the suggestion is extracted back out of that
    /// one shared phrasing, so the call sites gain no second string to keep in step.
    /// </summary>
    public IcMsg Suggest(string dymText)
    {
        // Strips the fixed 17-character prefix and the trailing "`?". For " - did you mean
        // `radius`?" this gives "radius". Text of any other shape leaves Suggestion unchanged.
        if (!string.IsNullOrEmpty(dymText) &&
            dymText.StartsWith(" - did you mean `", StringComparison.Ordinal) && dymText.EndsWith("`?", StringComparison.Ordinal))
            Suggestion = dymText.Substring(" - did you mean `".Length, dymText.Length - " - did you mean `".Length - 2);
        return this;
    }

    /// <summary>The message body in English (the default, and the fallback for every other language).</summary>
    public string Text() => Render(Templates[Key], Args);

    /// <summary>The full string the linter returned before, in English: <c>"&lt;kind&gt;: body"</c> plus any suggestion.</summary>
    public string Full()
    {
        // An empty Kind, as Bare produces, gets no "kind: " prefix.
        var s = (Kind.Length > 0 ? Kind + ": " : "") + Text();
        // Rebuilds the same phrasing that Suggest parsed, so Full() reproduces the original
        // string.
        return Suggestion.Length > 0 ? s + " - did you mean `" + Suggestion + "`?" : s;
    }

    internal static string Render(string template, string[] args)
    {
        var sb = new StringBuilder(template);
        // Slots are replaced in index order. A slot with no argument stays literal, and braces
        // without a number, such as "${...}" in bareDollar, are never touched.
        for (var i = 0; i < args.Length; i++) sb.Replace("{" + i + "}", args[i]);
        return sb.ToString();
    }

    /// <summary>
    /// The English catalogue - the single source of lint prose. Public so the
    /// conformance test can hold the LavishScript linter's copy to it rather than
    /// to a hard-coded expectation about *other code's* internals.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Templates = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        // whole-file
        ["emptyFile"]      = "empty file",
        ["invalidJson"]    = "invalid JSON: {0}",
        ["parseFailed"]    = "parse failed: {0}",
        ["rootNotObject"]  = "root must be a JSON object",
        ["unknownSchema"]  = "unknown `schema` \"{0}\" (expected \"{1}\")",
        ["unknownTopKey"]  = "unknown top-level key `{0}`",
        ["notStepArray"]   = "must be a JSON array of steps",
        ["stepNotObject"]  = "step must be a JSON object",
        // structure
        ["unknownKind"]    = "unknown step kind `{0}`",
        ["noDo"]           = "step has no `do` and is not a wait/repeat/forEach",
        ["onFailChoice"]   = "`onFail` must be \"fail\" or \"proceed\" (got \"{0}\")",
        ["required"]       = "`{0}` is required",
        ["repeatNeeds"]    = "needs `times` or `until`",
        ["repeatUntilMax"] = "`until` requires `max`",
        ["forEachNeeds"]   = "needs `spots` or `find`",
        ["pathBoth"]       = "both `spots` and `route` are given; the run walks `spots` and ignores the route",
        ["routeEmpty"]     = "`route` is empty (name a Huàn Routes route id)",
        ["routeUnknown"]   = "`route` '{0}' is not a Huàn Routes route (no shipped or saved route has that id)",
        ["spotsRequired"]  = "`spots` (or a Huàn Routes `route` id) is required",
        ["zoneDoorOption"] = "`option` (the zone-door row to pick) is required",
        ["gameCommandOneOf"]= "`command` must be one of: {0}",
        ["expandMode"]     = "`expand` must be \"{0}\"",
        ["expandWhy"]      = "{0}",
        ["bareDollar"]     = "`{0}`: bare ${...} is not allowed (use LavishScript[\"${...}\"])",
        ["rawNotEvaluated"]= "{0} raw LavishScript[...] / ${...} expression(s) sit in fields the engine does not evaluate (first: {1} {2}.{3}); the step would use the expression text as it is",
        ["oneOf"]          = "`{0}` must be one of {1} (got {2})",
        ["zoneRequired"]   = "`zone` is required",
        ["variantsRequired"]= "`variants` is required (use [] for a zone with no difficulty)",
        ["runAndSteps"]    = "`run` and `steps` are mutually exclusive",
        ["namedNoEntrance"]= "zone has no `entrance` (wipe recovery degraded)",
        ["noZoneOut"]      = "no `zoneOut` step in enter/steps/exit (one is required unless `run` is used)",
        ["huntRadiusZero"] = "`radius` is 0 or less, so no mob is in range as written (the run uses 35 m); set the radius you want",
        ["unknownArg"]     = "unknown argument `{0}`",
        // per-argument, by spec type
        ["mustNumber"]     = "`{0}` must be a number (got {1})",
        ["mustBool"]       = "`{0}` must be true or false (got {1})",
        ["mustPoint"]      = "`{0}` must be a point [x, y, z] (got {1})",
        ["mustPointList"]  = "`{0}` must be a list of points [[x, y, z], ...] (got {1})",
        ["pointN"]         = "`{0}` point {1} must be [x, y, z] (got {2})",
        ["mustCondition"]  = "`{0}` must be a condition: LavishScript text, a JSON condition, a named condition or true / false (got {1})",
        ["notJson"]        = "`{0}` is not valid JSON",
        // condition bodies
        ["condUnknownKind"]= "`{0}`: unknown condition kind `{1}` (it always reads false)",
        ["condBadBody"]    = "`{0}`: condition `{1}` is malformed: {2}",
    };
}
