using System.Collections.ObjectModel;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// Team squads: named, ordered sets of characters launched together through the shared queue
/// (<see cref="LaunchFlow"/> + <see cref="TeamLauncher"/>). Selection and simple fields for the
/// view to bind, commands for the add/remove/rename/duplicate, member, layout and launch actions.
/// </summary>
public sealed class TeamsViewModel : ObservableBase
{
    private readonly TeamStore _teams;
    private readonly AccountStore _accounts;
    private readonly IDialogService _dialogs;
    private readonly LaunchFlow _launch;
    private readonly LayoutStore _layouts;
    private readonly Func<string, string>? _text;
    private Team? _selectedTeam;
    private TeamMember? _selectedMember;

    // The "no character" choice applies to accounts WITHOUT characters: such a member is
    // stored with an empty CharacterName (account-only launch). MemberChoices builds one of
    // these per characterless account; the display and the persisted CharacterName differ.
    private string NoCharacterText => T("Teams_NoCharacterChoice", "(no character)");

    // Label of the "no window layout" choice in the squad's layout picker; picking it stores null.
    private string NoLayoutText => T("Teams_NoLayoutChoice", "None");

    /// <summary>The squads listed in the <see cref="TeamStore"/>.</summary>
    public ObservableCollection<Team> Teams { get; } = new();

    /// <summary>Blocking launch issues for the selected squad, filled by <see cref="RecheckReadiness"/>.</summary>
    public ObservableCollection<TeamLaunchIssue> ReadinessBlockers { get; } = new();

    /// <summary>Non-blocking launch issues for the selected squad, filled by <see cref="RecheckReadiness"/>.
    /// Warnings never disable <see cref="LaunchTeamCmd"/>.</summary>
    public ObservableCollection<TeamLaunchIssue> ReadinessWarnings { get; } = new();

    public TeamsViewModel(TeamStore teams, AccountStore accounts, IDialogService dialogs,
        LaunchFlow launch, LayoutStore layouts, Func<string, string>? text = null)
    {
        _teams = teams;
        _accounts = accounts;
        _dialogs = dialogs;
        _launch = launch;
        _layouts = layouts;
        _text = text;

        AddTeamCmd = new Cmd(AddTeamAsync);
        RemoveTeamCmd = new Cmd(RemoveTeamAsync, () => SelectedTeam is not null);
        DuplicateTeamCmd = new Cmd(DuplicateTeamAsync, () => SelectedTeam is not null);
        RenameTeamCmd = new Cmd(RenameTeamAsync, () => SelectedTeam is not null);
        AddMemberCmd = new Cmd(AddMemberAsync, () => SelectedTeam is not null);
        RemoveMemberCmd = new Cmd(RemoveMemberAsync, () => SelectedTeam is not null && SelectedMember is not null);
        MoveUpCmd = new Cmd(() => Move(-1), () => SelectedTeam is not null && SelectedMember is not null);
        MoveDownCmd = new Cmd(() => Move(1), () => SelectedTeam is not null && SelectedMember is not null);
        SetLayoutCmd = new Cmd(SetLayoutAsync, () => SelectedTeam is not null);
        // Only the selection and IsBusy gate the launch; blockers shown in ReadinessBlockers are
        // not part of this predicate. IsBusy lives on LaunchFlow, so the handler below re-raises
        // this command when it changes.
        LaunchTeamCmd = new Cmd(LaunchAsync, () => SelectedTeam is not null && !_launch.IsBusy);

        _launch.PropertyChanged += (_, e) =>
        {
            // The launch command is the only one refreshed here, because only its predicate reads
            // IsBusy.
            if (e.PropertyName == nameof(LaunchFlow.IsBusy)) LaunchTeamCmd.RaiseCanExecuteChanged();
        };

        // Runs after every command is created, because the SelectedTeam setter it may reach calls
        // RefreshCmds on all of them.
        RefreshTeams();
    }

    /// <summary>The shared launch queue's rows.</summary>
    public ObservableCollection<LaunchRow> LaunchRows => _launch.Rows;

    /// <summary>
    /// The shared <see cref="Services.LaunchFlow"/> itself, exposed so the detail pane can
    /// bind the same status-line controls to the same instance the Launch page uses.
    /// </summary>
    public LaunchFlow Launch => _launch;

