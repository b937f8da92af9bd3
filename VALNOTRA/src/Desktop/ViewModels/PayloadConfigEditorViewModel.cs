using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>One flag in the editor list: its check state bound to its file's presence
/// in the payload folder. OWNED BY <see cref="PayloadConfigEditorViewModel"/> - the
/// editor sets <see cref="Error"/> / calls <see cref="Sync"/> (a row never writes the
/// flag file itself).</summary>
public sealed class PayloadFlagRow : ObservableBase
{
    private readonly PayloadConfigEditorViewModel _owner;
    private bool _isEnabled;
    private string _error = "";

    internal PayloadFlagRow(PayloadConfigEditorViewModel owner, PayloadFlagsService.FlagInfo info)
    {
        _owner = owner;
        Info = info;
    }

    public PayloadFlagsService.FlagInfo Info { get; }
    public string DisplayName => Info.NameText(_owner.Lookup);
    public string FileName => Info.FileName;
    public string Description => Info.DescriptionText(_owner.Lookup);
    public string Category => Info.CategoryText(_owner.Lookup);
    public FlagHazard Hazard => Info.Hazard;
    /// <summary>
    /// An unverified file location alone marks a row risky, even with FlagHazard.None.
    /// </summary>
    public bool IsRisky => Info.Hazard != FlagHazard.None || Info.LocationUnverified;

    /// <summary>Second-line text: file name, env twin, live/next-launch.</summary>
    public string DetailText =>
        Info.FileName
        + (Info.EnvVar is null ? "" : _owner.T("Flags_EnvFmt", "   (or env {0})", Info.EnvVar))
        + (Info.AppliesLive ? _owner.T("Flags_AppliesLive", "   - applies to RUNNING sessions", Array.Empty<object>())
                            : _owner.T("Flags_NextLaunch", "   - next launch", Array.Empty<object>()));

    /// <summary>All cautions joined for the warning tooltip (hazard + location).</summary>
    public string HazardText
    {
        get
        {
            var hazard = Info.Hazard switch
            {
                FlagHazard.DisconnectsSession => _owner.T("Flags_HazardDisconnects", "Disconnects the session from this app (no control server).", Array.Empty<object>()),
                FlagHazard.Risky => _owner.T("Flags_HazardRisky", "Changes a safety default - asks before setting.", Array.Empty<object>()),
                _ => "",
            };
            // {0} is filled with Info.EnvVar.
            const string unverifiedEnglish =
                "UNVERIFIED: the payload looks for this file in its runtime base folder, which may "
                + "not be the payload folder - the file may have no effect; the env var ({0}) is "
                + "the reliable switch.";
            var location = Info.LocationUnverified
                ? _owner.T("Flags_Unverified", unverifiedEnglish, Info.EnvVar)
                : "";
            // Empty parts are dropped, so a flag with no hazard and a verified location gives "",
            // and one caution alone has no stray space.
            return string.Join(" ", new[] { hazard, location }.Where(s => s.Length > 0));
        }
    }

    /// <summary>
    /// The two-way bound state; the owner handles the write (confirm/create/remove).
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // A binding that echoes the current value must not start a second write.
            if (_isEnabled == value) return;
            _isEnabled = value;
            Raise(nameof(IsEnabled));
            // Fire-and-forget on purpose: the box flips and raises first, and ToggleAsync later
            // snaps it back to what is on disk through Sync, which never re-enters this setter, so
            // no write loops.
            _ = _owner.ToggleAsync(this, value);
        }
    }

    public string Error
    {
        get => _error;
        // Null becomes "", and HasError is raised only when the text actually changes.
        internal set { if (Set(ref _error, value ?? "")) Raise(nameof(HasError)); }
    }

    public bool HasError => !string.IsNullOrEmpty(Error);

    /// <summary>Reflect on-disk truth WITHOUT triggering a write (refresh / failed ops).</summary>
    internal void Sync(bool onDisk)
    {
        // Writes only the field and the change event, bypassing IsEnabled's setter, so reflecting
        // disk state never triggers ToggleAsync.
        if (_isEnabled == onDisk) return;
        _isEnabled = onDisk;
        Raise(nameof(IsEnabled));
    }
}

