using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>What to know about every macro step, from its <c>"do"</c> alone.</summary>
/// <remarks>
/// A step's meaning lives in data (<see cref="BradetroIcStepCatalog"/>), so its
/// validation does too - a <see cref="BradetroIcArgSpec"/> knows its type, and the
/// value in hand is checked against it here: a <c>point</c> must read as a point
/// wherever it is (LavishScript or Bradetro syntax), a <c>choice</c> must be one of
/// its own choices, a number must be a number. Adding an argument therefore buys
/// its checking for free.
/// </remarks>
public static class IcStepLint
{
    /// <summary>The keys a step's body is built from - never a mistake.</summary>
    static readonly HashSet<string> Structural =
        new(StringComparer.OrdinalIgnoreCase) { "do", "steps" };

    /// <summary>
    /// Keys the <b>engine</b> reads but which are on no argument spec, so the
    /// catalog does not list them and the linter must. Kept <b>with the engine</b>
    /// in one named place rather than scattered per step handler:
    /// <c>lootNotCollected</c> is the Genehunting zone door's flag, declared on
    /// every <c>zoneOut</c> (the only step that reads it) when the action loads -
    /// an engine key, not a per-step one.
    ///
    /// Shared with the conformance test, which must recognise what this rule
    /// recognises rather than keep a third copy of the list.
    /// </summary>
    public static readonly IReadOnlyCollection<string> EngineKeys =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "lootNotCollected" };

    /// <summary>Lints one step object against its kind's spec.</summary>
    public static void Lint(IcStep step, JsonElement e, IcValidationResult v, string path)
    {
        // Nothing is reported without a step, a result to write into or an object body to read.
        if (step == null || v == null || e.ValueKind != JsonValueKind.Object) return;
        // An unknown kind is skipped here so the same step is not reported twice.
        if (step.Kind == IcStepKind.Unknown) return;     // reported by BradetroIc.ValidateText

        var spec = BradetroIcStepCatalog.Find(step.RawKind);
        if (spec == null) return;                        // no contract to lint against

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in e.EnumerateObject())
        {
            var name = p.Name;
            if (name.StartsWith("_", StringComparison.Ordinal)) continue;   // a comment
            if (Structural.Contains(name)) continue;
            // Names are recorded before lookup and compared without case, so "Radius" satisfies a
            // required "radius". A key whose value is JSON null still counts as present.
            seen.Add(name);

            // The step's own arguments are searched before the shared envelope ones, so a step
            // argument wins over an envelope argument of the same name.
            var arg = FindArg(spec.Args, name) ?? FindArg(BradetroIcStepCatalog.Envelope, name);
            if (arg == null)
            {
                // Engine keys are accepted silently. Any other unknown key is only a warning, with
                // a suggestion when a known name is close.
                if (!EngineKeys.Contains(name))
                    v.Warn(path, IcMsg.Of(spec.Kind, "unknownArg", name)
                        .Suggest(DidYouMean(name, spec)));
                continue;
            }

            // Skips an argument that already has an error for this path, so a value is not
            // reported twice.
            if (Reported(v, path, arg.Name)) continue;     // already a hard error

            var problem = Check(spec.Kind, arg, p.Value);
            if (problem != null) v.Error(path, arg.Name, problem);
        }

        foreach (var arg in spec.Args)
        {
            // A required argument that already has an error is not also reported as missing.
            if (arg.Required && !seen.Contains(arg.Name) && !Reported(v, path, arg.Name))
                v.Error(path, arg.Name, IcMsg.Of(spec.Kind, "required", arg.Name));
        }
    }

    /// <summary>The argument spec named <paramref name="name"/> (any case), or null.</summary>
    static BradetroIcArgSpec FindArg(IReadOnlyList<BradetroIcArgSpec> args, string name)
    {
        foreach (var a in args)
            if (string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) return a;
        return null;
    }

    /// <summary>True when an error for <paramref name="path"/> already names <paramref name="arg"/>.</summary>
    static bool Reported(IcValidationResult v, string path, string arg)
    {
        // Matches errors shaped "path: ...`arg`...": the path must match exactly and start the
        // error, while the argument name is matched in any case.
        var prefix = path + ": ";
        var quoted = "`" + arg + "`";
        foreach (var err in v.Errors)
            if (err.StartsWith(prefix, StringComparison.Ordinal) &&
                err.IndexOf(quoted, prefix.Length, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    // -------------------------------------------------------- condition bodies

    /// <summary>Condition kinds the engine evaluates (see bradetro.iss <c>_BradetroIC_EvalCondition</c>).</summary>
    public static readonly IReadOnlyCollection<string> ConditionKinds =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "on", "event", "namedCasting", "hasDet", "actorPresent", "count", "myStat",
            "actorNear", "nearSpot", "atCampSpot", "groupDistance", "zone", "hasAbility",
            "hasItem", "selfCasting", "zoneDoorWindow", "onWipe", "groupInZone", "groupPower",
            "groupHasClass", "groupLacksClass", "aggro", "inCombat", "groupCount",
            "not", "any", "zoneChanged", "zoneReuseReady",
        };

    /// <summary>Combinator names - the only kinds whose body is a list of conditions.</summary>
    public static readonly IReadOnlyCollection<string> ConditionWrappers =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "not", "any" };

    /// <summary>Relational spellings every helper agrees on (<c>_BradetroIC_Compare</c>).</summary>
    static bool IsCompare(string s) =>
        s != null && s.Trim() is "<" or "<=" or ">" or ">=" or "=" or "==" or "=>" or "=<" or "!=" or "<>";

    /// <summary>
    /// Invariant culture with NumberStyles.Float: "1.5" parses in every locale, while "1,5" and
    /// "1,000" are rejected.
    /// </summary>
    static bool IsNumberLike(JsonElement e) =>
        e.ValueKind == JsonValueKind.Number ||
        (e.ValueKind == JsonValueKind.String &&
         double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out _));

    /// <summary>
    /// Precondition: IsNumberLike(e) is true. Otherwise the parse throws.
    /// </summary>
    static double NumberOf(JsonElement e) => e.ValueKind == JsonValueKind.Number
        ? e.GetDouble()
        : double.Parse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>True for an array of at least three numbers (or numeric text).</summary>
    static bool IsNumberPoint(JsonElement p)
    {
        // Unlike IsPoint, this accepts no run-time text. Only numbers or numeric strings count.
        if (p.ValueKind != JsonValueKind.Array || p.GetArrayLength() < 3) return false;
        foreach (var el in p.EnumerateArray())
            if (!IsNumberLike(el)) return false;
        return true;
    }

    /// <summary>
    /// The first thing wrong with a condition's body, or null when the body
    /// shape is what its evaluator reads. Per kind, against what the engine
    /// actually requires - so a malformed condition is an error a person sees,
    /// not a gate that silently never opens.
    /// </summary>
    public static string ConditionBodyProblem(string kind, JsonElement body)
    {
        // Kinds are lower-cased, so the case labels must be lower-case: "nearSpot" is matched as
        // "nearspot".
        switch ((kind ?? "").ToLowerInvariant())
        {
            case "nearspot":
                if (body.ValueKind != JsonValueKind.Object)
                    return "needs { \"spots\": [[x, y, z]], \"within\": metres }";
                var has = false;
                if (body.TryGetProperty("spots", out var spots))
                {
                    // An empty list is rejected, because no spot could ever be near.
                    if (spots.ValueKind != JsonValueKind.Array || spots.GetArrayLength() == 0)
                        return "`spots` must be a list of points [x, y, z]";
                    foreach (var p in spots.EnumerateArray())
                        if (!IsNumberPoint(p)) return "`spots` must be a list of points [x, y, z]";
                    has = true;
                }
                if (body.TryGetProperty("spot", out var spot))
                {
                    if (!IsNumberPoint(spot)) return "`spot` must be a point [x, y, z]";
                    has = true;
                }
                // Either `spot` or `spots` is enough. Each one that is present must be valid.
                if (!has) return "needs `spots` (a list of points [x, y, z])";
                // NumberOf is only reached once IsNumberLike has held, so the parse cannot fail.
                if (!body.TryGetProperty("within", out var within) || !IsNumberLike(within) ||
                    NumberOf(within) < 0)
                    return "`within` (metres, 0 or more) is required";
                if (body.TryGetProperty("compare", out var cmp))
                {
                    // A compare value that is not a string becomes null and is rejected.
                    var op = cmp.ValueKind == JsonValueKind.String ? cmp.GetString()?.Trim() : null;
                    if (op != "<" && op != "<=")
                        return "`compare` must be \"<\" or \"<=\" (within = less than / at most)";
                }
                if (body.TryGetProperty("of", out var of))
                {
                    if (of.ValueKind != JsonValueKind.String ||
                        (!string.Equals(of.GetString(), "me", StringComparison.OrdinalIgnoreCase) &&
                         !string.Equals(of.GetString(), "@me", StringComparison.OrdinalIgnoreCase)))
                        return "`of` must be \"me\" (the only thing measured is this character)";
                }
                return null;

            case "aggro":
                return QueryText(body) != null ? null
                    : "needs an actor query, e.g. { \"query\": \"Name == 'X'\" }";

            case "incombat":
                if (body.ValueKind == JsonValueKind.True || body.ValueKind == JsonValueKind.False) return null;
                if (body.ValueKind == JsonValueKind.String &&
                    (string.Equals(body.GetString(), "me", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(body.GetString(), "@me", StringComparison.OrdinalIgnoreCase)))
                    return null;
                return "must be true, false or \"me\"";

            case "groupcount":
                if (body.ValueKind != JsonValueKind.Object) return "needs { \"compare\": \">=\", \"value\": N }";
                if (!body.TryGetProperty("value", out var n) || !IsNumberLike(n))
                    return "`value` (a number) is required";
                // `compare` is optional, but when it is given it must be one of the IsCompare
                // spellings.
                if (body.TryGetProperty("compare", out var c) &&
                    (c.ValueKind != JsonValueKind.String || !IsCompare(c.GetString())))
                    return "`compare` is not a valid operator";
                return null;

            case "hasitem":
                // A bare item name, either as the body itself or as its "item" / "name".
                var item = body.ValueKind == JsonValueKind.String ? body.GetString()
                         : body.ValueKind == JsonValueKind.Object ? Str(body, "item") ?? Str(body, "name") : null;
                return !string.IsNullOrWhiteSpace(item) ? null : "needs an item name (\"Name\" or { \"item\": \"Name\" })";

            case "not":
            case "any":
                // The body may be one condition object or a non-empty list. Text is rejected.
                return body.ValueKind == JsonValueKind.Object ||
                       (body.ValueKind == JsonValueKind.Array && body.GetArrayLength() > 0)
                    ? null : "needs a condition or a non-empty list of conditions";

            default:
                return null;
        }
    }

    static string Str(JsonElement o, string name)
    {
        // Returns the first string value whose name matches in any case. A non-string value under
        // that name is skipped.
        foreach (var p in o.EnumerateObject())
            if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) &&
                p.Value.ValueKind == JsonValueKind.String) return p.Value.GetString();
        return null;
    }

    /// <summary>The query text of an Actors query-ish value, or null.</summary>
    public static string QueryText(JsonElement body)
    {
        if (body.ValueKind == JsonValueKind.String)
            return !string.IsNullOrWhiteSpace(body.GetString()) ? body.GetString() : null;
        if (body.ValueKind != JsonValueKind.Object) return null;
        var q = Str(body, "query");
        // A non-blank `query` takes precedence over `find`.
        if (!string.IsNullOrWhiteSpace(q)) return q;
        // `find` may itself be text or an object, so it is read again one level down.
        foreach (var p in body.EnumerateObject())
            if (string.Equals(p.Name, "find", StringComparison.OrdinalIgnoreCase))
                return QueryText(p.Value);
        return null;
    }

    /// <summary>
    /// Lints a condition written as JSON text. Text that is not a JSON object or
    /// list, or does not parse, is left alone.
    /// </summary>
    public static void LintCondition(string raw, IcValidationResult v, string path, string arg)
    {
        if (v == null || string.IsNullOrWhiteSpace(raw)) return;
        var t = raw.TrimStart();
        // Indexing t[0] is safe because blank text has already returned.
        if (t[0] != '{' && t[0] != '[') return;
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(raw);
        }
        catch (JsonException)
        {
            return;
        }
        // The document is disposed once the walk ends, because the elements read from it are only
        // valid until then.
        using (doc)
            LintConditionNode(doc.RootElement, v, path, arg, false);
    }

    /// <summary>
    /// Checks one condition (or a list of them) by its first non-comment key;
    /// an unknown kind is only reported inside a combinator.
    /// </summary>
    static void LintConditionNode(JsonElement e, IcValidationResult v, string path, string arg, bool nested)
    {
        if (e.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in e.EnumerateArray())
                LintConditionNode(item, v, path, arg, nested);
            return;
        }
        if (e.ValueKind != JsonValueKind.Object) return;

        // Only the first non-comment key decides the condition, because every branch below
        // returns.
        foreach (var p in e.EnumerateObject())
        {
            if (p.Name.StartsWith("_", StringComparison.Ordinal)) continue;   // a comment
            if (!ConditionKinds.Contains(p.Name))
            {
                // At top level an unknown kind is left alone; it is warned about only inside
                // not/any.
                if (nested) v.Warn(path, arg, IcMsg.Bare("condUnknownKind", arg, p.Name));
                return;
            }
            var problem = ConditionBodyProblem(p.Name, p.Value);
            if (problem != null)
            {
                v.Error(path, arg, IcMsg.Bare("condBadBody", arg, p.Name, problem));
                return;
            }
            // Recursing with nested = true means unknown kinds inside not/any are warned about.
            if (ConditionWrappers.Contains(p.Name))
                LintConditionNode(p.Value, v, path, arg, true);
            return;
        }
    }

    /// <summary>
    /// True for text resolved only at run time: a "${...}" or "{{...}}"
    /// expression, or "LavishScript[...]".
    /// </summary>
    static bool Deferred(string s) =>
        s != null && (s.Contains("{{") || s.Contains("LavishScript[") || s.Contains("${"));

    // ---------------------------------------------------------------- checks

    /// <summary>
    /// What is wrong with <paramref name="val"/> as <paramref name="a"/>'s
    /// value, or null when it is fine.
    /// </summary>
    /// <remarks>
    /// Only values that cannot BE what the argument needs are reported: a number
    /// where text was wanted and text of the wrong shape are errors; text that
    /// might yet resolve to the right value ("${..}", "LavishScript[..]") is
    /// deferred to the engine.
    /// </remarks>
    internal static IcMsg Check(string kind, BradetroIcArgSpec a, JsonElement val)
    {
        // JSON null is never a type error. Whether the argument is present is judged by the
        // required check instead.
        if (val.ValueKind == JsonValueKind.Null) return null;

        var s = val.ValueKind == JsonValueKind.String ? val.GetString() : null;
        // Deferred text passes whatever the argument's type is.
        if (s != null && Deferred(s)) return null;      // resolved at run time

        switch (a.Type)
        {
            case BradetroIcArgType.Number:
                if (val.ValueKind == JsonValueKind.Number) return null;
                // Blank text is not reported as a type error.
                if (s != null && (s.Trim().Length == 0 ||
                    double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
                    return null;
                return IcMsg.Of(kind, "mustNumber", a.Name, Show(val));

            case BradetroIcArgType.Bool:
                if (val.ValueKind == JsonValueKind.True || val.ValueKind == JsonValueKind.False) return null;
                if (s != null && (s.Trim().Length == 0 || IsBoolText(s))) return null;
                return IcMsg.Of(kind, "mustBool", a.Name, Show(val));

            case BradetroIcArgType.Choice:
                if (val.ValueKind == JsonValueKind.Object || val.ValueKind == JsonValueKind.Array)
                    return IcMsg.Of(kind, "oneOf", a.Name, Choices(a), Show(val));
                // A non-string scalar is matched by its raw text, so 3 is compared as "3" and true
                // as "true".
                var choice = (s ?? val.GetRawText()).Trim();
                if (choice.Length == 0 || a.Choices == null) return null;
                foreach (var c in a.Choices)
                    if (string.Equals(c, choice, StringComparison.OrdinalIgnoreCase)) return null;
                return IcMsg.Of(kind, "oneOf", a.Name, Choices(a), Show(val))
                    .Suggest(DidYouMean(choice, a.Choices));

            case BradetroIcArgType.Point:
                return IsPoint(val) ? null : IcMsg.Of(kind, "mustPoint", a.Name, Show(val));

            case BradetroIcArgType.PointList:
                if (val.ValueKind != JsonValueKind.Array)
                    return IcMsg.Of(kind, "mustPointList", a.Name, Show(val));
                // [1, 2, 3] is accepted as one point. A list of exactly three deferred strings is
                // also read as a single point.
                if (IsPoint(val)) return null;                // a single point is a valid list
                var i = 0;
                foreach (var p in val.EnumerateArray())
                {
                    // i + 1, so the message counts points from 1.
                    if (!IsPoint(p)) return IcMsg.Of(kind, "pointN", a.Name, i + 1, Show(p));
                    i++;
                }
                return null;

            case BradetroIcArgType.Condition:
                // Text, a JSON condition or true / false may be a condition;
                // a bare number never is.
                return val.ValueKind != JsonValueKind.Number
                    ? null : IcMsg.Of(kind, "mustCondition", a.Name, Show(val));

            case BradetroIcArgType.Json:
                // Objects and arrays already are JSON. Only text is parsed.
                if (s == null) return null;
                var body = s.Trim();
                // Only text that starts like JSON is parsed. Other text passes.
                if (!body.StartsWith("{", StringComparison.Ordinal) &&
                    !body.StartsWith("[", StringComparison.Ordinal)) return null;
                try
                {
                    // The parse is only a test, and the document is disposed at once.
                    using var _ = JsonDocument.Parse(body);
                    return null;
                }
                catch (JsonException)
                {
                    return IcMsg.Of(kind, "notJson", a.Name);
                }

            default:
                return null;
        }
    }

    static bool IsBoolText(string s)
    {
        var t = s.Trim();
        return string.Equals(t, "true", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(t, "false", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when p is a point: a JSON array of at least three numbers (or
    /// numeric or run-time text), or a "${...}" / "{{...}}" /
    /// "LavishScript[...]" expression standing for one.
    /// </summary>
    static bool IsPoint(JsonElement p)
    {
        // Plain text such as "1,2,3" is not a point. Only deferred expressions are.
        if (p.ValueKind == JsonValueKind.String) return Deferred(p.GetString());
        if (p.ValueKind != JsonValueKind.Array) return false;
        if (p.GetArrayLength() < 3) return false;
        foreach (var el in p.EnumerateArray())
        {
            if (el.ValueKind == JsonValueKind.Number) continue;
            if (el.ValueKind == JsonValueKind.String)
            {
                if (Deferred(el.GetString())) continue;
                if (double.TryParse(el.GetString()?.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out _)) continue;
            }
            return false;
        }
        return true;
    }

    // ------------------------------------------------------ messages & 'who'

    static string Choices(BradetroIcArgSpec a) => a.Choices == null ? ""
        : string.Join(", ", a.Choices.Select(c => "\"" + c + "\""));

    static string Show(JsonElement v)
    {
        var raw = v.ValueKind == JsonValueKind.String ? "\"" + v.GetString() + "\"" : v.GetRawText();
        // Long values are cut to 37 characters plus "...", so the result is never longer than 40.
        return raw.Length <= 40 ? raw : raw.Substring(0, 37) + "...";
    }

    /// <summary>" - did you mean `x`?" for the closest known name, or "".</summary>
    static string DidYouMean(string name, BradetroIcKindSpec spec) =>
        DidYouMean(name, spec.Args.Select(a => a.Name).Concat(BradetroIcStepCatalog.Envelope.Select(a => a.Name)));

    /// <summary>
    /// " - did you mean `x`?" for the candidate closest to
    /// <paramref name="got"/>, or "" when nothing is close. A near-miss must be a
    /// real edit away - never an arbitrary key on a clean-ish file.
    /// </summary>
    public static string DidYouMean(string got, IEnumerable<string> candidates)
    {
        string best = null;
        var bestD = int.MaxValue;
        // A null name is treated as empty text.
        var g = (got ?? "").ToLowerInvariant();
        foreach (var c in candidates)
        {
            var d = Levenshtein(g, c.ToLowerInvariant());
            // The comparison is strict, so on a tie the earlier candidate wins. For a step, its
            // own arguments come before the envelope ones.
            if (d < bestD) { bestD = d; best = c; }
        }
        // The allowed distance grows with the longer name, with a floor of 2. For "raduis" against
        // "radius", max(6, 6) / 3 = 2, and the distance is 2, so it is suggested. For a 15-letter
        // name the limit is 5.
        var limit = Math.Max(2, Math.Max(g.Length, best?.Length ?? 0) / 3);
        // A distance of 0 means the name already matches, so there is nothing to suggest.
        return best != null && bestD > 0 && bestD <= limit
            ? " - did you mean `" + best + "`?" : "";
    }

    internal static int Levenshtein(string a, string b)
    {
        // The strings must not be null. Example: "tmes" against "times" gives 1, one inserted
        // letter.
        if (a == b) return 0;
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            // The rows are swapped rather than copied, so after the last pass the final row is in
            // prev.
            var t = prev; prev = cur; cur = t;
        }
        return prev[b.Length];
    }
}