    /// <summary>Currently-selected squad in the list.</summary>
    /// <remarks>Setting it resets the member selection, raises
    /// <see cref="IsTeamSelected"/> and the layout properties, refreshes the commands and
    /// re-checks the selected squad's readiness (<see cref="RecheckReadiness"/>).</remarks>
    public Team? SelectedTeam
    {
        get => _selectedTeam;
        set
        {
            if (Set(ref _selectedTeam, value))
            {
                // The member row belongs to the previous squad. Clearing it keeps Remove/Move from
                // pairing that member with the new squad's name.
                SelectedMember = null;
                Raise(nameof(IsTeamSelected));
                RaiseLayout();
                RefreshCmds();
                RecheckReadiness();
            }
        }
    }

    /// <summary>Number of <see cref="ReadinessBlockers"/> entries.</summary>
    public int BlockerCount => ReadinessBlockers.Count;

    /// <summary>Number of <see cref="ReadinessWarnings"/> entries.</summary>
    public int WarningCount => ReadinessWarnings.Count;

    /// <summary><see cref="ReadinessBlockers"/> has entries.</summary>
    public bool HasBlockers => BlockerCount > 0;

    /// <summary><see cref="ReadinessWarnings"/> has entries.</summary>
    public bool HasWarnings => WarningCount > 0;

    /// <summary>A squad is selected and has neither blockers nor warnings.</summary>
    public bool IsReadyClean => SelectedTeam is not null && !HasBlockers && !HasWarnings;

    /// <summary>A squad is selected, has no blockers but still has warnings.</summary>
    public bool IsReadyWithWarnings => SelectedTeam is not null && !HasBlockers && HasWarnings;

    /// <summary>
    /// Populates <see cref="ReadinessBlockers"/>/<see cref="ReadinessWarnings"/> (and the
    /// derived counts/flags) for the selected squad only - nothing when no squad is selected.
    /// Sources: the plan checks from <see cref="TeamLaunchValidator"/>, the shared launch gates
    /// from <see cref="LaunchFlow.CheckLaunchGates"/>, <see cref="TeamLaunchValidator.LayoutIssue"/>
    /// and the file checks from <see cref="LaunchFlow.CheckLaunchFiles"/>; each issue is sorted
    /// by its <c>IsBlocker</c> flag.
    /// </summary>
    public void RecheckReadiness()
    {
        // Both lists are cleared first, so with no squad selected they stay empty. The counts,
        // flags and hints below are still raised.
        ReadinessBlockers.Clear();
        ReadinessWarnings.Clear();
        Team? selected = SelectedTeam;
        if (selected != null)
        {
            IReadOnlyList<TeamLaunchItem> plan = TeamLauncher.BuildPlan(selected, _accounts);
            List<TeamLaunchIssue> all = TeamLaunchValidator.Check(selected, plan);
            all.AddRange(_launch.CheckLaunchGates(plan));
            TeamLaunchIssue? layout = TeamLaunchValidator.LayoutIssue(selected,
                string.IsNullOrWhiteSpace(selected.LayoutName) ? null : _layouts.FindLayout(selected.LayoutName));
            if (layout is not null) all.Add(layout);
            all.AddRange(_launch.CheckLaunchFiles());
            foreach (TeamLaunchIssue issue in all)
                (issue.IsBlocker ? ReadinessBlockers : ReadinessWarnings).Add(issue);
        }
        Raise(nameof(BlockerCount));
        Raise(nameof(WarningCount));
        Raise(nameof(HasBlockers));
        Raise(nameof(HasWarnings));
        Raise(nameof(IsReadyClean));
        Raise(nameof(IsReadyWithWarnings));
        RaiseHints();
    }

    /// <summary>Currently-selected member row of <see cref="SelectedTeam"/>'s member list.</summary>
    public TeamMember? SelectedMember
    {
        get => _selectedMember;
        set { if (Set(ref _selectedMember, value)) { RefreshCmds(); } }
    }

    /// <summary>A team is selected (gates the team/member actions).</summary>
    public bool IsTeamSelected => SelectedTeam is not null;

