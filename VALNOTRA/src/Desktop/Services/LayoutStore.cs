using System.Text.Json;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Loads/saves named <see cref="SavedLayout"/>s (<c>%LocalAppData%\YukiSoft\layouts.json</c>) so the
/// Multi Box layout grid survives a restart. Backs the layout manager; the layouts themselves are
/// shared with <see cref="LayoutPlacementService"/>, which resolves AutoArrange/CaptureArrangement
/// placement against the saved layouts via <see cref="FindLayout"/>.
///
/// Mirrors AM's <c>LayoutInfo</c>/<c>LayoutItem</c> on-disk format (INI-style rows "Name,Screen,
/// SwapIntoSlot1,Slot0[ZOrder],Slot1,…", slot0 always "Normal") in JSON — the same
/// intentional-accelerator deviation WindowCommandParser and FavoritesStore made for the YS_*.ini
/// files.
/// </summary>
public sealed class LayoutStore
{
    /// <summary>
    /// Where the layouts live. Under <c>%LocalAppData%</c> (per-machine, per-user) so it survives
    /// reinstalls and tool updates.
    ///
    /// <para><b>Test-isolated from the live app.</b> Tool-probes (the coordinate tool's headless state
    /// dump) and automated tests must NOT read or write the real layout data: they would
    /// overwrite it during verification and mask what the user actually sees. Set
    /// <c>YS_LAYOUTS_FILE</c> to redirect to a throwaway target (the probes point it at a
    /// <c>%TEMP%</c> file); leaving it UNSET is what makes the running app use the real file — never
    /// launch the app with the variable set.</para>
    /// </summary>
    public static string DefaultPath { get; } =
        Environment.GetEnvironmentVariable("YS_LAYOUTS_FILE") is { Length: > 0 } over
            ? over
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GarteTro", "layouts.json");

    /// <summary>
    /// The same options are used for reading, so property names in the file must match the DTO
    /// names' case.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    readonly string _path;
    readonly List<SavedLayout> _layouts = new();

    /// <summary>
    /// Set when the on-disk file couldn't be read and <see cref="StoreFile.SetAside"/> could not
    /// move it aside (the Backups folder is unwritable — permissions, antivirus). The unreadable
    /// original then sits at <see cref="Path"/>, and the next save would replace it with the
    /// starter layouts — destroying the only copy. Saving is blocked until a later load succeeds.
    /// </summary>
    bool _saveBlocked;

    public LayoutStore(string? path = null, bool autoLoad = true)
    {
        // A blank path falls back to DefaultPath, which reads YS_LAYOUTS_FILE once per process.
        // Changing the variable later has no effect on new stores.
        _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path!;
        // With autoLoad off the store starts empty, and the first mutating call's Save rewrites
        // the file from that empty state.
        if (autoLoad) Load();
    }

    public string Path => _path;
    public IReadOnlyList<SavedLayout> Layouts => _layouts;

    /// <summary>
    /// Matching is ordinal and case-insensitive. Load does not merge names that differ only in
    /// case, so the first such layout wins and the others cannot be reached by name.
    /// </summary>
    public SavedLayout? FindLayout(string name) =>
        _layouts.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool AddLayout(SavedLayout layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (string.IsNullOrWhiteSpace(layout.Name))
            throw new ArgumentException("SavedLayout.Name is required", nameof(layout));
        // Names are compared case-insensitively, so "Quad" and "quad" count as the same. The name
        // is stored as given.
        if (FindLayout(layout.Name) is not null) return false;   // AM's create-new refuses duplicates
        _layouts.Add(layout);
        // Every mutating call persists immediately; there is no separate commit step.
        Save();
        return true;
    }

    public bool RemoveLayout(string name)
    {
        var l = FindLayout(name);
        if (l is null) return false;
        _layouts.Remove(l);
        Save();
        return true;
    }

    /// <summary>
    /// Rename a layout. Refused (false) when no layout carries <paramref name="name"/>, when
    /// <paramref name="newName"/> is blank, or when another layout already carries
    /// <paramref name="newName"/> (case-insensitive — the same duplicate rule as
    /// <see cref="AddLayout"/>; renaming to the SAME name, e.g. a case change, is allowed since it
    /// resolves to the layout itself).
    /// </summary>
    public bool RenameLayout(string name, string newName)
    {
        var layout = FindLayout(name);
        if (layout is null || string.IsNullOrWhiteSpace(newName)) return false;
        // newName is trimmed before the clash check, so " Quad " clashes with an existing "Quad".
        var clash = FindLayout(newName.Trim());
        // A match on the same object is the layout itself, which lets a case-only rename such as
        // "quad" to "Quad" through.
        if (clash is not null && !ReferenceEquals(clash, layout)) return false;
        layout.Name = newName.Trim();
        Save();
        return true;
    }

    /// <summary>Append a new <see cref="LayoutSlot"/> to the named layout. Returns false when no layout carries the name.</summary>
    public bool AddSlot(string layoutName, LayoutSlot slot)
    {
        ArgumentNullException.ThrowIfNull(slot);
        var l = FindLayout(layoutName);
        if (l is null) return false;
        l.Slots.Add(slot);
        Save();
        return true;
    }

    /// <summary>Remove the slot. Returns false when no layout/slot matched (no-op when the slot isn't in the layout).</summary>
    public bool RemoveSlot(string layoutName, LayoutSlot slot)
    {
        var l = FindLayout(layoutName);
        // Removal uses the collection's equality for LayoutSlot.
        if (l is null || slot is null) return false;
        if (!l.Slots.Remove(slot)) return false;
        Save();
        return true;
    }

