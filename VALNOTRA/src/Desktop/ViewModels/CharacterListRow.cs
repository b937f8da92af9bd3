using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>One row of the accounts-page character list: an account (no character)
/// or a character with its account and squad details.
/// </summary>
public sealed class CharacterListRow : ObservableBase
{
    private bool _selected;
    public CharacterListRow(Account account, Character? character, string name, string detail,
        string accountText, string squadsText)
    {
        Account = account;
        Character = character;
        Name = name;
        Detail = detail;
        AccountText = accountText;
        SquadsText = squadsText;
    }
    public Account Account { get; }
    /// <summary>
    /// Null marks an account row.
    /// </summary>
    public Character? Character { get; }
    /// <summary>True for a character row.</summary>
    public bool HasCharacter => Character != null;
    public string Name { get; }
    public string Detail { get; }
    public string AccountText { get; }
    public string SquadsText { get; }
    /// <summary>
    /// This is the row's only mutable state and its only change notice. SameAs below ignores it,
    /// compares Account and Character by reference (two null characters match), and compares the
    /// texts by value.
    /// </summary>
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }

    /// <summary>Same row content.</summary>
    public bool SameAs(CharacterListRow o) => ReferenceEquals(Account, o.Account)
        && ReferenceEquals(Character, o.Character) && Name == o.Name && Detail == o.Detail
        && AccountText == o.AccountText && SquadsText == o.SquadsText;
}
