/*
 * Backs the page that edits one squad. Load finds a team in TeamStore, copies its members into
 * EditMember rows and its options into bindable properties, builds the layout choices, and stores
 * a signature string as the clean baseline. The member commands (add, remove, reorder, make
 * primary) change only the rows. Nothing reaches the store until SaveAsync writes every field back
 * onto the Team and calls Save, restoring the previous values if anything throws. Cancel, Delete
 * and a successful Save navigate with "..". The shared TeamsViewModel supplies the layout catalog,
 * the member choices and duplication.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// One row in the edit list. Number is the 1-based position written by Renumber, and IsPrimary
/// drives both the primary badge and its inverse.
/// </summary>
public sealed class EditMember : ObservableBase
{
    int _number;
    bool _isPrimary;

    public EditMember(string accountName, string characterName, string detail)
    {
        AccountName = accountName;
        CharacterName = characterName;
        Detail = detail;
    }

    public string AccountName { get; }
    public string CharacterName { get; }
    public string Detail { get; }

    public int Number
    {
        get => _number;
        set => Set(ref _number, value);
    }

    public bool IsPrimary
    {
        get => _isPrimary;
        set
        {
            // IsNotPrimary has no backing field of its own, so it is raised only when Set reports
            // that IsPrimary actually changed.
            if (Set(ref _isPrimary, value))
                Raise(nameof(IsNotPrimary));
        }
    }

    public bool IsNotPrimary => !_isPrimary;
}

/// <summary>
/// One selectable layout choice. Key is "primary", "grid", "leave" or "saved:" followed by a layout
/// name, and Glyph switches between a filled and a hollow circle as IsSelected changes.
/// </summary>
public sealed class LayoutOption : ObservableBase
{
    bool _selected;

    public LayoutOption(string key, string display)
    {
        Key = key;
        Display = display;
    }

    public string Key { get; }
    public string Display { get; }

    public bool IsSelected
    {
        get => _selected;
        set
        {
            if (Set(ref _selected, value)) Raise(nameof(Glyph));
        }
    }

    public string Glyph => _selected ? "●" : "○";
}

/// <summary>Create/edit a squad: single text name, member list,
/// primary-window designation, four live launch toggles, and a real "No
/// members — add one" add flow. Loaded on demand via <see cref="Load"/>.</summary>
public sealed class SquadEditViewModel : ObservableBase
{
    readonly TeamStore _teams;
    readonly AccountStore _accounts;
    readonly IDialogService _dialogs;
    readonly TeamsViewModel _choices;
    readonly IPrimaryAnnouncer _announcer;
    /// <summary>
    /// When _navigate is null, Go completes without navigating anywhere.
    /// </summary>
    readonly System.Func<string, Task>? _navigate;
    readonly System.Func<string, string>? _text;
    string T(string key, string english, params object[] args)
        => LocFormat.Text(_text, key, english, args);
    Team? _team;
    string _name = "";
    bool _combat;
    bool _follow;
    bool _group;
    /// <summary>
    /// The arrange toggle defaults to on until Load copies the team's own value.
    /// </summary>
    bool _arrange = true;
    /// <summary>
    /// Holds the Signature taken at the end of Load or after a successful save, and IsDirty
    /// compares the current form against it.
    /// </summary>
    string _baseline = "";
    /// <summary>
    /// Set in Load only for a generated, memberless draft and cleared after a successful save;
    /// CancelAsync uses it to decide whether to delete the draft.
    /// </summary>
    bool _loadedEmptyNew;

    public ObservableCollection<EditMember> Members { get; } = new();
    public ObservableCollection<LayoutOption> LayoutOptions { get; } = new();
    public ObservableCollection<LayoutOption> SavedLayouts { get; } = new();
    /// <summary>
    /// These three stay null until LoadLayoutOptions first runs for a found team.
    /// </summary>
    public LayoutOption PrimaryLayout { get; private set; } = null!;
    public LayoutOption GridLayout { get; private set; } = null!;
    public LayoutOption LeaveLayout { get; private set; } = null!;
    /// <summary>
    /// Adding to SavedLayouts does not refresh this value on its own, so LoadLayoutOptions raises
    /// it by hand.
    /// </summary>
    public bool HasSavedLayouts => SavedLayouts.Count > 0;

    public string SquadName { get => _name; set => Set(ref _name, value ?? ""); }
    public bool StartCombatOnOthers { get => _combat; set => Set(ref _combat, value); }
    public bool FollowPrimary { get => _follow; set => Set(ref _follow, value); }
    public bool FormGroup { get => _group; set => Set(ref _group, value); }
    public bool ArrangeOnLaunch { get => _arrange; set => Set(ref _arrange, value); }
    public bool IsLoaded => _team is not null;
    public bool HasMembers => Members.Count > 0;
    public bool HasNoMembers => Members.Count == 0;
    public Cmd SaveCmd { get; }
    public Cmd CancelCmd { get; }
    public Cmd DeleteCmd { get; }
    public Cmd DuplicateCmd { get; }

    /// <summary>The shared readiness surface, bound directly into the launch
    /// layout so the preflight card does not have to be shuttled through the
    /// host layout's Tag.</summary>
    public TeamsViewModel Readiness => _choices;
    public Cmd AddCharacterCmd { get; }
    public Cmd RemoveCmd { get; }
    public Cmd MakePrimaryCmd { get; }
    public Cmd MoveUpCmd { get; }
    public Cmd MoveDownCmd { get; }
    public Cmd SelectLayoutCmd { get; }

    void SelectLayout(LayoutOption o)
    {
        // Keeps the choice single-select: every option is cleared except o, and if o is not in the
        // list, all options end up cleared.
        foreach (var x in LayoutOptions) x.IsSelected = ReferenceEquals(x, o);
    }

    /// <summary>
    /// Rebuilds the choices from scratch: the three presets come first, then catalog layouts whose
    /// names are not preset names, then the team's current layout if the catalog lacks it. For
    /// example, a current layout "Raid" that is missing from the catalog is appended as
    /// "saved:Raid" and selected.
    /// </summary>
    void LoadLayoutOptions(string? current)
    {
        LayoutOptions.Clear();
        var primary = new LayoutOption("primary", T("SquadEdit_LayoutPrimaryLarge", "Primary large"));
        var grid = new LayoutOption("grid", T("SquadEdit_LayoutGrid", "Grid"));
        var leave = new LayoutOption("leave", T("SquadEdit_LayoutLeave", "Leave as is"));
        LayoutOptions.Add(primary);
        LayoutOptions.Add(grid);
        LayoutOptions.Add(leave);
        var saved = _choices.Layouts.Layouts.Select(l => l.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n) && !TeamLayoutCatalog.IsPrimaryLargeName(n) && !TeamLayoutCatalog.IsGridName(n))
            .ToList();
        if (!string.IsNullOrWhiteSpace(current)
            && !TeamLayoutCatalog.IsPrimaryLargeName(current) && !TeamLayoutCatalog.IsGridName(current)
            && !saved.Contains(current, StringComparer.OrdinalIgnoreCase))
        {
            saved.Add(current);
        }
        foreach (var n in saved)
            LayoutOptions.Add(new LayoutOption("saved:" + n, n));
        // Blank selects "leave" and preset names select their preset. Any other name is guaranteed
        // to be in saved, because of the case-insensitive add above, so both First calls find a
        // match.
        var selected = string.IsNullOrWhiteSpace(current) ? leave
            : TeamLayoutCatalog.IsPrimaryLargeName(current) ? primary
            : TeamLayoutCatalog.IsGridName(current) ? grid
            : LayoutOptions.First(o => o.Key == "saved:" + saved.First(n =>
                string.Equals(n, current, System.StringComparison.OrdinalIgnoreCase)));
        PrimaryLayout = primary;
        GridLayout = grid;
        LeaveLayout = leave;
        SavedLayouts.Clear();
        // Skip(3) relies on the three presets having been added first.
        foreach (var o in LayoutOptions.Skip(3)) SavedLayouts.Add(o);
        Raise(nameof(PrimaryLayout));
        Raise(nameof(GridLayout));
        Raise(nameof(LeaveLayout));
        Raise(nameof(HasSavedLayouts));
        SelectLayout(selected);
    }

    public SquadEditViewModel(TeamStore teams, AccountStore accounts, IDialogService dialogs,
        TeamsViewModel choices, IPrimaryAnnouncer announcer, System.Func<string, string>? text = null,
        System.Func<string, Task>? navigate = null)
    {
        _teams = teams;
        _accounts = accounts;
        _dialogs = dialogs;
        _choices = choices;
        _announcer = announcer;
        _text = text;
        _navigate = navigate;
        // These commands are enabled only once a team is loaded, and Load raises CanExecuteChanged
        // for them. The row commands ignore any parameter that is not of the expected type.
        SaveCmd = new Cmd(SaveAsync, () => _team is not null);
        CancelCmd = new Cmd(CancelAsync);
        DeleteCmd = new Cmd(DeleteAsync, () => _team is not null);
        DuplicateCmd = new Cmd(DuplicateAsync, () => _team is not null);
        AddCharacterCmd = new Cmd(AddAsync, () => _team is not null);
        RemoveCmd = new Cmd(p => { if (p is EditMember m) Remove(m); });
        MakePrimaryCmd = new Cmd(p => { if (p is EditMember m) MakePrimary(m); });
        MoveUpCmd = new Cmd(p => { if (p is EditMember m) Move(m, -1); });
        MoveDownCmd = new Cmd(p => { if (p is EditMember m) Move(m, 1); });
        SelectLayoutCmd = new Cmd(p => { if (p is LayoutOption o) SelectLayout(o); });
    }

    /// <summary>Loads a team by name for editing; an empty name loads
    /// nothing.</summary>
    public void Load(string? name)
    {
        // The store is refreshed before the lookup so that FindTeam sees the latest teams.
        _teams.ReloadIfChanged();
        // A blank name or a failed lookup leaves _team null and the member list empty, so IsLoaded
        // is false and the gated commands are disabled.
        _team = string.IsNullOrWhiteSpace(name) ? null : _teams.FindTeam(name);
        Members.Clear();
        if (_team is not null)
        {
            foreach (var m in _team.Members)
                Members.Add(new EditMember(m.AccountName, m.CharacterName, DetailFor(m))
                { IsPrimary = _team.IsEffectivePrimary(m) });
            // Numbers are assigned only after all rows are added, so they follow the team's stored
            // order.
            Renumber();
            SquadName = _team.Name;
            StartCombatOnOthers = _team.StartCombatOnOthers;
            FollowPrimary = _team.FollowPrimary;
            FormGroup = _team.FormGroup;
            ArrangeOnLaunch = _team.ArrangeOnLaunch;
            // reaching the edit page with members always makes one of them
            // primary
            if (Members.Count > 0 && !Members.Any(m => m.IsPrimary))
                Members[0].IsPrimary = true;
            LoadLayoutOptions(_team.LayoutName);
        }
        // own readiness surface over the loaded team
        _choices.Activate();
        _choices.SelectedTeam = _team;
        // an empty save may only overwrite a team that was already empty when
        // opened, so completed saves are never destroyed; generated New squad
        // drafts count as empty whatever name the user has since typed
        _loadedEmptyNew = _team is not null && Members.Count == 0 && IsGeneratedNewName(_team.Name);
        // The baseline is taken after the primary fix-up and the layout selection, so those
        // defaults do not count as unsaved edits.
        _baseline = Signature();
        Raise(nameof(IsLoaded));
        Raise(nameof(HasMembers));
        Raise(nameof(HasNoMembers));
        SaveCmd.RaiseCanExecuteChanged();
        DeleteCmd.RaiseCanExecuteChanged();
        DuplicateCmd.RaiseCanExecuteChanged();
        AddCharacterCmd.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Builds a comparable snapshot such as
    /// "Alpha|True|False|False|True|grid|acc1/Hero*,acc2/Side". The name is trimmed, so
    /// whitespace-only edits do not make the form dirty, and reordering rows or moving the primary
    /// does.
    /// </summary>
    string Signature()
        => string.Join("|", SquadName.Trim(), StartCombatOnOthers, FollowPrimary, FormGroup, ArrangeOnLaunch,
            LayoutOptions.FirstOrDefault(o => o.IsSelected)?.Key ?? "",
            string.Join(",", Members.Select(m => $"{m.AccountName}/{m.CharacterName}{(m.IsPrimary ? "*" : "")}")));

    /// <summary>True when a team is loaded and the form differs from what
    /// was loaded.</summary>
    public bool IsDirty => _team is not null && Signature() != _baseline;

    /// <summary>"New squad", or "New squad" plus a number of 2 or more -
    /// "New squad 2" for a second one.</summary>
    bool IsGeneratedNewName(string name)
    {
        // The prefix is localized and compared ordinally. For example, "New squad 3" leaves "3",
        // which parses to 3 ≥ 2 and returns true, while "New squad 1" and "New squad x" return
        // false.
        var prefix = T("Teams_NewTeamTitle", "New squad");
        if (string.Equals(name, prefix, StringComparison.Ordinal)) return true;
        if (!name.StartsWith(prefix + " ", StringComparison.Ordinal)) return false;
        return int.TryParse(name[(prefix.Length + 1)..], out var n) && n >= 2;
    }

    async Task CancelAsync()
    {
        // The discard question is shown only when the form differs from its baseline; declining it
        // keeps the user on the page.
        if (IsDirty
            && !await SharedQuestions.ConfirmDiscardAsync(_dialogs,
                (k, e) => T(k, e), T("SquadEdit_DiscardMsg", "Your unsaved changes to this squad will be lost.")))
            return;
        // Cancel on a blank New squad must remove the persisted draft, or
        // every visit with no members strands one more empty "New squad" row
        // in TeamStore; a team another page has meanwhile replaced or filled,
        // and a genuinely empty team that existed before, are never touched.
        if (_loadedEmptyNew && _team is not null
            && ReferenceEquals(_teams.FindTeam(_team.Name), _team) && _team.Members.Count == 0)
        {
            try { _teams.RemoveTeam(_team.Name); }
            catch { /* best effort */ }
            // With _team cleared, IsDirty reads false from here on.
            _team = null;
        }
        await Go("..");
    }

    /// <summary>Detail line for a member's character, or empty when the
    /// account or character is not found.</summary>
    string DetailFor(TeamMember m)
    {
        // The account is matched by FindAccount and the character by case-insensitive name; if
        // either is not found, the detail is empty.
        var a = _accounts.FindAccount(m.AccountName);
        var ch = a?.Characters.FirstOrDefault(x => string.Equals(x.Name, m.CharacterName, System.StringComparison.OrdinalIgnoreCase));
        return a is not null && ch is not null ? SquadLaunchOptions.CharacterDetail(_accounts, a, ch) : "";
    }

    void Renumber()
    {
        for (var i = 0; i < Members.Count; i++) Members[i].Number = i + 1;
    }

    /// <summary>Designate exactly one primary character.</summary>
    public void MakePrimary(EditMember m)
    {
        // Exactly one row ends up primary as long as m is in the list.
        foreach (var x in Members) x.IsPrimary = ReferenceEquals(x, m);
    }

    void Remove(EditMember m)
    {
        var wasPrimary = m.IsPrimary;
        Members.Remove(m);
        // Removing the primary promotes the new first row, so a non-empty list never lacks a
        // primary.
        if (wasPrimary && Members.Count > 0) Members[0].IsPrimary = true;
        Renumber();
        Raise(nameof(HasMembers));
        Raise(nameof(HasNoMembers));
    }

    void Move(EditMember m, int delta)
    {
        var i = Members.IndexOf(m);
        var j = i + delta;
        // A row not in the list, or a move past either end, is ignored. For example, with three
        // rows, moving index 2 down gives j = 3, which is ≥ 3, so the method returns.
        if (i < 0 || j < 0 || j >= Members.Count) return;
        Members.Move(i, j);
        Renumber();
    }

    async Task AddAsync()
    {
        // members are added from the single character list, only characters
        // not already on this squad
        var all = _choices.MemberChoiceEntries();
        var title = T("Teams_AddMemberTitle", "Add member");
        // Keys are lowercased "account/character" strings, so rows already on the squad are
        // excluded case-insensitively.
        var taken = Members.Select(x => (x.AccountName + "/" + x.CharacterName).ToLowerInvariant()).ToHashSet();
        var free = all.Where(e => !taken.Contains((e.AccountName + "/" + e.CharacterName).ToLowerInvariant())).ToList();
        if (free.Count == 0)
        {
            await _dialogs.AlertAsync(title, T("Teams_NoAccountsYet", "No characters yet - add one on the Characters page first."), AlertLevel.Warning);
            return;
        }
        var r = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = T("Teams_AddMemberToFmt", "Add member to '{0}'", _name),
            Fields = new[]
            {
                new FormField { Key = "who", Label = T("Teams_AccountCharacterLabel", "Character"),
                                Kind = FormFieldKind.Choice,
                                Options = free.Select(c => c.Display).ToList(),
                                Value = free[0].Display, Required = true }
            },
            AcceptText = T("Common_Add", "Add"), CancelText = T("Common_Cancel", "Cancel")
        });
        if (r is null) return;
        // The form returns only a display string, so it is mapped back to its entry by ordinal
        // match; if two entries share a display, the first one wins.
        var pick = free.FirstOrDefault(c => string.Equals(c.Display, r.Get("who"), System.StringComparison.Ordinal));
        if (pick is null) return;
        var member = new EditMember(pick.AccountName, pick.CharacterName,
            DetailFor(new TeamMember { AccountName = pick.AccountName, CharacterName = pick.CharacterName }));
        // The first member added to an empty squad becomes primary.
        if (Members.Count == 0) member.IsPrimary = true;
        Members.Add(member);
        Renumber();
        Raise(nameof(HasMembers));
        Raise(nameof(HasNoMembers));
    }

    async Task SaveAsync()
    {
        var team = _team;
        if (team is null) return;
        // Every validation runs before any change to the team, so an early return leaves the store
        // untouched.
        var newName = _name.Trim();
        var title = T("Teams_RenameTitle", "Rename squad");
        if (newName.Length == 0)
        {
            await _dialogs.AlertAsync(title, T("Teams_NameRequired", "Squad name is required."), AlertLevel.Warning);
            return;
        }
        var dup = _teams.FindTeam(newName);
        // Finding the team itself under the new name is allowed, so saving without renaming passes
        // this check.
        if (dup is not null && !ReferenceEquals(dup, team))
        {
            await _dialogs.AlertAsync(title, T("Teams_NameExists", "A squad with that name already exists."), AlertLevel.Warning);
            return;
        }
        if (Members.Count == 0
            && !await _dialogs.ConfirmAsync(T("SquadEdit_EmptyTitleQ", "Save the squad with no members?"),
                T("SquadEdit_EmptySaveMsg", "A squad with no members cannot launch yet."),
                T("SquadEdit_EmptySaveAccept", "Save squad"), T("Common_Cancel", "Cancel")))
            return;
        // primary first, then the listed order
        var ordered = Members.OrderBy(m => m.IsPrimary ? 0 : 1).ThenBy(m => m.Number).ToList();
        var primary = ordered.FirstOrDefault(m => m.IsPrimary);
        var prevName = team.Name;
        // Snapshot for rollback. The members are copied with ToList because team.Members is
        // cleared below.
        var prevMembers = team.Members.ToList();
        var prevPrimaryAccount = team.PrimaryAccountName;
        var prevPrimaryCharacter = team.PrimaryCharacterName;
        var prevLayout = team.LayoutName;
        var prevCombat = team.StartCombatOnOthers;
        var prevFollow = team.FollowPrimary;
        var prevGroup = team.FormGroup;
        var prevArrange = team.ArrangeOnLaunch;
        try
        {
            // the layout choice the user made in this page, with the presets
            // (Primary large / Grid at the squad's current size, creating the
            // needed presets once) for the non-saved kinds
            var choice = LayoutOptions.FirstOrDefault(o => o.IsSelected)?.Key ?? "leave";
            // The preset choices resolve to a layout sized to the member count, "leave" stores no
            // layout, and a saved choice strips its "saved:" prefix to get the stored name.
            var resolvedLayout = choice switch
            {
                "primary" => TeamLayoutCatalog.EnsurePrimaryLarge(_choices.Layouts, ordered.Count).Name,
                "grid" => TeamLayoutCatalog.EnsureSizedGrid(_choices.Layouts, ordered.Count).Name,
                "leave" => null,
                _ => choice["saved:".Length..],
            };
            team.Name = newName;
            team.Members.Clear();
            // Existing TeamMember objects are reused when both names match ordinally, so any other
            // data they carry survives the save; otherwise a new member is created.
            foreach (var m in ordered)
                team.Members.Add(prevMembers.FirstOrDefault(o => o.AccountName == m.AccountName
                    && o.CharacterName == m.CharacterName) ?? new TeamMember
                { AccountName = m.AccountName, CharacterName = m.CharacterName });
            team.PrimaryAccountName = primary?.AccountName;
            team.PrimaryCharacterName = primary?.CharacterName;
            team.LayoutName = resolvedLayout;
            team.StartCombatOnOthers = StartCombatOnOthers;
            team.FollowPrimary = FollowPrimary;
            team.FormGroup = FormGroup;
            team.ArrangeOnLaunch = ArrangeOnLaunch;
            _teams.Save();
        }
        catch (Exception ex)
        {
            // Puts every field back from the snapshot taken before the try block.
            team.Name = prevName;
            team.Members.Clear();
            foreach (var m in prevMembers) team.Members.Add(m);
            team.PrimaryAccountName = prevPrimaryAccount;
            team.PrimaryCharacterName = prevPrimaryCharacter;
            team.LayoutName = prevLayout;
            team.StartCombatOnOthers = prevCombat;
            team.FollowPrimary = prevFollow;
            team.FormGroup = prevGroup;
            team.ArrangeOnLaunch = prevArrange;
            await _dialogs.AlertAsync(T("SquadEdit_SaveFailedTitle", "Save squad"),
                T("SquadEdit_SaveFailedFmt", "Could not save the squad: {0} Nothing was changed.", ex.Message), AlertLevel.Error);
            return;
        }
        // A new baseline clears IsDirty, and clearing the draft flag stops a later Cancel from
        // deleting a squad that is now saved.
        _baseline = Signature();
        _loadedEmptyNew = false;
        // The announcement receives the characters in saved order, with the primary first.
        _announcer.AnnouncePrimary(team.Name, primary?.CharacterName, ordered.Select(m => m.CharacterName).ToList());
        await Go("..");
    }

    async Task DuplicateAsync()
    {
        // Duplication is delegated to the shared TeamsViewModel. The page then switches to the
        // copy only if the selection moved to a different team.
        var team = _team;
        if (team is null) return;
        _choices.Activate();
        _choices.SelectedTeam = team;
        await _choices.DuplicateTeamAsync();
        var copy = _choices.SelectedTeam;
        if (copy is not null && !ReferenceEquals(copy, team)) Load(copy.Name);
    }

    async Task DeleteAsync()
    {
        var team = _team;
        if (team is null) return;
        if (!await SharedQuestions.ConfirmDeleteSquadAsync(_dialogs, (k, e) => T(k, e), team.Name)) return;
        // The team is removed by name after confirmation, and _team is cleared before leaving the
        // page.
        _teams.RemoveTeam(team.Name);
        _team = null;
        await Go("..");
    }

    /// <summary>
    /// Navigation is optional; without a navigator, Go returns an already completed task.
    /// </summary>
    Task Go(string route) => _navigate?.Invoke(route) ?? Task.CompletedTask;
}