    /// <summary>
    /// Reorder a slot up (<c>delta = -1</c>) or down (<c>delta = +1</c>) within its parent layout.
    /// Matches KC's "slot reorder via up/down buttons" rather than an AM-style index rewrite.
    ///
    /// <para>Returns the slot's index after the move, clamped to the layout's bounds, or -1 when the
    /// layout or slot is unknown.</para>
    /// </summary>
    public int MoveSlot(string layoutName, LayoutSlot slot, int delta)
    {
        var l = FindLayout(layoutName);
        if (l is null || slot is null) return -1;
        var idx = l.Slots.IndexOf(slot);
        if (idx < 0) return -1;
        // The target index is clamped rather than rejected. With 3 slots, moving index 0 by -1
        // stays at 0, and moving index 1 by +5 ends at 2.
        var newIdx = Math.Max(0, Math.Min(l.Slots.Count - 1, idx + delta));
        if (newIdx != idx) l.Slots.Move(idx, newIdx);
        // This saves even when the clamp leaves the slot where it was.
        Save();
        return newIdx;
    }

    /// <summary>Reload from disk. Replaces in-memory state. Missing file leaves the store empty (no exception).</summary>
    public void Load()
    {
        _layouts.Clear();
        // The block is cleared first, so a reload that succeeds (or finds no file) re-enables
        // saving.
        _saveBlocked = false;
        try
        {
            // With no file, the store stays empty and saving stays allowed, so the next Save
            // creates the file.
            if (!File.Exists(_path)) return;
            var dto = JsonSerializer.Deserialize<StoreDto>(File.ReadAllText(_path), JsonOpts);
            // A file holding JSON null or lacking "Layouts" loads as empty without being set
            // aside.
            if (dto?.Layouts is null) return;
            foreach (var l in dto.Layouts)
            {
                // A missing Screen becomes 1 and a missing SwapIntoSlot1 becomes false. A negative
                // Screen is clamped to 0 by the setter.
                var layout = new SavedLayout
                {
                    Name            = l.Name ?? "",
                    Screen          = l.Screen ?? 1,
                    SwapIntoSlot1   = l.SwapIntoSlot1 ?? false,
                };
                if (l.Slots is not null)
                {
                    foreach (var s in l.Slots)
                    {
                        // A missing or unrecognised style leaves `style` at the enum's zero value.
                        // Matching ignores case.
                        Enum.TryParse<LayoutWindowStyle>(s.Style, ignoreCase: true, out var style);
                        layout.Slots.Add(new LayoutSlot
                        {
                            Name    = s.Name ?? "",
                            X       = s.X,
                            Y       = s.Y,
                            Width   = s.Width,
                            Height  = s.Height,
                            ZOrder  = s.ZOrder,
                            Style   = style,
                        });
                    }
                }
                // Layouts are kept in file order without de-duplication.
                _layouts.Add(layout);
            }
        }
        catch (Exception ex)
        {
            // Preserve-don't-destroy: quarantine the unreadable file so the next Save can't
            // overwrite the user's only copy (the catch leaves the store empty); only when the
            // quarantine itself fails does saving get blocked for the session.
            _layouts.Clear();
            // Layouts parsed before the failure are dropped as well, so a partly bad file loads as
            // empty. SetAside returning false is the only path that blocks saving.
            _saveBlocked = !StoreFile.SetAside(_path, ex);
        }
    }

    /// <summary>Rewrite disk from current state. Empty layouts list still writes a {"Layouts":[]} file.</summary>
    public void Save()
    {
        // A file that failed to load was set aside; writing now would recreate it over the
        // quarantine — so a blocked store keeps the unreadable original and the (in-memory-only)
        // session layouts, and the next launch gets another chance to recover.
        if (_saveBlocked) return;
        // Style is written by enum name, so the file stays readable by the case-insensitive parse
        // in Load.
        var dto = new StoreDto
        {
            Layouts = _layouts.Select(l => new LayoutDto
            {
                Name            = l.Name ?? "",
                Screen          = l.Screen,
                SwapIntoSlot1   = l.SwapIntoSlot1,
                Slots           = [.. l.Slots.Select(s => new SlotDto
                {
                    Name    = s.Name ?? "",
                    X       = s.X,
                    Y       = s.Y,
                    Width   = s.Width,
                    Height  = s.Height,
                    ZOrder  = s.ZOrder,
                    Style   = s.Style.ToString(),
                })],
            }).ToList(),
        };
        // Write-to-temp + replace: a crash can never leave a half-written layouts.json (which
        // Load would then quarantine, discarding the whole user layout library).
        StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(dto, JsonOpts));
    }

    /// <summary>JSON root: <c>{ "Layouts": [ ... ] }</c>.</summary>
    sealed class StoreDto
    {
        /// <summary>
        /// Nullable, so that a file without "Layouts" is distinguishable from one with an empty
        /// list.
        /// </summary>
        public List<LayoutDto>? Layouts { get; set; }
    }

    sealed class LayoutDto
    {
        /// <summary>
        /// The "" initializer applies only when the key is absent. An explicit JSON null stays null
        /// here and is mapped to "" in Load.
        /// </summary>
        public string? Name { get; set; } = "";
        /// <summary>
        /// Nullable so that an absent key can be told apart from 0 and given the default of 1 in
        /// Load.
        /// </summary>
        public int? Screen { get; set; }
        public bool? SwapIntoSlot1 { get; set; }
        public List<SlotDto>? Slots { get; set; }
    }

    sealed class SlotDto
    {
        public string? Name { get; set; } = "";
        /// <summary>
        /// Non-nullable, so a missing coordinate or size reads as 0.
        /// </summary>
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int ZOrder { get; set; }
        /// <summary>
        /// An absent key gives "Normal". An explicit null or unknown text fails the parse in Load
        /// and becomes the enum's zero value.
        /// </summary>
        public string? Style { get; set; } = "Normal";
    }
}