/// <summary>
/// The session dialog's "Payload configuration" panel: a checklist over the payload
/// build's runtime flag/config files - filterable, with each toggle bound to its file
/// in <c>&lt;launcher&gt;\payload</c>, a refresh, and a confirmed
/// delete-all-and-use-defaults reset (resetting REMOVES the files, which is how the
/// payload documents "no file = safe default"). Every user-visible string is localizable.
/// </summary>
public sealed class PayloadConfigEditorViewModel : ObservableBase
{
    private readonly PayloadFlagsService _flags;
    private readonly Func<string> _payloadDir;
    private readonly IDialogService _dialogs;
    /// <summary>Per-app text source (nullable -> built-in English).</summary>
    private readonly Func<string, string>? _text;

    /// <summary>The forwarder text helper, so every caller of this type stays unchanged.</summary>
    internal string T(string key, string english, params object[] args)
        => LocFormat.Text(_text, key, english, args);
    private readonly List<PayloadFlagRow> _all = new();
    private string? _selectedUnknown;
    private string _filter = "";
    private string _summary = "";

    public ObservableCollection<PayloadFlagRow> Rows { get; } = new();

    /// <summary>
    /// On-disk flag files NO known flag claims - LIVE, with delete management
    /// (<see cref="DeleteUnknownCmd"/>). Observable, so deleting one updates the list
    /// immediately.
    /// </summary>
    public ObservableCollection<string> UnknownFiles { get; } = new();
    public bool HasUnknownFiles => UnknownFiles.Count > 0;

    /// <summary>The unknown-files list's current selection (delete target source).</summary>
    public string? SelectedUnknown
    {
        get => _selectedUnknown;
        set { if (Set(ref _selectedUnknown, value)) DeleteUnknownCmd.RaiseCanExecuteChanged(); }
    }

    /// <summary>Search/filter over name, file, category, description.</summary>
    public string Filter
    {
        get => _filter;
        set { if (Set(ref _filter, value ?? "")) ApplyFilter(); }
    }

    /// <summary>Live count + the names of set flags, with the hazard count.</summary>
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public string PayloadDir => _payloadDir();

    /// <summary>The per-app text source, for row-level <c>NameText</c>/<c>DescriptionText</c> lookups.</summary>
    internal Func<string, string>? Lookup => _text;

    public Cmd RefreshCmd { get; }
    public Cmd ResetToDefaultsCmd { get; }
    public Cmd DeleteUnknownCmd { get; }

    /// <summary>
    /// <paramref name="scope"/> (optional) limits the editor to a subset of
    /// <see cref="PayloadFlagsService.Known"/>; unmatched on-disk files still land in
    /// <see cref="UnknownFiles"/>.
    /// </summary>
    public PayloadConfigEditorViewModel(PayloadFlagsService flags, Func<string> payloadDir,
                                        IDialogService dialogs, Func<PayloadFlagsService.FlagInfo, bool>? scope = null,
                                        Func<string, string>? text = null)
    {
        _text = text;
        _flags = flags;
        _payloadDir = payloadDir;
        _dialogs = dialogs;

        foreach (var info in PayloadFlagsService.Known)
        {
            // Flags outside the scope get no row, but their files still appear under UnknownFiles
            // only if no known flag claims them.
            if (scope != null && !scope(info)) continue;
            _all.Add(new PayloadFlagRow(this, info));
        }

        RefreshCmd = new Cmd(Refresh);
        ResetToDefaultsCmd = new Cmd(ResetToDefaultsAsync);
        DeleteUnknownCmd = new Cmd(DeleteUnknownAsync, () => SelectedUnknown != null);

        // Runs last, once every row and command exists, so the editor opens showing the folder's
        // current state.
        Refresh();
    }

