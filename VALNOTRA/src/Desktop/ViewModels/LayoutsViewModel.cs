using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// The layouts the squads launch into, and a visual editor for them.
/// </summary>
/// <remarks>
/// A layout is a named set of normalised regions plus the screen it acts on. The regions
/// are normalised, so they run 0..1 over the screen's work area.
/// </remarks>
public sealed class LayoutsViewModel : ObservableBase
{
    /// <summary>
    /// The tab's strings.
    /// </summary>
    /// <remarks>
    /// The VM constructs without a translator; missing entries fall back to English.
    /// </remarks>
    private string T(string key, string english, params object[] args)
        => LocFormat.Text(_text, key, english, args);

    private readonly LayoutStore _layouts;
    private readonly TeamStore _teams;
    private readonly IDialogService _dialogs;
    private readonly IUiDispatcher _ui;
    private readonly System.Func<string, string>? _text;

    public ObservableCollection<SavedLayout> Layouts { get; } = new();
    private SavedLayout? _selectedLayout;
    private LayoutSlot? _selectedSlot;
    private string _status = "";
    private LayoutArranger? _arranger;
    private System.Func<IReadOnlyList<ScreenInfo>> _screens = () => [new ScreenInfo(1, 0, 0, 1920, 1080, true)];
    private ScreenOption? _selectedScreen;
    private string _editName = "";
    private string _presetSlotsText = "6";
    private string _usedBy = "";
    private LayoutSlot? _watchedSlot;
    /// <summary>
    /// Set while rows or the screen picker are being rebuilt, so selection changes the bound list
    /// pushes back during that rebuild are not treated as user choices.
    /// </summary>
    private bool _syncing;

    private const int PresetPrimaryLarge = 0;
    private const int PresetGrid = 1;
    private const int PresetTwoScreens = 2;

    /// <summary>
    /// The layouts as the list renders them.
    /// </summary>
    public ObservableCollection<LayoutRow> LayoutRows { get; } = new();

    /// <summary>
    /// The monitors a layout can act on, where the user chooses its <see cref="SavedLayout.Screen"/>.
    /// </summary>
    public ObservableCollection<ScreenOption> ScreenOptions { get; } = new();

    /// <summary>
    /// One chip per region, numbered the way the runtime reads them.
    /// </summary>
    public ObservableCollection<SlotChip> SlotChips { get; } = new();

    /// <summary>
    /// Builds the tab's view model.
    /// </summary>
    /// <param name="layouts">The layout store.</param>
    /// <param name="teams">Teams looked up for usage and retargeted on rename or delete.</param>
    /// <param name="dialogs">Confirm delete.</param>
    /// <param name="ui">Marshals apply-progress back to the UI thread.</param>
    /// <param name="text">Localized UI strings.</param>
    /// <param name="screens">Screens callers supplied; else a single fixed screen.</param>
    /// <param name="arranger">Applies a layout to running windows.</param>
    public LayoutsViewModel(LayoutStore layouts, TeamStore teams, IDialogService dialogs,
        IUiDispatcher? ui = null, System.Func<string, string>? text = null,
        System.Func<IReadOnlyList<ScreenInfo>>? screens = null, LayoutArranger? arranger = null)
    {
        // The translator is stored before InitEditor and RefreshLayouts, since both build
        // localized labels.
        _text = text;
        _layouts = layouts;
        _teams = teams;
        _dialogs = dialogs;
        // A dispatcher is always present, so ApplyRunningAsync can post its result without a null
        // check.
        _ui = ui ?? InlineUiDispatcher.Instance;
        InitEditor(screens, arranger);
        RefreshLayouts();
    }

    /// <summary>
    /// Lays out the list and keeps the selection.
    /// </summary>
    public void Activate() => RefreshLayouts();

