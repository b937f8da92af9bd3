/*
 * Turns a step that cannot run on its own into an IcManualPrompt. ForUnmapped reads kind, reason
 * and source text from the step's args. ForSink starts from the step's kind and manualText, then
 * lets a pending note replace the wording; with no note, Raw and NavigatePath steps that lack
 * manualText get fixed wording. The note fields are per thread, so SetNote must run on the same
 * thread as the ForSink that should show it, and an unused note stays until ClearNote or the next
 * SetNote.
 */
using System.Text.Json.Nodes;

namespace VALNOTRA.Bradetro.Ic;

// Builds the prompt for a step that has to be done by hand. A note set with SetNote
// applies to the next ForSink call on the same thread, then is cleared.
public static class IcManualText
{
    /// <summary>
    /// ThreadStatic gives each thread its own note. A non-null _noteText is what marks a note as
    /// pending, so a reason set with a null text counts as no note.
    /// </summary>
    [ThreadStatic] private static string _noteText, _noteReason;
    /// <summary>
    /// A prompt object used only to hold the keyed fields; ForSink reads back only its keys, args,
    /// flags and callbacks.
    /// </summary>
    [ThreadStatic] private static IcManualPrompt _noteKeys;

    public static IcManualPrompt ForUnmapped(IcStep step)
    {
        return new IcManualPrompt
        {
            Path = step.SourcePath, StepId = step.StepId,
            Kind = step.Args.Get("kind") ?? "?",
            Reason = step.Args.Get("reason") ?? "",
            Nested = step.Steps.Count,
            Text = RawOf(step.Args.Get("source")),
        };
    }

    // Literal form: text and reason only, no keys.
    public static void SetNote(string text, string reason) { _noteText = text; _noteReason = reason; _noteKeys = null; }

    /// <summary>
    /// Keyed form: the literal text and reason still become the shown wording, and ForSink copies
    /// the keys, args, flags and callbacks onto the prompt.
    /// </summary>
    public static void SetNote(string text, string reason, string textKey, string reasonKey,
                               string[] args, bool retry, bool noSkip = false,
                               Func<string> resolved = null, Action<IcManualAnswer> answered = null)
    { _noteText = text; _noteReason = reason; _noteKeys = new()
      { TextKey = textKey, ReasonKey = reasonKey, Args = args, Retry = retry, NoSkip = noSkip,
        Resolved = resolved, Answered = answered }; }

    public static bool HasNote => _noteText != null;
    public static void ClearNote() { _noteText = null; _noteReason = null; _noteKeys = null; }

    public static IcManualPrompt ForSink(IcStep step)
    {
        var p = new IcManualPrompt
        {
            Path = step.SourcePath, StepId = step.StepId,
            Kind = step.RawKind ?? step.Kind.ToString(),
            Text = step.Args.Get("manualText") ?? step.RawKind ?? step.Kind.ToString(),
            Reason = "",
            Nested = step.Steps.Count,
        };
        // A pending note wins over the step's own wording and over the Raw and NavigatePath cases
        // below, and it is cleared after this one use.
        if (_noteText != null)
        {
            p.Text = _noteText;   p.Reason = _noteReason ?? "";
            if (_noteKeys != null)
            {
                p.TextKey = _noteKeys.TextKey; p.ReasonKey = _noteKeys.ReasonKey;
                p.Args = _noteKeys.Args; p.Retry = _noteKeys.Retry; p.NoSkip = _noteKeys.NoSkip;
                p.Resolved = _noteKeys.Resolved; p.Answered = _noteKeys.Answered;
            }
            ClearNote();
            return p;
        }
        if (step.Kind == IcStepKind.Raw && step.Args.Get("manualText") is null)
        {
            p.Text = "Do this by hand: " + step.Args.Get("command");
            p.Reason = "a game value the line reads came back empty or NULL (the actor is not there, or the query did not match it), so it was not sent";
        }
        // A one-way drop that did not land on the path's next spot.
        if (step.Kind == IcStepKind.NavigatePath && step.Args.Get("manualText") is null)
        {
            p.Text = "Get the character down to the next spot of this path by hand (" + step.Args.Get("spots") + "), then choose Continue.";
            p.Reason = "the one-way drop did not land on the spot's floor (see the [ic-live] one-way drop lines)";
        }
        return p;
    }

    // The `raw` or `data` text of a step's source JSON, else the JSON itself.
    public static string RawOf(string sourceJson)
    {
        // Blank input gives an empty string. Input that does not parse, or that parses to
        // something other than an object, comes back unchanged. A raw or data value that is empty
        // or not a string is passed over, so {"raw":"","data":"x"} yields x.
        if (string.IsNullOrWhiteSpace(sourceJson)) return "";
        try
        {
            if (JsonNode.Parse(sourceJson) is JsonObject o)
            {
                foreach (var key in new[] { "raw", "data" })
                    if (o[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0) return s;
                return o.ToJsonString();
            }
        }
        catch (System.Text.Json.JsonException) { }
        return sourceJson;
    }
}