    /// <summary>
    /// The window layout this squad launches with - a "Layout: {0}" display line, falling back
    /// to "Layout: none" when no squad is selected or its <c>LayoutName</c> is blank.
    /// </summary>
    public string LayoutText => HasLayout
        ? T("Teams_LayoutFmt", "Layout: {0}", SelectedLayoutName)
        : T("Teams_LayoutNone", "Layout: none");

    /// <summary>The selected squad has a window-layout name set (what <see cref="LayoutText"/> shows).</summary>
    public bool HasLayout => !string.IsNullOrWhiteSpace(SelectedTeam?.LayoutName);

    /// <summary>A squad is selected but has no window layout.</summary>
    public bool HasNoLayout => SelectedTeam is not null && !HasLayout;

    /// <summary>
    /// The selected squad's window-layout name - what <see cref="LayoutText"/> shows.
    /// Empty when no squad is selected or the squad has no layout.
    /// </summary>
    public string SelectedLayoutName => HasLayout ? SelectedTeam!.LayoutName! : "";

    private void RaiseLayout()
    {
        Raise(nameof(LayoutText));
        Raise(nameof(HasLayout));
        Raise(nameof(HasNoLayout));
        Raise(nameof(SelectedLayoutName));
    }

    private string T(string key, string english, params object[] args)
        => LocFormat.Text(_text, key, english, args);

    public Cmd AddTeamCmd { get; }
    public Cmd RemoveTeamCmd { get; }
    public Cmd DuplicateTeamCmd { get; }
    public Cmd RenameTeamCmd { get; }
    public Cmd AddMemberCmd { get; }
    public Cmd RemoveMemberCmd { get; }
    public Cmd MoveUpCmd { get; }
    public Cmd MoveDownCmd { get; }
    public Cmd SetLayoutCmd { get; }
    public Cmd LaunchTeamCmd { get; }

    /// <summary>
    /// One short "what to do next" line for the list pane: no squads yet, none selected,
    /// no characters, an empty squad, or a launch still running; empty otherwise.
    /// </summary>
    public string ActionHint
    {
        get
        {
            // The checks run in priority order and only the first match is shown. For example, an
            // empty squad during a running launch shows the empty-squad line, not the busy line.
            if (Teams.Count == 0)
                return T("Teams_HintNoTeams",
                    "No squads yet. Choose New squad to create one.");
            if (SelectedTeam is null)
                return T("Teams_HintSelectTeam",
                    "Select a squad in the list to launch, rename, duplicate or edit it.");
            if (_accounts.Accounts.Count == 0)
                return T("Teams_HintNoAccounts",
                    "No characters yet. Add a character on the Characters page, then add its characters to this squad.");
            if (SelectedTeam.Members.Count == 0)
                return T("Teams_HintEmptyTeam",
                    "This squad has no members. Choose Add member to put a character in it, then launch.");
            if (_launch.IsBusy)
                return T("Teams_HintLaunchBusy",
                    "A launch is already running. Wait for it to finish or cancel it.");
            return "";
        }
    }

    /// <summary><see cref="ActionHint"/> has content to show (the binding toggles the row's collapse from this).</summary>
    public bool HasActionHint => ActionHint.Length > 0;

    /// <summary>
    /// One short "what to do next" line for the members pane: a squad is selected, has
    /// members, but no member row is picked yet - so remove/reorder, which apply to the
    /// selected member, are disabled until one is (see
    /// <see cref="RemoveMemberCmd"/>/<see cref="MoveUpCmd"/>/<see cref="MoveDownCmd"/>);
    /// empty otherwise.
    /// </summary>
    public string MemberActionHint
    {
        get
        {
            // Empty unless a squad with at least one member is selected and no member row is
            // picked.
            if (SelectedTeam is null || SelectedMember is not null || SelectedTeam.Members.Count <= 0) return "";
            return T("Teams_HintSelectMember",
                "Select a member to remove it or change its order.");
        }
    }

    /// <summary><see cref="MemberActionHint"/> has content to show.</summary>
    public bool HasMemberActionHint => MemberActionHint.Length > 0;

    private void RaiseHints()
    {
        Raise(nameof(ActionHint)); Raise(nameof(HasActionHint));
        Raise(nameof(MemberActionHint)); Raise(nameof(HasMemberActionHint));
    }

