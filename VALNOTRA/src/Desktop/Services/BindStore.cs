using System.Text.Json;
using System.Text.Json.Serialization;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Input.Binding;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Shared bind validators: a combo is normalized through VALNOTRA.Input's parse
/// (KeyCombo.TryParse -> ctrl+shift+l, never trusted raw), so every surface refuses the same
/// definitions.
/// </summary>
public static class BindValidation
{
    // Localization keys for the bind form's labels and messages.
    public const string NameLabelKey = "Binds_NameLabel";
    public const string ComboLabelKey = "Binds_ComboLabel";
    public const string CommandLabelKey = "Binds_CommandLabel";
    public const string NameNoSpacesKey = "Binds_NameNoSpaces";
    public const string BadComboKey = "Binds_BadCombo";
    public const string CommandSingleLineKey = "Binds_CommandSingleLine";

    /// <summary>Normalized combo ("ctrl+shift+l") or null when it is not one VALNOTRA.Input will bind.</summary>
    public static string? NormalizeCombo(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var c = text.Trim();
        if (c.Any(char.IsWhiteSpace)) return null;                 // the one-line protocol's own rule
        // The result is KeyCombo's own ToString rather than the user's text. That is what gets
        // stored, compared and sent. A parse that is not valid, or that has no positive
        // VirtualKey, yields null.
        return KeyCombo.TryParse(c, out var kc) && kc.IsValid && kc.VirtualKey > 0 ? kc.ToString() : null;
    }

    public static string NameLabel(Func<string, string>? text) => LocFormat.Text(text, NameLabelKey, "Name");

    public static string ComboLabel(Func<string, string>? text) => LocFormat.Text(text, ComboLabelKey, "Key combo");

    public static string CommandLabel(Func<string, string>? text) => LocFormat.Text(text, CommandLabelKey, "Command");

    /// <summary>First problem with a proposed bind, or null when it is acceptable.</summary>
    public static string? Validate(string? name, string? combo, string? command, Func<string, string>? text = null)
    {
        // Names must travel one protocol line - no whitespace.
        if (string.IsNullOrWhiteSpace(name)) return FormTexts.Required(text, NameLabel(text));
        // Leading and trailing spaces are allowed because they are trimmed. Only inner whitespace
        // fails.
        if (name.Trim().Any(char.IsWhiteSpace))
            return LocFormat.Text(text, NameNoSpacesKey, "Name may not contain spaces.");
        if (NormalizeCombo(combo) == null)
            return LocFormat.Text(text, BadComboKey,
                "Unrecognised key combo. Use modifiers + one key joined by '+', no spaces (e.g. ctrl+shift+l, alt+f5, numlock).");
        if (string.IsNullOrWhiteSpace(command)) return FormTexts.Required(text, CommandLabel(text));
        // Plain spaces are allowed, since the command is the last part of the bind line. Tabs, CR
        // and LF are rejected.
        if (command.IndexOfAny(['\r', '\n', '\t']) >= 0)
            return LocFormat.Text(text, CommandSingleLineKey, "Command must be a single line.");
        // Checks run in the order name, combo, command, and only the first problem is reported.
        return null;
    }

    /// <summary>
    /// The payload's default binds: the combat-log toggle and the two console-toggle spellings
    /// (bare backtick and shift+backtick), both running the same console toggle command.
    /// </summary>
    public static IReadOnlyList<HotkeyBind> PayloadDefaults { get; } =
    [
        new() { Name = "enablecombatlog", Combo = "ctrl+shift+l", Command = "eq2execute /log" },
        new() { Name = "console", Combo = "`", Command = "yconsole toggle" },
        new() { Name = "console-shift", Combo = "shift+`", Command = "yconsole toggle" },
    ];
}

/// <summary>
/// Persistent hotkey-bind set for control-backed sessions, saved beside the other settings
/// files. Every successful mutation saves immediately. A corrupt or unreadable store is set
/// aside; when setting it aside fails, saving stays blocked so the unread binds are never
/// overwritten.
/// </summary>
public sealed class BindStore
{
    public static string DefaultPath { get; } = DesktopPaths.DataFile("binds.json");

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>
    /// Set when a corrupt store could not be set aside. Save then does nothing, so the unread file
    /// survives.
    /// </summary>
    private bool _saveBlocked;

    public BindStore(string? path = null, bool autoLoad = true)
    {
        // A null or whitespace path falls back to DefaultPath.
        Path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
        if (autoLoad) Load();
    }

