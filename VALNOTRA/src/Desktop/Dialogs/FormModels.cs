using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Dialogs;

/// <summary>One labeled control in a <see cref="FormRequest"/>.</summary>
public sealed class FormField
{
    /// <summary>
    /// FormResult looks keys up case-insensitively, so two fields whose keys differ only in case
    /// share one value.
    /// </summary>
    public string Key { get; init; } = "";

    public string Label { get; init; } = "";

    public FormFieldKind Kind { get; init; } = FormFieldKind.Text;

    /// <summary>Initial content: text content, or "true"/"false" for a switch.</summary>
    public string Value { get; init; } = "";

    /// <summary>Choices, for <see cref="FormFieldKind.Choice"/> and <see cref="FormFieldKind.MultiChoice"/>.</summary>
    public IReadOnlyList<string> Options { get; init; } = [];

    /// <summary>Preselected choices, for the multiple kind.</summary>
    public IReadOnlyList<string> Selected { get; init; } = [];

    /// <summary>Ghost text shown while the control is empty.</summary>
    public string? Placeholder { get; init; }

    /// <summary>Wrapped help text under the control.</summary>
    public string? Hint { get; init; }

    /// <summary>The window rejects an empty result and explains which field needs it.</summary>
    public bool Required { get; init; }
}

/// <summary>
/// What Manage Squads (and any future add/edit form) asks for: one titled window with these
/// controls, an inline error line, and Save/Cancel. The title names the object ("squad")
/// so this surface never speaks a foreign term.
/// </summary>
public sealed class FormRequest
{
    public string Title { get; init; } = "";

    public IReadOnlyList<FormField> Fields { get; init; } = [];

    public string AcceptText { get; init; } = "Save";

    public string CancelText { get; init; } = "Cancel";

    /// <summary>A one-line truth shown above the fields (no em dash).</summary>
    public string? Message { get; init; }

    /// <summary>
    /// Cross-field validation, run on the collected result; a non-empty return keeps the
    /// window open and shows that message inline (so it is announced, not a second modal).
    /// </summary>
    public Func<FormResult, string?>? Validate { get; init; }
}

/// <summary>The values read back from a completed form, keyed by the request's field keys.</summary>
public sealed class FormResult
{
    /// <summary>
    /// Case-insensitive, matching how Get and List are called with field keys.
    /// </summary>
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, List<string>> Lists { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Trimmed text of a text field (or the label of a switch/choice). Missing keys read "".</summary>
    public string Get(string key) => Values.TryGetValue(key, out var v) ? v : "";

    /// <summary>True when a switch field was on.</summary>
    public bool Bool(string key) => string.Equals(Get(key), "true", StringComparison.OrdinalIgnoreCase);

    /// <summary>Checked values of a multiple field, in option order.</summary>
    public IReadOnlyList<string> List(string key) => Lists.TryGetValue(key, out var v) ? v : [];

    /// <summary>
    /// Required + Validate check shared by every surface: the required fields first, then
    /// cross-field validation. Returns an announceable problem message or null when the result
    /// is good to save.
    /// </summary>
    public string? Check(FormRequest request, Func<string, string>? text = null)
    {
        // Fields are checked in declaration order, and the first missing one returns, so only one
        // problem is reported at a time.
        foreach (var f in request.Fields.Where(f => f.Required))
        {
            // A required multi-choice needs at least one checked value. Any other kind is missing
            // when its value is empty or whitespace.
            var missing = f.Kind == FormFieldKind.MultiChoice
                ? List(f.Key).Count == 0
                : string.IsNullOrWhiteSpace(Get(f.Key));
            if (missing) return FormTexts.Required(text, f.Label);
        }
        // Validate runs only after every required field passes. With no validator the result is
        // good to save.
        return request.Validate?.Invoke(this);
    }
}

/// <summary>
/// Shared Forms strings both surfaces splice, so the add/edit forms never speak two languages
/// for the same fact.
/// </summary>
public static class FormTexts
{
    /// <summary>"{0} is required."</summary>
    public const string RequiredFmtKey = "Common_FieldRequiredFmt";

    /// <summary>Placeholder shown in an empty multiple-choice control.</summary>
    public const string NothingToChooseKey = "Common_NothingToChooseYet";

    /// <summary>The required-field message for a field label.</summary>
    public static string Required(Func<string, string>? text, string label)
        => LocFormat.Text(text, RequiredFmtKey, "{0} is required.", label);

    /// <summary>The empty multiple-choice placeholder.</summary>
    public static string NothingToChoose(Func<string, string>? text)
        => LocFormat.Text(text, NothingToChooseKey, "(nothing to choose from yet)");
}