    private void RefreshCmds()
    {
        // The hints depend on the same state as the commands, so refresh them together.
        RaiseHints();
        RemoveTeamCmd.RaiseCanExecuteChanged(); DuplicateTeamCmd.RaiseCanExecuteChanged();
        RenameTeamCmd.RaiseCanExecuteChanged(); AddMemberCmd.RaiseCanExecuteChanged();
        RemoveMemberCmd.RaiseCanExecuteChanged(); MoveUpCmd.RaiseCanExecuteChanged();
        MoveDownCmd.RaiseCanExecuteChanged(); SetLayoutCmd.RaiseCanExecuteChanged();
        LaunchTeamCmd.RaiseCanExecuteChanged();
    }

    /// <summary>Re-reads the squads from disk when the tab is shown, keeping the selection by name.</summary>
    public void Activate()
    {
        _teams.ReloadIfChanged();
        RefreshTeams();
        // The explicit recheck is needed because RefreshTeams only rechecks through the
        // SelectedTeam setter, and that does nothing when the same instance is reselected.
        // Accounts, files or launch gates may still have changed since the tab was last shown.
        RecheckReadiness();
    }

    private void RefreshTeams()
    {
        // The name is captured before the list is cleared, because it is the only key used to find
        // the squad again afterwards.
        string? sel = SelectedTeam?.Name;
        Teams.Clear();
        foreach (Team t in _teams.Teams) Teams.Add(t);
        // Selection is carried over by name, compared case-insensitively, because the reload may
        // hand out new Team instances. If no squad with that name survives, the selection becomes
        // null. If the same instance is found, the setter sees no change and does not recheck
        // readiness.
        SelectedTeam = sel is null ? null : Teams.FirstOrDefault(t => string.Equals(t.Name, sel, StringComparison.OrdinalIgnoreCase));
    }