    public string Path { get; }
    private readonly List<HotkeyBind> _binds = [];

    public IReadOnlyList<HotkeyBind> Binds => _binds;

    /// <summary>Bind with this name (case-insensitive), or null.</summary>
    public HotkeyBind? Find(string name) => _binds.FirstOrDefault(
        b => string.Equals(b.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Adds a bind. False when the definition is invalid (BindValidation) or the name is already
    /// in use (update instead). Saved immediately on success.
    /// </summary>
    public bool Add(HotkeyBind bind)
    {
        ArgumentNullException.ThrowIfNull(bind);
        // Validation comes before the duplicate check. The caller's object is then trimmed in
        // place and stored by reference, so later edits to it change the store.
        if (BindValidation.Validate(bind.Name, bind.Combo, bind.Command) != null
            || Find(bind.Name) != null) return false;
        bind.Name = bind.Name.Trim();
        bind.Combo = BindValidation.NormalizeCombo(bind.Combo)!;   // validated non-null above
        bind.Command = bind.Command.Trim();
        _binds.Add(bind);
        Save();
        return true;
    }

    /// <summary>
    /// Replaces the definition of the bind named <paramref name="name"/>: false when the bind is
    /// unknown, the edited definition is invalid, or the edited name would take another bind's
    /// name (case-insensitive). Renaming to the identity already held is allowed. Saved
    /// immediately on success.
    /// </summary>
    public bool Update(string name, HotkeyBind edited)
    {
        ArgumentNullException.ThrowIfNull(edited);
        if (Find(name) is not { } target
            || BindValidation.Validate(edited.Name, edited.Combo, edited.Command) != null)
            return false;
        // Reference equality lets a bind keep its own name, including a case-only rename, while
        // refusing a name held by another bind.
        if (Find(edited.Name) is { } holder && !ReferenceEquals(holder, target)) return false;
        // Fields are copied into the existing object, so the bind keeps its list position and
        // existing references see the edit.
        target.Name = edited.Name.Trim();
        target.Combo = BindValidation.NormalizeCombo(edited.Combo)!;   // validated non-null above
        target.Command = edited.Command.Trim();
        target.Enabled = edited.Enabled;
        Save();
        return true;
    }

    /// <summary>Flip a bind's Enabled switch and save.</summary>
    public bool SetEnabled(string name, bool enabled)
    {
        if (Find(name) is not { } target) return false;
        target.Enabled = enabled;
        Save();
        return true;
    }

    public bool Remove(string name)
    {
        if (Find(name) is not { } target) return false;
        _binds.Remove(target);
        Save();
        return true;
    }

    public void Load()
    {
        _binds.Clear();
        // Reset on every load, so a clean reload re-enables saving.
        _saveBlocked = false;
        try
        {
            // A missing file is an empty store, and saving stays allowed.
            if (!File.Exists(Path)) return;
            var data = JsonSerializer.Deserialize<StoreDto>(File.ReadAllText(Path), JsonOpts);
            // A file containing JSON null deserializes to null and loads as no binds.
            foreach (var d in data?.Binds ?? [])
            {
                // corrupt rows and in-file duplicate names are ignored (first wins)
                if (BindValidation.Validate(d.Name, d.Combo, d.Command) == null && Find(d.Name) == null)
                    _binds.Add(new HotkeyBind { Name = d.Name!.Trim(), Combo = BindValidation.NormalizeCombo(d.Combo)!,
                        Command = d.Command!.Trim(), Enabled = d.Enabled });
            }
        }
        catch (Exception ex)
        {
            // Rows read before the failure are dropped too. The store is all or nothing.
            _binds.Clear();
            _saveBlocked = !StoreFile.SetAside(Path, ex);
        }
    }

    public void Save()
    {
        // While blocked, mutations still return true, but the changes live only in memory.
        if (_saveBlocked) return;
        var dto = new StoreDto { Binds = _binds.Select(b => new BindDto
        {
            Name = b.Name, Combo = b.Combo, Command = b.Command, Enabled = b.Enabled
        }).ToList() };
        StoreFile.WriteAtomic(Path, JsonSerializer.Serialize(dto, JsonOpts));
    }

    // persisted shapes - validated on load. A missing Enabled field reads as enabled, so files
    // predating the switch keep working.
    private sealed class StoreDto { public List<BindDto>? Binds { get; set; } }
    private sealed class BindDto
    {
        public string? Name { get; set; }
        public string? Combo { get; set; }
        public string? Command { get; set; }
        public bool Enabled { get; set; } = true;
    }
}