    /// <summary>
    /// Re-read the payload folder and show its true state - reload after an external
    /// change. No-op-safe.
    /// </summary>
    public void Refresh()
    {
        var dir = PayloadDir;
        foreach (var row in _all)
        {
            row.Sync(_flags.IsSet(dir, row.FileName));
            // A refresh clears stale per-row errors, since the state has just been re-read from
            // disk.
            row.Error = "";
        }

        // Unknown files are reconciled in place rather than cleared and rebuilt.
        VALNOTRA.Desktop.Mvvm.CollectionSync.Reconcile(UnknownFiles, _flags.UnknownFlags(dir), string.Equals);
        // A selection that vanished from disk is dropped, which disables DeleteUnknownCmd.
        if (SelectedUnknown != null && !UnknownFiles.Contains(SelectedUnknown))
            SelectedUnknown = null;   // cmd-state raise lives in the setter
        Raise(nameof(HasUnknownFiles));
        Raise(nameof(PayloadDir));
        ApplyFilter();
        RaiseSummary();
    }

    /// <summary>The toggle entry point (row callback): writes the file or deletes it.</summary>
    public async Task ToggleAsync(PayloadFlagRow row, bool enable)
    {
        ArgumentNullException.ThrowIfNull(row);
        var dir = PayloadDir;

        // Only enabling a Risky flag that is not already on disk asks first; DisconnectsSession
        // flags, removals and re-sets of an existing file go straight through.
        var confirm = enable && row.Hazard == FlagHazard.Risky && !_flags.IsSet(dir, row.FileName);
        if (confirm && !await _dialogs.ConfirmAsync(
                T("Flags_SetTitleFmt", "Set the flag '{0}'?", row.DisplayName),
                T("Flags_SetConfirmFmt", "{0}\n\nThis creates the file {1}.", row.Description, row.FileName),
                T("Flags_SetAccept", "Set flag", Array.Empty<object>()),
                T("Common_Cancel", "Cancel", Array.Empty<object>()),
                ConfirmKind.FarReaching))
        {
            // A confirm only happens when the file was absent, so false is the on-disk state here.
            row.Sync(false);   // user cancelled: snap back to the on-disk truth
            return;
        }

        try
        {
            _flags.SetFlag(dir, row.FileName, enable, _text);
            row.Error = "";
        }
        catch (Exception ex)
        {
            row.Error = enable
                ? T("Flags_CouldNotCreateFmt", "Could not create {0}: {1}", row.FileName, ex.Message)
                : T("Flags_CouldNotRemoveFmt", "Could not remove {0}: {1}", row.FileName, ex.Message);
        }
        // Re-read disk after success or failure alike, so a failed create or remove leaves the
        // checkbox showing the real file state next to the error text.
        row.Sync(_flags.IsSet(dir, row.FileName));
        RaiseSummary();
    }

    /// <summary>
    /// Delete every known set flag AND every unknown file (listed in the confirm)
    /// after a confirm - "no file" is how the payload documents the safe default.
    /// </summary>
    private async Task ResetToDefaultsAsync()
    {
        var dir = PayloadDir;
        // The list is built before the confirm so the dialog names exactly the files that will be
        // deleted; unknown files are included.
        var set = _all.Where(r => _flags.IsSet(dir, r.FileName)).Select(r => r.FileName)
            .Concat(_flags.UnknownFlags(dir))
            .ToList();
        // Nothing to remove: report it and skip the confirm.
        if (set.Count == 0)
        {
            await _dialogs.AlertAsync(
                T("Flags_Title", "Payload flags", Array.Empty<object>()),
                T("Flags_NoneSet", "No flag files are set - already at the defaults.", Array.Empty<object>()),
                AlertLevel.Info);
            return;
        }

        if (!await _dialogs.ConfirmAsync(
                T("Flags_ResetTitleQ", "Reset all payload flags?", Array.Empty<object>()),
                T("Flags_ResetConfirmFmt", "This deletes {0} flag files from the payload folder:\n\n{1}\n\nThe next launch uses the production defaults.",
                  set.Count, string.Join("\n", set)),
                T("Flags_ResetAccept", "Reset flags", Array.Empty<object>()),
                T("Common_Cancel", "Cancel", Array.Empty<object>()),
                ConfirmKind.FarReaching))
        {
            return;
        }

        var failures = new List<string>();
        // Each file is attempted on its own; one failure is recorded and the rest are still
        // removed.
        foreach (var name in set)
        {
            try { _flags.SetFlag(dir, name, false, _text); }
            catch (Exception ex) { failures.Add(T("Common_NameDetailFmt", "{0}: {1}", name, ex.Message)); }
        }
        // Refresh before the failure alert so the list already shows what survived while the alert
        // is open.
        Refresh();
        if (failures.Count > 0)
        {
            await _dialogs.AlertAsync(
                T("Flags_Title", "Payload flags", Array.Empty<object>()),
                T("Flags_CouldNotRemoveSome", "Some flag files could not be removed:\n{0}", string.Join("\n", failures)),
                AlertLevel.Error);
        }
    }

