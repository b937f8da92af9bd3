/*
 * Turns one JSON zone file into an IcZoneFile, recording problems in the file's Validation result
 * as errors or warnings instead of throwing. Parse sets the per-thread lint flag, then ParseCore
 * reads the document, dispatches top-level keys, and builds each step list recursively through
 * ParseStep. Each step is checked by ValidateStep, and by the IcStepLint layer while lint is on,
 * as soon as it is built. Once the whole document is read, Validate runs the cross-file checks and
 * MarkJournaledOptions flags option steps. The JSON helpers accept a value as a string, a number
 * or a boolean wherever they can.
 */
using System.Text;
using System.Text.Json;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>
/// <para>Bot-side .ic parser + strict-but-helpful validator. Loose the other way: UNKNOWN top-level keys
/// are WARNED, unknown <c>do</c> kinds are WARNED and kept as Unknown, and every unknown thing carries a
/// Levenshtein <c>didYouMean</c> suggestion. Only genuinely broken things ERROR.</para>
///
/// <para>Keys starting <c>_</c> are UI-only (file- AND step-level) and invisible; numeric fields are
/// "JSON string or number".</para>
/// </summary>
public static class IcParser
{
    /// <summary>
    /// Exact, case-sensitive schema value; any other "schema" value, including a JSON null, is
    /// reported as an error in ParseTopLevel.
    /// </summary>
    public const string YsInstanceSchema = "ys.instance/1";

    /// <summary>
    /// Because it is ThreadStatic, a parse on one thread never changes whether lint runs for a
    /// parse on another thread.
    /// </summary>
    [ThreadStatic] private static bool _noLint;   // internal round-trip re-parses opt out of lint

    /// <summary>
    /// Read-only views of the lookup tables at the end of the class, for callers that list or
    /// complete keys; Actions and EnvelopeKeys compare case-insensitively.
    /// </summary>
    public static IReadOnlyCollection<string> KnownActions => Actions.Keys;
    public static IReadOnlyList<string> KnownTopKeys => TopKeys;
    public static IReadOnlyCollection<string> KnownEnvelopeKeys => EnvelopeKeys;

    /// <summary>Optional hook for resolving a named route so unknown route names ERROR; when it is null
    /// or throws, routes are not checked.</summary>
    public static Func<string, bool?>? RouteLookup { get; set; }

    /// <summary>
    /// The public default runs with lint on.
    /// </summary>
    public static IcZoneFile Parse(string json, string fileLabel = "<inline>") => Parse(json, fileLabel, lint: true);

    /// <summary>
    /// <para>Parse &amp; validate. <paramref name="lint"/> toggles the <see cref="IcStepLint"/> step
    /// intent layer in the single step-validation pass; the flag is set per parse and restored afterwards.</para>
    /// </summary>
    public static IcZoneFile Parse(string json, string fileLabel, bool lint)
    {
        // The previous value is saved and restored in finally, so a nested or internal parse with
        // lint off cannot leave lint disabled for later parses on the same thread.
        bool saved = _noLint;
        _noLint = !lint;
        try { return ParseCore(json, fileLabel); }
        finally { _noLint = saved; }
    }

