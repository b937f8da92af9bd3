using VALNOTRA.Bradetro.Relay;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>One saved layout in the layouts list; equal rows keep their object on refresh.</summary>
public sealed record LayoutRow(SavedLayout Layout, string Name, string Detail);

/// <summary>One screen in the layout editor's picker; the radio button writes IsSelected back.</summary>
public sealed class ScreenOption : ObservableBase
{
    private bool _isSelected;

    public ScreenOption(int number, string display, bool isSelected)
    {
        Number = number;
        Display = display;
        _isSelected = isSelected;
    }

    /// <summary>The screen number; 0 is "all screens".</summary>
    public int Number { get; }
    public string Display { get; }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
}

/// <summary>One slot of the selected layout, numbered from 1.</summary>
public sealed record SlotChip(LayoutSlot Slot, int Number, bool IsSelected);

/// <summary>One member name on a squad row, coloured by its role.</summary>
public sealed record SquadChip(string Text, ChipKind Kind);

/// <summary>One character on the launch page's quick-start list.</summary>
public sealed record CharacterRow(string AccountName, string CharacterName, string Detail);

/// <summary>One squad on the launch page; ticking FormGroup writes the squad and saves it.</summary>
public sealed class SquadRow : ObservableBase
{
    private readonly Action<SquadRow> _save;

    public SquadRow(Team team, string countText, IReadOnlyList<SquadChip> chips, string formGroupLabel, Action<SquadRow> save)
    {
        Team = team;
        CountText = countText;
        Chips = chips;
        FormGroupLabel = formGroupLabel;
        _save = save;
    }

    public Team Team { get; }
    public string Name => Team.Name;
    public string CountText { get; }
    public IReadOnlyList<SquadChip> Chips { get; }
    public string FormGroupLabel { get; }

    public bool FormGroup
    {
        get => Team.FormGroup;
        set
        {
            if (Team.FormGroup == value) return;
            Team.FormGroup = value;
            Raise();
            _save(this);
        }
    }

    /// <summary>Same squad object showing the same texts and chips.</summary>
    public bool SameAs(SquadRow other) =>
        ReferenceEquals(Team, other.Team) && Name == other.Name && CountText == other.CountText
        && FormGroupLabel == other.FormGroupLabel && FormGroup == other.FormGroup && Chips.SequenceEqual(other.Chips);
}

/// <summary>One running client on the launch page.</summary>
public sealed record RunningRow(RosterEntry Entry, string Name, bool IsPrimary, string Status, ChipKind StatusKind,
    string Link, string Zone, bool IsLinked)
{
    public bool SameAs(RunningRow other) => Equals(other);
}

/// <summary>One running character in the squad-link table.</summary>
public sealed class LinkRow
{
    public LinkRow(string name) => Name = name;

    public string Name { get; }
    public bool IsPrimary { get; set; }
    /// <summary>The client's own report of its link; null when it sent none.</summary>
    public RelayLinkState? ClientLink { get; set; }
    /// <summary>One of LinkingViewModel's State* ids, untranslated.</summary>
    public string StateId { get; set; } = "";
    public string State { get; set; } = "";
    public string Since { get; set; } = "";
    public string Problem { get; set; } = "";
    public bool IsLinked => StateId == LinkingViewModel.StateLinked;
    public bool Linked => IsLinked;
    public string LinkLabel => State;
    /// <summary>The link cell's own switch (LinkingPage): the relay links every running client itself and
    /// nothing links or unlinks one row, so the switch stays hidden.</summary>
    public bool IsToggleLinkable => false;
    public string LinkButtonText => LinkLabel;
    public System.Windows.Input.ICommand? ToggleLinkCmd => null;
}