    /// <summary>
    /// Delete ONE unrecognised flag file after a confirm.
    /// </summary>
    private async Task DeleteUnknownAsync()
    {
        // The name is captured before the await, so a selection change during the confirm does not
        // change which file is deleted.
        if (SelectedUnknown is not { } name) return;
        if (!await _dialogs.ConfirmAsync(
                T("Flags_DeleteFileTitleQ", "Delete the flag file '{0}'?", name),
                T("Flags_DeleteFileConfirmFmt", "No payload code reads it.", Array.Empty<object>()),
                T("Flags_DeleteFileAccept", "Delete flag file", Array.Empty<object>()),
                T("Common_Cancel", "Cancel", Array.Empty<object>()),
                ConfirmKind.FarReaching))
        {
            return;
        }
        try { _flags.SetFlag(PayloadDir, name, false, _text); }
        catch (Exception ex)
        {
            await _dialogs.AlertAsync(
                T("Flags_DeleteFileTitle", "Delete flag file", Array.Empty<object>()),
                T("Flags_CouldNotDeleteFmt", "Could not delete {0}: {1}", name, ex.Message),
                AlertLevel.Error);
        }
        // Runs after a failed delete too, so the list reflects what is really on disk.
        Refresh();
    }

    private void ApplyFilter()
    {
        var filter = _filter.Trim();

        var visible = new List<PayloadFlagRow>();
        foreach (var row in _all)
        {
            // An empty or whitespace-only filter shows every row. Both the localized name and
            // Info.DisplayName are matched, so the untranslated name still finds a row.
            if (filter.Length == 0
                || row.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || row.Info.DisplayName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || row.FileName.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || row.Category.Contains(filter, StringComparison.OrdinalIgnoreCase)
                || row.Description.Contains(filter, StringComparison.OrdinalIgnoreCase))
            {
                visible.Add(row);
            }
        }
        // Rows are unique instances, so reference equality is enough; reconciling keeps the
        // existing items in place instead of rebuilding the collection.
        VALNOTRA.Desktop.Mvvm.CollectionSync.Reconcile(Rows, visible, object.ReferenceEquals);
    }

    private void RaiseSummary()
    {
        // Counts row state, which Sync keeps equal to disk. For example, three set flags with one
        // DisconnectsSession give "3 flag(s) set: A, B, C (1 disconnect the session from this
        // app)."
        var set = _all.Where(r => r.IsEnabled).ToList();
        var disconnects = set.Count(r => r.Hazard == FlagHazard.DisconnectsSession);
        var names = string.Join(
            T("Health_BadgeSeparator", ", ", Array.Empty<object>()),
            set.Select(r => r.DisplayName));
        Summary = set.Count == 0
            ? T("Flags_SummaryNone", "No flags set - the next launch uses the production defaults.", Array.Empty<object>())
            : disconnects > 0
                ? T("Flags_SummarySetDisconnectFmt", "{0} flag(s) set: {1} ({2} disconnect the session from this app).", set.Count, names, disconnects)
                : T("Flags_SummarySetFmt", "{0} flag(s) set: {1}.", set.Count, names);
    }
}