    private static IcZoneFile ParseCore(string json, string fileLabel)
    {
        // A null label falls back to "<inline>", the same text as the public default.
        var file = new IcZoneFile { FileLabel = fileLabel ?? "<inline>" };
        // Empty or blank input stops at the first error and returns a mostly empty file, so
        // Validate never runs and never adds "zone required" and similar noise.
        if (string.IsNullOrWhiteSpace(json)) { file.Validation.Error("", IcMsg.Bare("emptyFile")); return file; }

        JsonDocument doc;
        // DocOptions lets comments and trailing commas through. Any other syntax error becomes a
        // single error carrying the parser's message.
        try { doc = JsonDocument.Parse(json, DocOptions); }
        catch (JsonException ex) { file.Validation.Error("", IcMsg.Bare("invalidJson", ex.Message)); return file; }

        // JsonElements are only valid while the document is alive, so everything kept is copied
        // out as strings or arrays inside this block. Step lint also receives its element while
        // the document is still open.
        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) { file.Validation.Error("", IcMsg.Bare("rootNotObject")); return file; }
            // Passing a non-object root, such as an array, to ParseTopLevel would fail at
            // EnumerateObject, so it is rejected one line earlier.
            ParseTopLevel(root, file);
        }

        // The cross-file checks run only after every step list is built. MarkJournaledOptions
        // comes last because it needs all steps, including nested ones.
        Validate(file);
        MarkJournaledOptions(file);
        return file;
    }

    /// <summary>Mark every OgreBotUIOption step without an op whose id is the target of a restore step.</summary>
    private static void MarkJournaledOptions(IcZoneFile file)
    {
        // Two passes are needed because a restore step may come after the option steps it refers
        // to. For example, a restore step with id "Foo" later in the file still marks an earlier
        // step that has no op and id " foo ", since ids are trimmed and compared
        // case-insensitively.
        HashSet<string>? restored = null;
        foreach (IcStep s in file.AllSteps())
            if (s.Kind == IcStepKind.OgreBotUIOption
                && string.Equals((s.Args.Get("op") ?? "").Trim(), "restore", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(s.Args.Get("id")))
                (restored ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(s.Args.Get("id")!.Trim());
        // The set is created lazily, so a file with no restore steps skips the second pass
        // entirely.
        if (restored is null) return;
        foreach (IcStep s in file.AllSteps())
            if (s.Kind == IcStepKind.OgreBotUIOption && string.IsNullOrWhiteSpace(s.Args.Get("op"))
                && s.Args.Get("id") is { } id && restored.Contains(id.Trim()))
                s.JournalOption = true;
    }

    // ------------------------------------------------------------------ top level

    private static void ParseTopLevel(JsonElement root, IcZoneFile file)
    {
        IcValidationResult v = file.Validation;
        foreach (JsonProperty prop in root.EnumerateObject())
        {
            // Keys are matched in lower case, so "Steps" and "STEPS" both select the step list.
            // The original spelling is kept for the warning text and for the suggestion.
            string raw = prop.Name;
            if (raw.StartsWith("_", StringComparison.Ordinal)) continue;      // UI-only
            string key = raw.ToLowerInvariant();

            switch (key)
            {
                case "fileargs": continue;   // editor convention, ignored
                case "provenance": continue; // build-converter metadata, ignored
                case "handedited": continue; // editor marker, inert
                case "conversionnotes": continue; // converter provenance, inert
                // A JSON null zone becomes "", which Validate then reports as missing.
                case "zone": file.Zone = AsString(prop.Value) ?? ""; break;
                case "variants":
                    // Set as soon as the key exists, even if its value is not an array and adds no
                    // variants; Validate only checks that the key was present.
                    file.VariantsSpecified = true;
                    foreach (JsonElement x in Arr(prop.Value)) file.Variants.Add(AsString(x) ?? "");
                    break;
                case "enter": ParseStepList(prop.Value, file.Enter, file, "enter"); break;
                case "steps": ParseStepList(prop.Value, file.Steps, file, "steps"); break;
                case "exit": ParseStepList(prop.Value, file.Exit, file, "exit"); break;
                case "entrance": ParseEntrance(prop.Value, file); break;
                // A null progression falls back to "sequential"; a number is kept as its raw text.
                case "progression": file.Progression = AsString(prop.Value) ?? "sequential"; break;
                case "enabled": file.Enabled = AsBool(prop.Value, true); break;
                case "rerunwholezoneafterwipe": file.RerunWholeZoneAfterWipe = AsBool(prop.Value, false); break;
                case "offmeshdrop": file.OffMeshDrop = AsBool(prop.Value, false); break;
                // A missing or unreadable value gives 2. A number such as 2.9 is truncated to 2 by
                // AsLong.
                case "wipeattempts": file.WipeAttempts = (int)AsLong(prop.Value, 2); break;
                // The Specified flags record that the key was present even when the list comes out
                // empty.
                case "onwipe": file.OnWipeSpecified = true; ParseStepList(prop.Value, file.OnWipe, file, "onWipe"); break;
                case "afterwipe": file.AfterWipeSpecified = true; ParseStepList(prop.Value, file.AfterWipe, file, "afterWipe"); break;
                case "fileoptions": foreach (JsonElement x in Arr(prop.Value)) file.FileOptions.Add(AsString(x) ?? ""); break;
                case "options": ParseOptions(prop.Value, file); break;
                // "Easy"/"Hard": read only as a STRING
                case "difficulty":
                    // A number or boolean difficulty is ignored silently, with no warning.
                    if (prop.Value.ValueKind == JsonValueKind.String) file.Difficulty = prop.Value.GetString();
                    break;
                case "schema":
                    file.Schema = AsString(prop.Value);
                    if (!string.Equals(file.Schema, YsInstanceSchema, StringComparison.Ordinal))
                        v.Error("", IcMsg.Bare("unknownSchema", file.Schema, YsInstanceSchema));
                    break;
                case "name": file.Name = AsString(prop.Value); break;
                case "zoneshortname": file.ZoneShortName = AsString(prop.Value); break;
                case "travel": ParseTravel(prop.Value, file); break;
                case "run": ParseRun(prop.Value, file); break;
                case "expansion": file.Expansion = AsString(prop.Value); break;
                case "author": file.Author = AsString(prop.Value); break;
                // Unknown keys only warn, with a suggestion taken from TopKeys, so typos are
                // visible but do not stop the file from loading.
                default: v.Warn("", IcMsg.Bare("unknownTopKey", raw).Suggest(DidYouMean(raw, TopKeys))); break;
            }
        }
    }

    private static void ParseEntrance(JsonElement e, IcZoneFile file)
    {
        // A non-object entrance is ignored without a message.
        if (e.ValueKind != JsonValueKind.Object) return;
        // loc has no length check here, unlike revive and the walk-back points. Non-numeric
        // entries become 0.
        if (e.TryGetProperty("loc", out JsonElement loc)) file.EntranceLoc = AsFloatArray(loc);
        // A value that is neither a number nor a numeric string gives 30.
        if (e.TryGetProperty("tolerance", out JsonElement tol)) file.EntranceTolerance = (float)AsDouble(tol, 30.0);
        // revive (optional): the revive point for the zone entry, kept only with at least three coordinates
        if (e.TryGetProperty("revive", out JsonElement rv))
        {
            float[]? rvl = AsFloatArray(rv);
            if (rvl != null && rvl.Length >= 3) file.EntranceReviveLoc = rvl;
        }
        // entrance walk-back waypoints (optional): ordered [x,y,z] points
        if (e.TryGetProperty("walkBack", out JsonElement wb))
            file.EntranceWalkBack.AddRange(AsWaypoints(wb));
        // sections (optional): per-entry-section walk-backs keyed by section name; empty lists are skipped
        if (e.TryGetProperty("sections", out JsonElement sec) && sec.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty sp in sec.EnumerateObject())
            {
                List<float[]> wps = AsWaypoints(sp.Value);
                // Later sections with the same name overwrite earlier ones, and a section with no
                // valid waypoints leaves no entry at all.
                if (wps.Count > 0) file.EntranceSectionWalkBack[sp.Name] = wps;
            }
    }

    /// <summary>Read a JSON array of [x,y,z] waypoints (skips anything malformed) — shared by the plain
    /// walkBack and each per-section walk-back.</summary>
    private static List<float[]> AsWaypoints(JsonElement e)
    {
        // Always returns a list, never null, so callers can AddRange or check Count without a null
        // test.
        var list = new List<float[]>();
        if (e.ValueKind != JsonValueKind.Array) return list;
        foreach (JsonElement w in e.EnumerateArray())
        {
            float[]? wp = AsFloatArray(w);
            // A point with fewer than three numbers is dropped; extra numbers beyond three are
            // kept.
            if (wp != null && wp.Length >= 3) list.Add(wp);
        }
        return list;
    }

    /// <summary>
    /// Unknown keys inside travel are ignored without a warning. Key matching is case-insensitive.
    /// </summary>
    private static void ParseTravel(JsonElement e, IcZoneFile file)
    {
        if (e.ValueKind != JsonValueKind.Object) return;
        // A new IcTravelInfo is made for each travel key, so if the key appears twice the last one
        // wins.
        var t = new IcTravelInfo();
        foreach (JsonProperty p in e.EnumerateObject())
            switch (p.Name.ToLowerInvariant())
            {
                case "method": t.Method = AsString(p.Value); break;
                case "outsidezoneshortname": t.OutsideZoneShortName = AsString(p.Value); break;
                case "zoneinactor": t.ZoneInActor = AsString(p.Value); break;
                // boolean true, or the string "true" in any case
                case "watercrossing": t.WaterCrossing = p.Value.ValueKind == JsonValueKind.True || (p.Value.ValueKind == JsonValueKind.String && string.Equals(p.Value.GetString()?.Trim(), "true", StringComparison.OrdinalIgnoreCase)); break;
                // An unreadable location keeps whatever value t already holds instead of storing
                // null.
                case "zoneinloc": t.ZoneInLoc = AsLoc(p.Value) ?? t.ZoneInLoc; break;
                case "doorloc": t.DoorLoc = AsLoc(p.Value) ?? t.DoorLoc; break;
            }
        file.Travel = t;
    }

    /// <summary>A zone portal spot, stored either as a JSON array [x,y,z] or as an "x,y,z" string.
    /// Accept both.</summary>
    private static float[]? AsLoc(JsonElement v)
    {
        // The array form has no length check; only the string form must have exactly three parts.
        if (v.ValueKind == JsonValueKind.Array) return AsFloatArray(v);
        // For example, "1.5, 2, -3" becomes [1.5, 2, -3]. "1,2" fails the count check, and "1,x,3"
        // fails TryParse, so both give null. The invariant culture makes "." the decimal
        // separator.
        string[] c = (AsString(v) ?? "").Split(',');
        if (c.Length != 3) return null;
        var loc = new float[3];
        for (int i = 0; i < 3; i++)
            if (!float.TryParse(c[i].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out loc[i])) return null;
        return loc;
    }

    private static void ParseOptions(JsonElement e, IcZoneFile file)
    {
        if (e.ValueKind != JsonValueKind.Object) return;
        // If a name appears twice, the last value wins. A JSON null is stored as "", and an object
        // is stored as its raw text.
        foreach (JsonProperty p in e.EnumerateObject()) file.Options[p.Name] = AsString(p.Value) ?? "";
    }

    private static void ParseRun(JsonElement e, IcZoneFile file)
    {
        if (e.ValueKind != JsonValueKind.Object) return;
        // Keys are matched by exact name here, unlike the case-insensitive top level. HasRun, used
        // by Validate, is presumably derived from these fields.
        if (e.TryGetProperty("iss", out JsonElement iss)) file.RunIss = AsString(iss);
        if (e.TryGetProperty("json", out JsonElement j)) file.RunJson = AsString(j);
    }

    private static void ParseStepList(JsonElement arr, List<IcStep> into, IcZoneFile file, string path)
    {
        // A non-array is an error, not a silent skip, because a mistyped step list would otherwise
        // lose every step without notice.
        if (arr.ValueKind != JsonValueKind.Array) { file.Validation.Error(path, IcMsg.Bare("notStepArray")); return; }
        int i = 0;
        // Paths nest as they recurse, for example "steps[3].steps[0]", so every message points to
        // one exact step.
        foreach (JsonElement s in arr.EnumerateArray()) into.Add(ParseStep(s, file, $"{path}[{i++}]"));
    }

    private static IcStep ParseStep(JsonElement e, IcZoneFile file, string path)
    {
        // A step is always returned, even a broken one, so list indices stay aligned with the
        // source array.
        var step = new IcStep { SourcePath = path };
        IcValidationResult v = file.Validation;
        if (e.ValueKind != JsonValueKind.Object) { v.Error(path, IcMsg.Bare("stepNotObject")); return step; }

        // wait / repeat / forEach as a key are step variants, not actions
        if (e.TryGetProperty("wait", out JsonElement waitEl)) { step.Kind = IcStepKind.Wait; step.RawKind = "wait"; ParseWait(e, waitEl, step, file, path); }
        else if (e.TryGetProperty("repeat", out JsonElement repEl)) { step.Kind = IcStepKind.Repeat; step.RawKind = "repeat"; ParseRepeat(repEl, step, file, path); }
        else if (e.TryGetProperty("forEach", out JsonElement feEl)) { step.Kind = IcStepKind.ForEach; step.RawKind = "forEach"; ParseForEach(feEl, step, file, path); }
        else if (e.TryGetProperty("do", out JsonElement doEl))
        {
            string raw = AsString(doEl) ?? "";
            step.RawKind = raw;
            // The Actions lookup is case-insensitive, so "ZoneOut" and "zoneout" both map. An
            // unknown kind warns and is kept as Unknown so the rest of the file still loads.
            if (Actions.TryGetValue(raw, out IcStepKind k)) step.Kind = k;
            else { step.Kind = IcStepKind.Unknown; v.Warn(path, IcMsg.Bare("unknownKind", raw).Suggest(DidYouMean(raw, ActionNames()))); }
        }
        else v.Error(path, IcMsg.Bare("noDo"));

        // Read before the key loop, because that loop skips every underscore key.
        if (e.TryGetProperty("_branch", out JsonElement bEl)) step.Branch = AsString(bEl);

        foreach (JsonProperty p in e.EnumerateObject())
        {
            string raw = p.Name;
            if (raw.StartsWith("_", StringComparison.Ordinal)) continue;   // UI-only
            string key = raw.ToLowerInvariant();
            switch (key)
            {
                // Envelope fields are stored on the step itself and "continue" so they never enter
                // Args.
                case "stepid": step.StepId = AsString(p.Value); continue;
                case "sendto": step.SendTo = AsString(p.Value); continue;
                case "throttlems": step.ThrottleMs = (int)AsLong(p.Value, 0); continue;
                // The raw JSON text is kept, so both a string and a structured condition survive
                // as written.
                case "when": step.When = p.Value.GetRawText(); continue;
                case "onfail": step.OnFail = AsString(p.Value); continue;
                // Child steps are parsed recursively with an extended path, and each child is
                // validated as it is built.
                case "steps": ParseStepList(p.Value, step.Steps, file, path + ".steps"); continue;
                // limitMs/onTimeout belong to the wait variant; on any other kind they land in the bag
                case "limitms": case "ontimeout":
                    // On a Wait step these two were already read by ParseWait. On any other kind
                    // they fall through and land in Args like ordinary arguments.
                    if (step.Kind == IcStepKind.Wait) continue;
                    break;
                default:
                    break;
            }
            // Catches do, wait, repeat, forEach and encounter, which the switch does not handle.
            // None of them reach the argument bag.
            if (EnvelopeKeys.Contains(raw)) continue;   // envelope already claimed it
            // every other key lands in the bag verbatim; an empty or null value is kept as ""
            step.Args.Set(raw, p.Value.ValueKind switch
            {
                JsonValueKind.String => AsString(p.Value),                 // keep empty as ""
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => AsString(p.Value),
                JsonValueKind.Null => "",
                _ => p.Value.GetRawText(),                                 // nested object/array as raw JSON
            });
        }

        // The comparison is case-sensitive, so "Proceed" is reported as an error.
        if (step.OnFail != null && step.OnFail != "fail" && step.OnFail != "proceed")
            v.Error(path, "onFail", IcMsg.Bare("onFailChoice", step.OnFail));

        // Validation runs after Args is filled, because the per-kind checks read arguments from
        // the bag.
        ValidateStep(step, file, path);
        // step-intent lint: skipped when lint is off and for Unmapped/Comment steps
        if (!_noLint && step.Kind != IcStepKind.Unmapped && step.Kind != IcStepKind.Comment)
            IcStepLint.Lint(step, e, v, path);
        // condition lint over `when`, the wait condition and the repeat `until`
        if (!_noLint && step.Kind != IcStepKind.Unmapped && step.Kind != IcStepKind.Comment)
        {
            // LintCondition receives null for a step without a wait or repeat.
            IcStepLint.LintCondition(step.When, v, path, "when");
            IcStepLint.LintCondition(step.Wait?.Condition, v, path, "wait");
            IcStepLint.LintCondition(step.Repeat?.Until, v, path, "until");
        }
        return step;
    }

    private static void ParseWait(JsonElement stepEl, JsonElement waitEl, IcStep step, IcZoneFile file, string path)
    {
        IcValidationResult v = file.Validation;
        var w = new IcWait();
        if (waitEl.ValueKind == JsonValueKind.String)
        {
            // A string "ms" (any case) means a fixed-duration wait; any other string is stored as
            // the condition text.
            string s = waitEl.GetString()!;
            if (string.Equals(s, "ms", StringComparison.OrdinalIgnoreCase)) w.IsFixed = true; else w.Condition = s;   // "ms" marks a fixed wait
        }
        else w.Condition = waitEl.GetRawText();   // LavishScript expression

        // Both fields are looked up by exact name and are required; a missing one adds its own
        // error but the step is still built.
        if (stepEl.TryGetProperty("limitMs", out JsonElement lim)) w.LimitMs = AsLong(lim, 0);
        else v.Error(path, "limitMs", IcMsg.Of("wait", "required", "limitMs"));
        if (stepEl.TryGetProperty("onTimeout", out JsonElement ot)) w.OnTimeout = AsString(ot);
        else v.Error(path, "onTimeout", IcMsg.Of("wait", "required", "onTimeout"));

        step.Wait = w;
    }

    /// <summary>
    /// <para>"repeat": either {"times":n} or {"until":expr, "max":n, "limitMs":ms}; an until without max
    /// is an error.</para>
    /// </summary>
    private static void ParseRepeat(JsonElement repEl, IcStep step, IcZoneFile file, string path)
    {
        IcValidationResult v = file.Validation;
        var r = new IcRepeat();
        // A non-object repeat value leaves both Times and Until null, which produces the
        // "repeatNeeds" error below.
        if (repEl.ValueKind == JsonValueKind.Object)
        {
            if (repEl.TryGetProperty("times", out JsonElement t)) r.Times = (int)AsLong(t, 0);
            if (repEl.TryGetProperty("until", out JsonElement u)) r.Until = u.GetRawText();
            if (repEl.TryGetProperty("max", out JsonElement m)) r.Max = (int)AsLong(m, 0);
            // A negative limit is clamped to 0.
            if (repEl.TryGetProperty("limitMs", out JsonElement lm)) r.LimitMs = Math.Max(0, AsLong(lm, 0));
        }
        if (r.Times == null && r.Until == null) v.Error(path, IcMsg.Of("repeat", "repeatNeeds"));
        // The test is for the presence of "max", not its value, so "max": 0 satisfies it.
        if (r.Until != null && !repEl.TryGetProperty("max", out _)) v.Error(path, IcMsg.Of("repeat", "repeatUntilMax"));
        step.Repeat = r;
    }

    private static void ParseForEach(JsonElement feEl, IcStep step, IcZoneFile file, string path)
    {
        IcValidationResult v = file.Validation;
        var fe = new IcForEach();
        if (feEl.ValueKind == JsonValueKind.Object)
        {
            // Only a JSON null as falls back to "it"; an absent key leaves the IcForEach default
            // in place.
            if (feEl.TryGetProperty("as", out JsonElement a)) fe.As = AsString(a) ?? "it";
            if (feEl.TryGetProperty("max", out JsonElement m)) fe.Max = (int)AsLong(m, 0);
            if (feEl.TryGetProperty("spots", out JsonElement sp) && sp.ValueKind == JsonValueKind.Array)
                foreach (JsonElement x in sp.EnumerateArray()) { float[]? loc = AsFloatArray(x); if (loc != null) fe.Spots.Add(loc); }
            if (feEl.TryGetProperty("find", out JsonElement f)) fe.Find = f.GetRawText();
        }
        // A forEach needs either at least one spot or a find query.
        if (fe.Spots.Count == 0 && fe.Find == null) v.Error(path, IcMsg.Of("forEach", "forEachNeeds"));
        step.ForEach = fe;
    }

    // ------------------------------------------------------------------ per-step validation

    private static void CheckRoute(IcValidationResult v, string path, IcStep step, string kind = "path")
    {
        // Both callers pass a step that has a route, but the trimmed value may still be empty.
        string route = (step.Args.Get("route") ?? "").Trim();
        // When spots are also given, only the warning is issued and no route checks are made.
        if (step.Args.Has("spots")) { v.Warn(path, IcMsg.Of(kind, "pathBoth")); return; }
        if (route.Length == 0) { v.Error(path, "route", IcMsg.Of(kind, "routeEmpty")); return; }
        // Routes built from templates or LavishScript cannot be resolved until run time, so the
        // lookup is skipped.
        if (route.Contains("{{") || route.Contains("${") || route.Contains("LavishScript[")) return;   // variable-driven
        bool? found = null;
        // Exceptions from the hook are swallowed, and a null result, like a missing hook, means
        // "not checked". Only an explicit false becomes an error.
        try { found = RouteLookup?.Invoke(route); } catch { }
        if (found == false) v.Error(path, "route", IcMsg.Of(kind, "routeUnknown", route));
    }

    private static void ValidateStep(IcStep step, IcZoneFile file, string path)
    {
        IcValidationResult v = file.Validation;
        switch (step.Kind)
        {
            case IcStepKind.Path:
                // RequireEnum reports a missing value and an unlisted value as separate errors,
                // and matches case-insensitively.
                RequireEnum(v, path, step, "using", "nav", "campspot");
                if (!step.Args.Has("spots") && !step.Args.Has("route")) v.Error(path, "spots", IcMsg.Of("path", "spotsRequired"));
                else if (step.Args.Has("route")) CheckRoute(v, path, step);
                break;
            case IcStepKind.Named:
                if (!step.Args.Has("name")) v.Error(path, "name", IcMsg.Of("named", "required", "name"));
                break;
            case IcStepKind.Hunt:
                if (step.Args.Has("route")) CheckRoute(v, path, step, "hunt");
                // Only a value that parses and is zero or negative warns. A non-numeric radius
                // passes here without a message.
                if (step.Args.TryGet("radius", out string? rad) && double.TryParse((rad ?? "").Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rv) && rv <= 0)
                    v.Warn(path, IcMsg.Of("hunt", "huntRadiusZero"));
                break;
            case IcStepKind.Loot: RequireEnum(v, path, step, "op", "chest", "shinies"); break;
            case IcStepKind.ZoneOut: RequireEnum(v, path, step, "op", "door", "auto", "endOfZone", "none"); break;
            case IcStepKind.Recover: RequireEnum(v, path, step, "op", "revive", "evac", "callGH", "callHome"); break;
            case IcStepKind.Teleporter:
                if (!step.Args.Has("name")) v.Error(path, "name", IcMsg.Of("teleporter", "required", "name")); break;
            case IcStepKind.Reward:
                if (!step.Args.Has("choose")) v.Error(path, "choose", IcMsg.Of("reward", "required", "choose")); break;
            case IcStepKind.ZoneDoor:
                if (string.IsNullOrWhiteSpace(step.Args.Get("option"))) v.Error(path, "option", IcMsg.Of("zoneDoor", "zoneDoorOption"));
                break;
            case IcStepKind.ZoneReset:
                RequireEnum(v, path, step, "op", "all"); break;
            case IcStepKind.Setup:
                RequireEnum(v, path, step, "op", "repair"); break;
            case IcStepKind.RunScript:
                if (string.IsNullOrWhiteSpace(step.Args.Get("script"))) v.Error(path, "script", IcMsg.Of("runScript", "required", "script"));
                break;
            case IcStepKind.CastAbility:
                if (string.IsNullOrWhiteSpace(step.Args.Get("ability"))) v.Error(path, "ability", IcMsg.Of("castAbility", "required", "ability"));
                // op is optional for castAbility, but if it is given and non-empty it must be one
                // of the three listed values.
                if (step.Args.Has("op") && !string.IsNullOrEmpty(step.Args.Get("op")))
                    RequireEnum(v, path, step, "op", "nochecks", "onPlayer", "onNpc");
                break;
            case IcStepKind.GameCommand:
            {
                // the command must be one of the allowed game commands
                if (!VALNOTRA.Bradetro.Api.BradetroFleetGameCommands.TryNormalize(step.Args.Get("command"), out _))
                    v.Error(path, "command", IcMsg.Of("gameCommand", "gameCommandOneOf",
                        string.Join(", ", VALNOTRA.Bradetro.Api.BradetroFleetGameCommands.List)));
                break;
            }
            // Unmapped and Comment steps return before the raw.expand and bare-$ checks below, so
            // their arguments are never scanned.
            case IcStepKind.Unmapped: return;
            case IcStepKind.Comment: return;
        }

        // raw.expand: turning the Lavish expander on must be an explicit opt-in, and the command must pass
        // the expander check.
        bool rawExpandLavish = false;
        if (step.Kind == IcStepKind.Raw && step.Args.Has("expand"))
        {
            // Any expand key that IcLavishExpand does not accept as an opt-in is an error. The
            // opt-in rule itself is defined there.
            if (!IcLavishExpand.IsOptIn(step))
                v.Error(path, "expand", IcMsg.Of("raw", "expandMode", "lavish"));
            else
            {
                rawExpandLavish = true;
                string? why = IcLavishExpand.Check(step.Args.Get("command"));
                // A non-null reason from the check is attached to the command field.
                if (why != null) v.Error(path, "command", IcMsg.Of("raw expand", "expandWhy", why));
            }
        }

        // bare-$ slip: any argument holding ${ without LavishScript[ is an error, except the command text
        // of an opted-in raw.expand step.
        foreach (KeyValuePair<string, string> a in step.Args.Ordered)
        {
            // Only an opted-in raw step may keep a bare ${ in its command, because its command is
            // the text handed to the expander.
            if (rawExpandLavish && string.Equals(a.Key, "command", StringComparison.OrdinalIgnoreCase)) continue;
            // For example, "${Me.Name}" is an error, but "LavishScript[${Me.Name}]" passes because
            // it contains the wrapper.
            if (a.Value?.Contains("${") == true && !a.Value.Contains("LavishScript["))
                v.Error(path, a.Key, IcMsg.Bare("bareDollar", a.Key));
        }
    }

    private static void RequireEnum(IcValidationResult v, string path, IcStep step, string key, params string[] allowed)
    {
        // A missing key and an empty value are both reported as "required", with the author's
        // original spelling of the kind in the message.
        if (!step.Args.TryGet(key, out string? val) || string.IsNullOrEmpty(val))
        { v.Error(path, key, IcMsg.Of(step.RawKind, "required", key)); return; }
        foreach (string a in allowed) if (string.Equals(a, val, StringComparison.OrdinalIgnoreCase)) return;
        // The error quotes the allowed values and the bad value, for example: op one of "door",
        // "auto", "endOfZone", "none", got "exit".
        v.Error(path, key, IcMsg.Of(step.RawKind, "oneOf", key, string.Join(", ", QuoteAll(allowed)), "\"" + val + "\""));
    }

    // ------------------------------------------------------------------ cross-file

    private static void Validate(IcZoneFile file)
    {
        IcValidationResult v = file.Validation;
        // These checks run once for the whole file, after every step list is built.
        if (string.IsNullOrWhiteSpace(file.Zone)) v.Error("", "zone", IcMsg.Bare("zoneRequired"));
        if (!file.VariantsSpecified) v.Error("", "variants", IcMsg.Bare("variantsRequired"));
        // A run block and a non-empty step list cannot both be present.
        if (file.HasRun && file.Steps.Count > 0) v.Error("", IcMsg.Bare("runAndSteps"));

        // every steps file must ultimately get you out of the zone
        bool anyZoneOut = false;
        // AllSteps also includes nested steps, so a zoneOut inside a repeat still counts.
        foreach (IcStep s in file.AllSteps())
        {
            if (s.Kind == IcStepKind.ZoneOut) anyZoneOut = true;
            // A named step is only a warning without an entrance location, so the file still
            // loads.
            if (s.Kind == IcStepKind.Named && file.EntranceLoc == null)
                v.Warn(s.SourcePath, IcMsg.Of("named", "namedNoEntrance"));
        }
        // raw expressions the bot would not evaluate: one WARN naming the count and the first finding
        int breakingRaw = 0; IcRawExprFinding? firstBreaking = null;
        // All breaking findings are collapsed into a single warning, so one bad pattern repeated
        // many times does not flood the result.
        foreach (IcRawExprFinding f in IcRawExpression.Scan(file))
            if (f.Use == IcRawExprUse.Breaking) { breakingRaw++; firstBreaking ??= f; }
        if (breakingRaw > 0)
            v.Warn("", IcMsg.Bare("rawNotEvaluated", breakingRaw, firstBreaking!.Path, firstBreaking.StepKind, firstBreaking.Field));
        if (!file.HasRun && !anyZoneOut)
        {
            IcMsg no = IcMsg.Bare("noZoneOut");
            // A file with neither a run block nor any zoneOut is an error, except for a ys
            // instance file, where it is only a warning.
            if (file.IsYsInstance) v.Warn("", no); else v.Error("", no);
        }
    }

    // ------------------------------------------------------------------ edit distance for "did you mean"

    private static string DidYouMean(string got, IEnumerable<string> candidates)
    {
        string? best = null; int bestDist = int.MaxValue;
        foreach (string c in candidates)
        {
            // Both sides are lower-cased, so case-only differences cost nothing. On a tie, the
            // earlier candidate wins.
            int d = Levenshtein(got.ToLowerInvariant(), c.ToLowerInvariant());
            if (d < bestDist) { bestDist = d; best = c; }
        }
        // The allowed distance is 2 or a third of the longer length, whichever is larger. For
        // example, "stpes" against "steps" has distance 2 and threshold max(2, 5/3 = 1) = 2, so it
        // is suggested. With no candidates, best stays null and the result is empty.
        int threshold = Math.Max(2, Math.Max(got.Length, best?.Length ?? 0) / 3);
        return best != null && bestDist <= threshold ? $" - did you mean `{best}`?" : "";
    }

    private static string[]? _actionNames;
    /// <summary>
    /// Built once from the case-insensitive Actions keys, so suggestions keep the canonical
    /// spelling, such as zoneOut.
    /// </summary>
    private static string[] ActionNames() => _actionNames ??= new List<string>(Actions.Keys).ToArray();

    private static int Levenshtein(string a, string b)
    {
        // Two rolling rows give O(len(a) × len(b)) time and O(len(b)) memory. A swap counts as two
        // edits, so "wait" against "wiat" gives 2.
        if (a == b) return 0;
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        int[] prev = new int[b.Length + 1], cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // The three terms are insertion, deletion and substitution. cost is 0 when the
                // characters match.
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        // After the last swap, prev holds the row that was just completed.
        return prev[b.Length];
    }

    // ------------------------------------------------------------------ JSON helpers

    private static IEnumerable<JsonElement> Arr(JsonElement e) { if (e.ValueKind == JsonValueKind.Array) foreach (JsonElement x in e.EnumerateArray()) yield return x; }

    /// <summary>
    /// Numbers keep their exact source text, so 1.50 stays "1.50". Objects and arrays come back as
    /// raw JSON, and only a JSON null gives null.
    /// </summary>
    private static string? AsString(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null => null,
        _ => e.GetRawText(),
    };

    /// <summary>
    /// A string is parsed case-insensitively, so "TRUE" is true. Any other string or kind gives the
    /// default.
    /// </summary>
    private static bool AsBool(JsonElement e, bool dflt) => e.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => bool.TryParse(e.GetString(), out bool b) ? b : dflt,
        _ => dflt,
    };

    private static long AsLong(JsonElement e, long dflt) => e.ValueKind switch
    {
        JsonValueKind.Number => e.TryGetInt64(out long l) ? l : (long)e.GetDouble(),
        JsonValueKind.String => long.TryParse(e.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long l) ? l : dflt,
        _ => dflt
    };

    private static double AsDouble(JsonElement e, double dflt) => e.ValueKind switch
    {
        JsonValueKind.Number => e.GetDouble(),
        JsonValueKind.String => double.TryParse(e.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : dflt,
        _ => dflt
    };

    /// <summary>
    /// Only the outer array is checked. An entry that is not numeric becomes 0, so ["a", 2] gives
    /// [0, 2].
    /// </summary>
    private static float[]? AsFloatArray(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Array) return null;
        var list = new List<float>();
        foreach (JsonElement x in e.EnumerateArray()) list.Add((float)AsDouble(x, 0));
        return list.ToArray();
    }

    private static IEnumerable<string> QuoteAll(string[] xs) { foreach (string x in xs) yield return "\"" + x + "\""; }

    /// <summary>
    /// Comments and trailing commas are allowed in zone files.
    /// </summary>
    private static readonly JsonDocumentOptions DocOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// Case-insensitive, so the kind given in do may use any casing. The keys are the canonical
    /// names offered in suggestions.
    /// </summary>
    private static readonly Dictionary<string, IcStepKind> Actions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["path"] = IcStepKind.Path,
        ["named"] = IcStepKind.Named,
        ["loot"] = IcStepKind.Loot,
        ["zoneOut"] = IcStepKind.ZoneOut,
        ["teleporter"] = IcStepKind.Teleporter,
        ["hunt"] = IcStepKind.Hunt,
        ["trash"] = IcStepKind.Trash,
        ["waitForCombat"] = IcStepKind.WaitForCombat,
        ["waitForLoot"] = IcStepKind.WaitForLoot,
        ["reward"] = IcStepKind.Reward,
        ["groupQuery"] = IcStepKind.GroupQuery,
        ["progress"] = IcStepKind.Progress,
        ["recover"] = IcStepKind.Recover,
        ["autotarget"] = IcStepKind.Autotarget,
        ["campSpot"] = IcStepKind.CampSpot,
        ["actorInteract"] = IcStepKind.ActorInteract,
        ["movement"] = IcStepKind.Movement,
        ["ogreBotUIOption"] = IcStepKind.OgreBotUIOption,
        ["raw"] = IcStepKind.Raw,
        ["announce"] = IcStepKind.Announce,
        ["comment"] = IcStepKind.Comment,
        ["unmapped"] = IcStepKind.Unmapped,
        ["zoneDoor"] = IcStepKind.ZoneDoor,
        ["runScript"] = IcStepKind.RunScript,
        ["castAbility"] = IcStepKind.CastAbility,
        ["gameCommand"] = IcStepKind.GameCommand,
        ["zoneReset"] = IcStepKind.ZoneReset,
        ["setup"] = IcStepKind.Setup,
        ["instanceDefaults"] = IcStepKind.InstanceDefaults,
        ["precast"] = IcStepKind.Precast,
    };

    /// <summary>
    /// Used only for did-you-mean suggestions. Dispatch in ParseTopLevel is done by its own
    /// lower-case switch, so a new key must be added in both places.
    /// </summary>
    private static readonly string[] TopKeys =
    {
        "zone", "variants", "steps", "enter", "exit", "entrance", "progression", "enabled",
        "rerunWholeZoneAfterWipe", "offMeshDrop", "wipeAttempts", "onWipe", "afterWipe", "fileOptions",
        "fileArgs", "options", "difficulty", "run", "expansion", "author", "schema", "name", "zoneShortName",
        "travel", "provenance", "conversionNotes", "handEdited",
    };

    /// <summary>
    /// Keys that ParseStep keeps out of a step's Args. The comparison is case-insensitive, so any
    /// casing of these names is kept out.
    /// </summary>
    private static readonly HashSet<string> EnvelopeKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "stepId", "do", "when", "onFail", "throttleMs", "sendTo", "steps", "wait", "repeat", "forEach", "encounter",
    };
}