    private async Task AddTeamAsync()
    {
        FormResult? r = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = T("Teams_NewTeamTitle", "New squad"),
            Fields = new[] { new FormField { Key = "name", Label = T("Teams_TeamNameLabel", "Squad name"), Required = true } },
            Validate = TeamNameClash,
            AcceptText = T("Common_Create", "Create"),
            CancelText = T("Common_Cancel", "Cancel"),
        });
        if (r is null) return;
        // The name is trimmed the same way TeamNameClash trims it, so the clash check tests the
        // name that is actually stored.
        Team team = new() { Name = r.Get("name").Trim() };
        if (_teams.AddTeam(team)) { Teams.Add(team); SelectedTeam = team; }
        else await _dialogs.AlertAsync(T("Teams_NewTeamTitle", "New squad"), T("Teams_AddFailed", "Add failed."), AlertLevel.Error);
    }

    /// <summary><see cref="FormRequest.Validate"/> check against the live squad list: the name is already taken.</summary>
    private string? TeamNameClash(FormResult r)
        => _teams.FindTeam(r.Get("name").Trim()) is null
            ? null
            : T("Teams_NameExists", "A squad with that name already exists.");

    private async Task RenameTeamAsync()
    {
        Team? t = SelectedTeam;
        if (t is null) return;

        string title = T("Teams_RenameTitle", "Rename squad");
        FormResult? r = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = title,
            Message = T("Teams_RenameMessageFmt", "Rename '{0}'. Its members, order and window layout are kept.", t.Name),
            Fields = new[] { new FormField { Key = "name", Label = T("Teams_TeamNameLabel", "Squad name"), Value = t.Name, Required = true } },
            Validate = r =>
            {
                Team? taken = _teams.FindTeam(r.Get("name").Trim());
                // Renaming to its own name (capitalization change, or unchanged) isn't a clash
                // for the SAME squad - only a different squad holding it is.
                return taken is not null && !ReferenceEquals(taken, t)
                    ? T("Teams_NameExists", "A squad with that name already exists.")
                    : null;
            },
            AcceptText = T("Teams_RenameAccept", "Rename"),
            CancelText = T("Common_Cancel", "Cancel"),
        });
        if (r is null) return;

        string oldName = t.Name, newName = r.Get("name").Trim();
        // Ordinal comparison, so a capitalization-only change still goes to RenameTeam. An
        // identical name returns without saving or alerting.
        if (string.Equals(oldName, newName, StringComparison.Ordinal)) return;
        if (!_teams.RenameTeam(oldName, newName))
        {
            await _dialogs.AlertAsync(title, T("Teams_RenameFailed", "Rename failed."), AlertLevel.Error);
            return;
        }
        // SelectedTeam still points at the same, now-renamed Team instance, so refresh
        // everything that shows it.
        RaiseLayout();
        RefreshCmds();
        RecheckReadiness();
        await _dialogs.AlertAsync(title,
            T("Teams_RenamedFmt", "Renamed '{0}' to '{1}'.", oldName, t.Name), AlertLevel.Success);
    }

    public async Task DuplicateTeamAsync()
    {
        Team? t = SelectedTeam;
        if (t is null) return;

        string title = T("Teams_DuplicateTitle", "Duplicate squad");
        // Suggests a free "{0} copy" / "{0} copy {1}" name for the duplicate.
        string suggested = _teams.SuggestCopyName(t.Name,
            T("Teams_CopyNameFmt", "{0} copy"),
            T("Teams_CopyNameNumberedFmt", "{0} copy {1}"));
        FormResult? r = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = title,
            Message = T("Teams_DuplicateMessageFmt", "Copies the {0} member(s) of '{1}' (same order) and its window layout to a new squad. The original is not changed.", t.Members.Count, t.Name),
            Fields = new[] { new FormField { Key = "name", Label = T("Teams_TeamNameLabel", "Squad name"), Value = suggested, Required = true } },
            Validate = TeamNameClash,
            AcceptText = T("Teams_DuplicateAccept", "Duplicate"),
            CancelText = T("Common_Cancel", "Cancel"),
        });
        if (r is null) return;

        Team? dup = _teams.DuplicateTeam(t.Name, r.Get("name"));
        if (dup is null)
        {
            await _dialogs.AlertAsync(title, T("Teams_DuplicateFailed", "Duplicate failed."), AlertLevel.Error);
            return;
        }
        // The copy is added to the list before it is selected, so the selection points at a listed
        // item and the setter's readiness check covers the new squad.
        Teams.Add(dup);
        SelectedTeam = dup;
        await _dialogs.AlertAsync(title,
            T("Teams_DuplicatedFmt", "Created '{0}' from '{1}' ({2} member(s)).", dup.Name, t.Name, dup.Members.Count),
            AlertLevel.Success);
    }

    private async Task RemoveTeamAsync()
    {
        Team? t = SelectedTeam;
        if (t is null) return;
        string title = T("Teams_DeleteTitle", "Delete squad");
        if (!await SharedQuestions.ConfirmDeleteSquadAsync(_dialogs, (k, e) => T(k, e), t.Name)) return;
        // Setting the selection to null also clears the member, the readiness lists and the layout
        // text through the setter.
        if (_teams.RemoveTeam(t.Name)) { Teams.Remove(t); SelectedTeam = null; }
        else await _dialogs.AlertAsync(title, T("Teams_RemoveFailed", "Remove failed."), AlertLevel.Error);
    }

    /// <summary>
    /// Display names for the member picker. Every character gets a row that launches just
    /// that character; a character-LESS account gets one <see cref="NoCharacterText"/> row
    /// instead, meaning "launch the account only". The <see cref="TeamMember.CharacterName"/>
    /// stored for that choice is "" (account-only), NOT this display string - see
    /// <see cref="AddMemberAsync"/>.
    /// </summary>
    public IReadOnlyList<string> MemberChoices() => MemberChoiceEntries().Select(c => c.Display).ToList();

    /// <summary>
    /// Same choices as <see cref="MemberChoices"/>, plus each one's underlying account and
    /// character name.
    /// </summary>
    public IReadOnlyList<MemberChoice> MemberChoiceEntries()
    {
        string none = NoCharacterText;
        // Each character gives one row shown as "account / character". An account with no
        // characters gives a single row with CharacterName "". For example, account A with
        // characters X and Y gives "A / X" and "A / Y", while an empty account B gives "B / " plus
        // the no-character label.
        return _accounts.Accounts.SelectMany(a => a.Characters.Count > 0
            ? a.Characters.Select(c => new MemberChoice(a.Name + " / " + c.Name, a.Name, c.Name))
            : new[] { new MemberChoice(a.Name + " / " + none, a.Name, "") }).ToList();
    }

    /// <summary>
    /// Display string + underlying names for one dialog choice - see
    /// <see cref="MemberChoiceEntries"/>.
    /// </summary>
    public sealed record MemberChoice(string Display, string AccountName, string CharacterName);

    private async Task AddMemberAsync()
    {
        Team? t = SelectedTeam;
        if (t is null) return;
        // No entries: the chooser would show an empty, unpickable list - say where to fix it
        // instead.
        IReadOnlyList<MemberChoice> entries = MemberChoiceEntries();
        var names = entries.Select(c => c.Display).ToList();
        string title = T("Teams_AddMemberTitle", "Add member");
        // Characterless accounts still produce a row, so this list is empty only when there are no
        // accounts at all.
        if (names.Count == 0)
        {
            await _dialogs.AlertAsync(title,
                T("Teams_NoAccountsYet", "No characters yet - add one on the Characters page first."), AlertLevel.Warning);
            return;
        }
        FormResult? r = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = T("Teams_AddMemberToFmt", "Add member to '{0}'", t.Name),
            Fields = new[] { new FormField { Key = "who", Label = T("Teams_AccountCharacterLabel", "Character"), Kind = FormFieldKind.Choice, Options = names, Value = names[0], Required = true } },
            AcceptText = T("Common_Add", "Add"),
            CancelText = T("Common_Cancel", "Cancel"),
        });
        if (r is null) return;
        string pick = r.Get("who");
        // The pick is resolved by exact ordinal match on the display string, taking the first hit.
        // An unmatched pick adds nothing.
        MemberChoice? chosen = entries.FirstOrDefault(c => string.Equals(c.Display, pick, StringComparison.Ordinal));
        if (chosen is null) return;
        // A characterless account is stored with CharacterName "" (account-only), NOT the
        // display string.
        TeamMember m = new() { AccountName = chosen.AccountName, CharacterName = chosen.CharacterName };
        if (!_teams.AddMember(t.Name, m))
            await _dialogs.AlertAsync(title, T("Teams_AddMemberFailed", "Add member failed."), AlertLevel.Error);
        // Readiness is rechecked whether or not AddMember succeeded.
        RecheckReadiness();
    }

    private async Task RemoveMemberAsync()
    {
        Team? t = SelectedTeam;
        TeamMember? m = SelectedMember;
        if (t is null || m is null) return;
        string title = T("Teams_RemoveMemberTitle", "Remove member");
        if (!await _dialogs.ConfirmAsync(
                T("Teams_RemoveMemberTitleQ", "Remove '{0}' from the squad '{1}'?", m.CharacterName, t.Name),
                T("Teams_RemoveMemberConfirmFmt", "The character itself is not deleted."),
                T("Teams_RemoveMemberAccept", "Remove member"), T("Common_Cancel", "Cancel"), ConfirmKind.FarReaching)) return;
        // The member selection is dropped only when the store actually removed the member.
        // Readiness is rechecked either way.
        if (_teams.RemoveMember(t.Name, m)) SelectedMember = null;
        else await _dialogs.AlertAsync(title, T("Teams_RemoveFailed", "Remove failed."), AlertLevel.Error);
        RecheckReadiness();
    }

    private void Move(int delta)
    {
        if (SelectedTeam is null || SelectedMember is null) return;
        // Readiness is rechecked because member order is the region order of the window layout, so
        // reordering can change layout issues.
        _teams.MoveMember(SelectedTeam.Name, SelectedMember, delta);
        RecheckReadiness();
    }

    /// <summary>The saved window layouts store.</summary>
    public LayoutStore Layouts => _layouts;

    /// <summary>
    /// The squad's window-layout picker choices: "None" first, then the quick grids, then
    /// every saved layout whose name isn't listed yet (compared case-insensitively).
    /// </summary>
    public IReadOnlyList<LayoutChoice> LayoutChoiceEntries()
    {
        // "None" comes first and stores null. Later names are deduplicated against every display
        // label case-insensitively, so a saved layout whose name equals a quick grid's or the
        // "None" label, ignoring case, is not offered.
        var entries = new List<LayoutChoice> { new(NoLayoutText, null) };
        // Quick grids first, then any saved named layouts not already listed.
        foreach (string n in TeamLayoutCatalog.QuickGrids.Select(g => g.Name).Concat(_layouts.Layouts.Select(l => l.Name)))
        {
            // Blank names are skipped so the picker never shows an empty label.
            if (string.IsNullOrWhiteSpace(n)) continue;
            if (!entries.Any(e => string.Equals(e.Display, n, StringComparison.OrdinalIgnoreCase)))
                entries.Add(new LayoutChoice(n, n));
        }
        return entries;
    }

    /// <summary>Display names of <see cref="LayoutChoiceEntries"/>.</summary>
    public IReadOnlyList<string> LayoutChoices() => LayoutChoiceEntries().Select(c => c.Display).ToList();

    /// <summary>One combobox label plus what picking it stores.</summary>
    /// <param name="LayoutName">Null for the "None" choice - a squad with no window layout at all.</param>
    public sealed record LayoutChoice(string Display, string? LayoutName);

    private async Task SetLayoutAsync()
    {
        Team? t = SelectedTeam;
        if (t is null) return;

        IReadOnlyList<LayoutChoice> entries = LayoutChoiceEntries();
        var labels = entries.Select(c => c.Display).ToList();
        // Matching skips the "None" entry (its LayoutName is null). It falls back to entries[0]
        // when the squad has no layout or its layout name is no longer listed.
        string current = (entries.FirstOrDefault(c => c.LayoutName is not null
            && string.Equals(c.LayoutName, t.LayoutName, StringComparison.OrdinalIgnoreCase)) ?? entries[0]).Display;

        string pickTitle = T("Teams_LayoutTitleFmt", "Window layout for '{0}'", t.Name);
        FormResult? result = await _dialogs.ShowFormAsync(new FormRequest
        {
            Title = pickTitle,
            Message = T("Teams_LayoutMessage", "How the launched windows are arranged on screen (member order = region order). Pick a quick grid or any layout you built on the Layouts page."),
            Fields = new[] { new FormField { Key = "layout", Label = T("Teams_LayoutLabel", "Layout"), Kind = FormFieldKind.Choice, Options = labels, Value = current, Required = true } },
            AcceptText = T("Common_Save", "Save"),
            CancelText = T("Common_Cancel", "Cancel"),
        });
        if (result is null) return;

        LayoutChoice? pickedChoice = entries.FirstOrDefault(c => string.Equals(c.Display, result.Get("layout"), StringComparison.Ordinal));
        // A label that is not in the entries leaves the squad unchanged and nothing is saved.
        if (pickedChoice is null) return;
        string? layoutName = pickedChoice.LayoutName;
        if (layoutName is null)
        {
            t.LayoutName = null;
        }
        else
        {
            TeamLayoutCatalog.QuickGrid? grid = TeamLayoutCatalog.QuickGrids.FirstOrDefault(g => string.Equals(g.Name, layoutName, StringComparison.OrdinalIgnoreCase));
            // A quick grid is routed through EnsureQuickGrid, so the squad points at a layout that
            // exists in the store. Other names are looked up as saved layouts.
            SavedLayout? saved = grid is not null ? TeamLayoutCatalog.EnsureQuickGrid(_layouts, grid) : _layouts.FindLayout(layoutName);
            // The found layout's own name is stored, keeping its capitalization. If no layout
            // comes back, the picked name is stored as it is.
            t.LayoutName = saved?.Name ?? layoutName;
        }
        // LayoutName was set directly on the Team instance, so the store has to be saved
        // explicitly.
        _teams.Save();
        RaiseLayout();
        RecheckReadiness();
    }

    /// <summary>
    /// Hands the selected squad to the shared <see cref="LaunchFlow"/> queue, then re-checks
    /// its readiness.
    /// </summary>
    private async Task LaunchAsync()
    {
        if (SelectedTeam is null) return;
        await _launch.LaunchTeamAsync(SelectedTeam);
        // Readiness is rechecked after the launch call returns, since launch gates and files may
        // have changed.
        RecheckReadiness();
    }
}