    private void RefreshLayouts()
    {
        // The selection is carried across by name because the reconcile matches layouts by
        // reference, so a store that hands back new instances would otherwise drop it; the match
        // is case-insensitive like the other name lookups here.
        var sel = SelectedLayout?.Name;
        // Rows are rebuilt here only when Reconcile returns false; any change it makes to Layouts
        // already reaches SyncRows through the CollectionChanged handler wired in InitEditor.
        if (!CollectionSync.Reconcile(Layouts, _layouts.Layouts.ToList(), ReferenceEquals))
            SyncRows();
        SelectedLayout = sel is null ? null : Layouts.FirstOrDefault(l =>
            string.Equals(l.Name, sel, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Case-insensitive, matching RetargetTeams and UsedByText, so the count shown before a delete
    /// equals the number of teams cleared.
    /// </summary>
    private int TeamsUsing(string layoutName)
        => _teams.Teams.Count(t => string.Equals(t.LayoutName, layoutName, StringComparison.OrdinalIgnoreCase));

    private void RetargetTeams(string from, string? to)
    {
        var changed = false;
        foreach (var t in _teams.Teams)
        {
            if (string.Equals(t.LayoutName, from, StringComparison.OrdinalIgnoreCase))
            {
                // A null target clears the team's layout assignment.
                t.LayoutName = to;
                changed = true;
            }
        }
        // Teams are written only when at least one assignment changed.
        if (changed) _teams.Save();
    }

    /// <summary>
    /// The layout row the list is showing. Setting it while the rows are being
    /// reconciled is ignored.
    /// </summary>
    public LayoutRow? SelectedRow
    {
        get => LayoutRows.FirstOrDefault(r => ReferenceEquals(r.Layout, SelectedLayout));
        // A null from the list, and anything pushed while rows reconcile, is ignored.
        set { if (value is not null && !_syncing) SelectedLayout = value.Layout; }
    }

    private void SyncRows()
    {
        _syncing = true;
        try
        {
            // Row equality includes the name and detail text, so a rename, a slot-count change or
            // a screen change replaces the row.
            CollectionSync.Reconcile(LayoutRows,
                Layouts.Select(l => new LayoutRow(l, l.Name, RowDetail(l))).ToList(),
                (a, b) => ReferenceEquals(a.Layout, b.Layout) && a.Name == b.Name && a.Detail == b.Detail);
        }
        finally { _syncing = false; }
        // Raised after the flag is cleared, so the list re-reads the selection once reconciliation
        // is done.
        Raise(nameof(SelectedRow));
        Raise(nameof(HasNoLayouts));
    }

    /// <summary>
    /// Screen 0 stands for all screens.
    /// </summary>
    private string RowDetail(SavedLayout l)
        => l.Screen == 0 ? T("Lay2_RowDetailAllFmt", "{0} slots, all screens", l.Slots.Count)
                         : T("Lay2_RowDetailFmt", "{0} slots, screen {1}", l.Slots.Count, l.Screen);

    /// <summary>Whether the list is empty, which is when it shows its hint instead.</summary>
    public bool HasNoLayouts => Layouts.Count == 0;


    /// <summary>The selected layout, or null when none is.</summary>
    public SavedLayout? SelectedLayout
    {
        get => _selectedLayout;
        set
        {
            // Captured before Set replaces it, so the layout being left can be restored to its
            // saved state.
            var previous = _selectedLayout;
            if (Set(ref _selectedLayout, value))
            {
                // Unsaved edits belonged to the layout being left, not the next.
                if (previous is not null) DiscardUnsaved(previous);
                // Clearing the slot also runs SyncEditor through its setter, so the editor may
                // sync twice on one selection change.
                SelectedSlot = null;
                Raise(nameof(IsLayoutSelected));
                Raise(nameof(IsLayoutNotSelected));
                // The list must hear about a selection made elsewhere.
                Raise(nameof(SelectedRow));
                // The one place a selection change becomes editor state: name, screen, slot
                // count and the regions being edited.
                SyncEditor();
            }
        }
    }

    /// <summary>The slot being edited.</summary>
    public LayoutSlot? SelectedSlot
    {
        get => _selectedSlot;
        set { if (Set(ref _selectedSlot, value)) SyncEditor(); }
    }

    /// <summary>
    /// Whether a layout is selected, for the detail block.
    /// </summary>
    public bool IsLayoutSelected     => SelectedLayout is not null;
    public bool IsLayoutNotSelected => SelectedLayout is null;

    /// <summary>
    /// The one-line result of the last action.
    /// </summary>
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    /// <summary>
    /// Deletes the selected layout after confirmation and clears it from the teams that used it.
    /// </summary>
    private async Task RemoveLayoutAsync()
    {
        var l = SelectedLayout;
        if (l is null) return;

        var used = TeamsUsing(l.Name);
        var note = used == 0 ? ""
            : " " + T("Lay_TeamsUseNoteFmt", "{0} squads use it as their launch layout and will be set to no layout.", used);

        if (!await _dialogs.ConfirmAsync(
                T("Lay_DeleteTitleQ", "Delete the layout '{0}'?", l.Name),
                T("Lay_DeleteConfirmFmt", "It has {0} regions.", l.Slots.Count) + note,
                T("Lay_DeleteAccept", "Delete layout"),
                T("Common_Cancel", "Cancel"),
                ConfirmKind.FarReaching))
            return;

        var deleted = l.Name;
        if (_layouts.RemoveLayout(deleted))
        {
            // Teams are cleared only after the store removal succeeded; a failed remove leaves
            // their assignments as they were.
            RetargetTeams(deleted, null);
            Layouts.Remove(l);
            SelectedLayout = null;
        }
        else await _dialogs.AlertAsync(T("Lay_DeleteTitle", "Delete layout"),
                                       T("Lay_RemoveFailed", "Remove failed."), AlertLevel.Error);
    }

    // ------------------------------------------------------------ live editor ---

    private LayoutSlot? _editorSlot;
    private SavedLayout? _editFor;

    /// <summary>
    /// The last saved state of the open layout, so an edit can be told apart from it.
    /// </summary>
    private Snap? _saved;
    private SavedLayout? _savedFor;
    private List<LayoutSlot>? _savedSlots;

    public Cmd? NewDraftCmd { get; private set; }
    public Cmd? SaveCmd { get; private set; }
    public Cmd? DeleteCmd { get; private set; }
    public Cmd? ApplyRunningCmd { get; private set; }
    public Cmd? PrimaryLargeCmd { get; private set; }
    public Cmd? GridCmd { get; private set; }
    public Cmd? TwoScreensCmd { get; private set; }
    public Cmd? SelectSlotCmd { get; private set; }
    public Cmd? SelectScreenCmd { get; private set; }

    /// <summary>Raised whenever the schematic needs redrawing.</summary>
    public event System.Action? DiagramChanged;

    /// <summary>
    /// Wires the editor to the screens the host can see and the arranger that applies a
    /// layout, and builds its commands.
    /// </summary>
    /// <remarks>
    /// Called once from the constructor.
    /// </remarks>
    internal void InitEditor(System.Func<IReadOnlyList<ScreenInfo>>? screens, LayoutArranger? arranger)
    {
        if (screens is not null) _screens = screens;
        _arranger = arranger;

        NewDraftCmd      = new Cmd(NewDraft);
        SaveCmd          = new Cmd(() => Save(), () => SelectedLayout is not null);
        DeleteCmd        = new Cmd(RemoveLayoutAsync, () => SelectedLayout is not null);
        ApplyRunningCmd  = new Cmd(ApplyRunningAsync, () => SelectedLayout is not null);
        PrimaryLargeCmd  = new Cmd(() => ApplyPresetAsync(PresetPrimaryLarge), () => SelectedLayout is not null);
        GridCmd          = new Cmd(() => ApplyPresetAsync(PresetGrid), () => SelectedLayout is not null);
        // _screens is read on every query, so the command follows monitors being attached or
        // removed once CanExecute is re-raised.
        TwoScreensCmd    = new Cmd(() => ApplyPresetAsync(PresetTwoScreens),
                                   () => SelectedLayout is not null && _screens().Count >= 2);
        SelectScreenCmd  = new Cmd(p => { if (p is ScreenOption o) SelectedScreen = o; });
        SelectSlotCmd    = new Cmd(p => { if (p is LayoutSlot s) SelectedSlot = s; });

        // Any change to Layouts rebuilds the rows.
        Layouts.CollectionChanged += (_, _) => { SyncRows(); };
        SyncRows();
        SyncEditor();
    }

    /// <summary>
    /// The snapshot is one string per layout, compared by record value equality, so any difference
    /// in screen, swap flag or any slot field makes it unequal. "R" and the invariant culture keep
    /// the text independent of locale and exact to the last bit, so even a tiny drag counts as an
    /// edit; a slot reads like "Main|0|0|0.5|1|0|0".
    /// </summary>
    private static Snap TakeSnap(SavedLayout l)
        => new(l.Screen, l.SwapIntoSlot1,
               string.Join(';', l.Slots.Select(s => string.Create(CultureInfo.InvariantCulture,
                   $"{s.Name}|{s.X:R}|{s.Y:R}|{s.Width:R}|{s.Height:R}|{s.ZOrder}|{(int)s.Style}"))));

    private void Remember(SavedLayout l)
    {
        _saved = TakeSnap(l);
        _savedFor = l;
        // Deep copies, so later edits to the live slots cannot alter what a discard restores.
        _savedSlots = l.Slots
            .Select(s => new LayoutSlot { Name = s.Name, X = s.X, Y = s.Y, Width = s.Width,
                                          Height = s.Height, ZOrder = s.ZOrder, Style = s.Style })
            .ToList();
        Raise(nameof(IsDirty));
    }

    /// <summary>
    /// Whether the open layout differs from what was last saved.
    /// </summary>
    public bool IsDirty => SelectedLayout is not null && ReferenceEquals(_savedFor, SelectedLayout) && _saved is not null
        && TakeSnap(SelectedLayout) != _saved;

    /// <summary>
    /// Restores a layout to what was last saved, without asking the user.
    /// </summary>
    private void DiscardUnsaved(SavedLayout l)
    {
        // Returns silently when the snapshot belongs to another layout or nothing changed, so no
        // status message appears.
        if (!ReferenceEquals(_savedFor, l) || _saved is null || _savedSlots is null || TakeSnap(l) == _saved) return;

        l.Screen = _saved.Screen;
        l.SwapIntoSlot1 = _saved.Swap;
        // Fresh copies go back in, so _savedSlots stays unshared and can be restored again later.
        l.Slots.Clear();
        foreach (var s in _savedSlots)
            l.Slots.Add(new LayoutSlot { Name = s.Name, X = s.X, Y = s.Y, Width = s.Width,
                                         Height = s.Height, ZOrder = s.ZOrder, Style = s.Style });
        Status = T("Lay2_DiscardedFmt", "Unsaved changes to '{0}' were discarded.", l.Name);
    }

    /// <summary>
    /// Says an edit is unapplied.
    /// </summary>
    private void MarkEdited() => Raise(nameof(IsDirty));

    // -------------------------------------------------- the one layout in edit ---

    /// <summary>The name being edited for the selected layout.</summary>
    public string EditName
    {
        get => _editName;
        set => Set(ref _editName, value ?? "");
    }

    /// <summary>Which squads launch into the selected layout.</summary>
    public string UsedBy
    {
        get => _usedBy;
        private set => Set(ref _usedBy, value);
    }

    /// <summary>
    /// The monitor the selected layout targets, as the tab's picker.
    /// </summary>
    /// <remarks>
    /// A change writes <c>SelectedLayout.Screen</c> and rebuilds the list and this picker together.
    /// </remarks>
    public ScreenOption? SelectedScreen
    {
        get => _selectedScreen;
        set
        {
            if (value is null || !Set(ref _selectedScreen, value)) return;
            if (SelectedLayout is not null && !_syncing)
            {
                // SyncRows refreshes the row's screen text, and SyncEditor rebuilds the picker
                // around the new choice.
                SelectedLayout.Screen = value.Number;
                SyncRows();
                SyncEditor();
                MarkEdited();
            }
        }
    }

    /// <summary>Width over height of the screen being edited, for the schematic.</summary>
    public double ScreenAspect
    {
        get
        {
            var wa = ScreenCatalog.WorkAreaFor(_screens(), SelectedLayout?.Screen ?? 1);
            // A missing or zero-height work area falls back to 16:9, so the schematic never
            // divides by zero.
            return wa.Height <= 0 ? 16.0 / 9.0 : wa.Width / (double)wa.Height;
        }
    }

    /// <summary>The second slot swaps with the first when the dashboard activates.</summary>
    public bool SwapIntoSlot1
    {
        get => SelectedLayout?.SwapIntoSlot1 ?? false;
        set
        {
            // Setting the same value does nothing, so it does not count as an edit.
            if (SelectedLayout is null || SelectedLayout.SwapIntoSlot1 == value) return;
            SelectedLayout.SwapIntoSlot1 = value;
            Raise(nameof(SwapIntoSlot1));
            MarkEdited();
        }
    }

    /// <summary>The label for the primary slot.</summary>
    public string PrimaryLabel => T("Lay2_Primary", "Primary");

    /// <summary>
    /// How many regions a preset or a new layout produces.
    /// </summary>
    public string PresetSlotsText
    {
        get => _presetSlotsText;
        set => Set(ref _presetSlotsText, value ?? "");
    }

    /// <summary>The slot under edit, numbered the way the runtime will number it.</summary>
    public int SelectedSlotNumber => SelectedLayout is not null && SelectedSlot is not null
        ? SelectedLayout.Slots.IndexOf(SelectedSlot) + 1 : 0;

    public bool IsSlotSelected => SelectedSlotNumber > 0;

    /// <summary>Slot position and size, in whole percentages.</summary>
    public string SlotXText
    {
        get => Pct(SelectedSlot?.X);
        set => SetSlot(value, (s, v) => s.X = v);
    }

    /// <summary>Screen-relative Y position, in whole percentages.</summary>
    public string SlotYText
    {
        get => Pct(SelectedSlot?.Y);
        set => SetSlot(value, (s, v) => s.Y = v);
    }

    /// <summary>Screen-relative width, in whole percentages.</summary>
    public string SlotWText
    {
        get => Pct(SelectedSlot?.Width);
        // A typed 0 leaves a 1% wide region rather than an empty one.
        set => SetSlot(value, (s, v) => s.Width = System.Math.Max(0.01, v));
    }

    /// <summary>Screen-relative height, in whole percentages.</summary>
    public string SlotHText
    {
        get => Pct(SelectedSlot?.Height);
        set => SetSlot(value, (s, v) => s.Height = System.Math.Max(0.01, v));
    }

    /// <summary>
    /// One decimal at most, in the invariant culture: 0.3333 shows as "33.3".
    /// </summary>
    private static string Pct(double? v) => v is null ? "" : (v.Value * 100).ToString("0.#", CultureInfo.InvariantCulture);

    private void SetSlot(string text, System.Action<LayoutSlot, double> apply)
    {
        var s = SelectedSlot;
        if (s is null) return;
        // Text that does not parse leaves the slot unchanged, but the readouts are still re-raised
        // so the box shows the stored value again. Input is clamped to 0..100 percent, so "150"
        // becomes 1.0 and "-5" becomes 0.
        if (double.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            apply(s, System.Math.Clamp(v, 0, 100) / 100.0);
        RaiseSlotTexts();
        MarkEdited();
    }

    /// <summary>
    /// Re-emits the slot readouts and asks the schematic to redraw.
    /// </summary>
    private void RaiseSlotTexts()
    {
        Raise(nameof(SlotXText));
        Raise(nameof(SlotYText));
        Raise(nameof(SlotWText));
        Raise(nameof(SlotHText));
        DiagramChanged?.Invoke();
    }

    private void SyncEditor()
    {
        // The first sync of a layout takes its baseline; edits are discarded on leaving, so the
        // state on entry matches what was saved.
        if (SelectedLayout is not null && !ReferenceEquals(_savedFor, SelectedLayout)) Remember(SelectedLayout);

        // Stop watching the old slot before watching the new one.
        if (_watchedSlot is not null) _watchedSlot.PropertyChanged -= OnWatchedSlot;
        _watchedSlot = SelectedSlot;
        if (_watchedSlot is not null) _watchedSlot.PropertyChanged += OnWatchedSlot;

        _syncing = true;
        try
        {
            var screens = _screens();
            // Screen 0 means all screens and is kept. A number no attached monitor has falls back
            // to the first screen, or 1 when none is reported; only the picker changes, never the
            // layout's Screen.
            var want = SelectedLayout?.Screen ?? 1;
            if (want != 0 && screens.All(x => x.Number != want))
                want = screens.FirstOrDefault()?.Number ?? 1;

            ScreenOptions.Clear();
            foreach (var s in screens)
                ScreenOptions.Add(new ScreenOption(s.Number,
                    T("Lay2_ScreenFmt", "{0} ({1} x {2})", s.Number, s.Width, s.Height),
                    s.Number == want));
            if (screens.Count > 1)
                ScreenOptions.Add(new ScreenOption(0, T("Lay2_AllScreens", "All screens"), want == 0));
            // Assigned to the field, not the property, because the setter would write the screen
            // back into the layout and mark it edited. When no option is flagged, for example "all
            // screens" on a single monitor, this is null.
            _selectedScreen = ScreenOptions.FirstOrDefault(o => o.IsSelected);

            // Re-take the name only when the layout itself changed, or when the box holds
            // nothing — clicking a slot must not wipe half-typed text — and remember whose
            // name that is, because a null layout and an empty box both leave the gate true.
            if (!ReferenceEquals(_editFor, SelectedLayout) || SelectedLayout is null || EditName.Length == 0)
            {
                EditName = SelectedLayout?.Name ?? "";
                _editFor = SelectedLayout;
            }
        }
        finally { _syncing = false; }

        Raise(nameof(SelectedScreen));
        Raise(nameof(SwapIntoSlot1));
        Raise(nameof(ScreenAspect));
        Raise(nameof(SelectedSlotNumber));
        Raise(nameof(IsSlotSelected));

        SlotChips.Clear();
        if (SelectedLayout is not null)
            for (var i = 0; i < SelectedLayout.Slots.Count; i++)
                SlotChips.Add(new SlotChip(SelectedLayout.Slots[i], i + 1, ReferenceEquals(SelectedLayout.Slots[i], SelectedSlot)));

        UsedBy = UsedByText();

        // Once for the sequence rather than per readout, so one edit is one notification.
        RaiseSlotTexts();

        TwoScreensCmd?.RaiseCanExecuteChanged();
        SaveCmd?.RaiseCanExecuteChanged();
        DeleteCmd?.RaiseCanExecuteChanged();
        ApplyRunningCmd?.RaiseCanExecuteChanged();
        PrimaryLargeCmd?.RaiseCanExecuteChanged();
        GridCmd?.RaiseCanExecuteChanged();
    }

    /// <summary>Refreshes the readouts and the schematic when the watched slot changes.</summary>
    private void OnWatchedSlot(object? _, PropertyChangedEventArgs e) => RaiseSlotTexts();

    private string UsedByText()
    {
        if (SelectedLayout is null) return "";
        var used = _teams.Teams
            .Where(t => string.Equals(t.LayoutName, SelectedLayout.Name, StringComparison.OrdinalIgnoreCase))
            .Select(t => t.Name).ToList();
        return used.Count == 0
            ? T("Lay2_UsedByNone", "No squad uses this layout yet.")
            : T("Lay2_UsedByFmt", "Used by {0}.", string.Join(", ", used));
    }

    private int PresetSlots()
    {
        // Accepts 1 to 64; 0 is returned as the failure value, with the reason put in Status.
        if (int.TryParse(PresetSlotsText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 64)
            return n;
        Status = T("Lay2_SlotsRange", "Slots must be a whole number from 1 to 64.");
        return 0;
    }

    private void NewDraft()
    {
        var count = PresetSlots();
        // An invalid count still creates a layout, with 6 regions.
        if (count == 0) count = 6;

        var baseName = T("Lay2_NewName", "New layout");
        var name = baseName;
        // Picks the first free name: "New layout", then "New layout 2", "New layout 3" and so on.
        for (var n = 2; _layouts.FindLayout(name) is not null; n++) name = $"{baseName} {n}";

        var layout = LayoutPresetGenerator.PrimaryLarge(count, name);
        // The layout joins the list only after the store accepts it.
        if (_layouts.AddLayout(layout))
        {
            Layouts.Add(layout);
            SelectedLayout = layout;
            Status = T("Lay2_SavedFmt", "Saved '{0}'.", layout.Name);
        }
        else Status = T("Lay_AddFailed", "Add failed.");
    }

    private async Task ApplyPresetAsync(int which)
    {
        var l = SelectedLayout;
        if (l is null) return;
        var n = PresetSlots();
        if (n == 0) return;

        var screens = _screens();
        if (which == PresetTwoScreens && screens.Count < 2)
        { Status = T("Lay2_NeedTwoScreens", "Two screens needs two monitors."); return; }

        // Two screens spans all monitors; any monitor-bound preset needs a concrete screen.
        var screen = which == PresetTwoScreens ? 0 : l.Screen == 0 ? 1 : l.Screen;

        // Taken after the screen correction, so Grid is sized for the monitor the layout will act
        // on.
        var wa = ScreenCatalog.WorkAreaFor(screens, screen);
        var generated = which switch
        {
            PresetPrimaryLarge => LayoutPresetGenerator.PrimaryLarge(n, l.Name),
            PresetGrid         => LayoutPresetGenerator.Grid(n, wa.Width, wa.Height, l.Name),
            _                  => LayoutPresetGenerator.TwoScreens(n, screens, l.Name),
        };

        // Confirm before replacing regions the user placed.
        var overwrites = l.Slots.Count > 0 && TakeSnap(generated).Slots != TakeSnap(l).Slots;
        if (overwrites && !await _dialogs.ConfirmAsync(
                T("Lay2_PresetConfirmTitleQ", "Replace the regions of '{0}'?", l.Name),
                T("Lay2_PresetConfirmFmt", "All {0} regions are replaced with the preset. Your own placement is lost.", l.Slots.Count),
                T("Lay2_PresetConfirmAccept", "Replace regions"),
                T("Common_Cancel", "Cancel"),
                ConfirmKind.FarReaching)) return;

        // Deselects first, so no chip or watcher keeps pointing at a slot the copy replaces.
        SelectedSlot = null;
        l.Screen = screen;
        LayoutPresetGenerator.CopySlots(generated, l);
        SyncRows();
        SyncEditor();
        MarkEdited();
        Status = T("Lay2_PresetAppliedFmt", "'{0}' now has {1} slots.", l.Name, l.Slots.Count);
    }

    private bool Save()
    {
        var l = SelectedLayout;
        if (l is null) return false;

        var name = EditName.Trim();
        if (name.Length == 0) { Status = T("Lay2_NameBlank", "Give the layout a name."); return false; }
        if (!string.Equals(name, l.Name, StringComparison.Ordinal))
        {
            var old = l.Name;
            var clash = _layouts.FindLayout(name);
            // If the lookup finds this same layout, the rename goes ahead.
            if (clash is not null && !ReferenceEquals(clash, l))
            { Status = T("Lay_NameExists", "A layout with that name already exists."); return false; }
            // Teams are retargeted only when the store accepted the rename.
            if (_layouts.RenameLayout(old, name)) RetargetTeams(old, name);
        }

        _layouts.Save();
        // The new baseline is taken after writing, so IsDirty turns false.
        Remember(l);
        SyncRows();
        SyncEditor();
        Status = T("Lay2_SavedFmt", "Saved '{0}'.", l.Name);
        return true;
    }

    private async Task ApplyRunningAsync()
    {
        var l = SelectedLayout;
        if (l is null) return;
        // Saving first makes the arranger act on the stored layout; a blank or clashing name stops
        // the apply.
        if (!Save()) return;

        if (_arranger is null)
        {
            Status = T("Lay_Unavailable", "Applying layouts to running windows is unavailable in this host (no window mover or live session list was supplied).");
            return;
        }

        // The arranger runs off the UI thread; its summary is posted back before it touches
        // Status.
        var summary = await Task.Run(() => _arranger.ApplyLayout(l));
        _ui.Post(() => Status = summary);
    }

    // ----------------------------------------------------------- slot dragging ---
    // A gesture's anchor: where the slot was and where the pointer was when it began. Each
    // move is applied against that anchor, so the end of a move needs nothing from the
    // pointer path.

    private (LayoutSlot slot, SlotGrab grip, double x, double y, double w, double h, double px, double py)? _drag;

    /// <summary>A press on the working area.</summary>
    public void PointerDown(double nx, double ny)
    {
        var l = SelectedLayout;
        if (l is null) return;
        var (slot, grip) = SlotDragMath.HitTest(l, nx, ny);
        // A press on empty canvas starts no gesture.
        if (slot is null) { _drag = null; return; }
        SelectedSlot = slot;
        // Anchors the slot's starting box and the press point together.
        _drag = (slot, grip, slot.X, slot.Y, slot.Width, slot.Height, nx, ny);
    }

    /// <summary>A pointer motion while a gesture is open.</summary>
    /// <remarks>Everything the gesture needs comes from the anchor and the two readings.</remarks>
    public void PointerMove(double nx, double ny)
    {
        if (_drag is not { } d) return;
        // Offsets are measured from the press, not the last move: pressing at x 0.20 and moving to
        // 0.35 applies 0.15 to the starting box.
        SlotDragMath.Apply(d.slot, d.grip, d.x, d.y, d.w, d.h, nx - d.px, ny - d.py);
    }

    /// <summary>A release: ends the gesture.</summary>
    public void PointerUp()
    {
        _drag = null;
        // Marks the layout edited even after a press on empty canvas; IsDirty still compares
        // snapshots, so no false change shows.
        MarkEdited();
    }

    /// <summary>A layout's screen, swap flag and every slot's place, for comparing against what was saved.</summary>
    private sealed record Snap(int Screen, bool Swap, string Slots);
}
