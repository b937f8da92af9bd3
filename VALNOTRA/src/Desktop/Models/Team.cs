using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace VALNOTRA.Desktop.Models;

/// <summary>
/// One member of a team preset: an account and the character it logs in with.
/// </summary>
public sealed class TeamMember : ObservableModel
{
    /// <summary>Account (player) this character logs in with.</summary>
    public string AccountName { get => _accountName; set => SetProperty(ref _accountName, value ?? ""); }
    /// <summary>In-game character name.</summary>
    public string CharacterName { get => _characterName; set => SetProperty(ref _characterName, value ?? ""); }

    public override string ToString() => $"{AccountName} / {CharacterName}";

    private string _accountName = "";
    private string _characterName = "";
}

/// <summary>
/// A named preset of character members (account + character name pairs), filled into the
/// character slots by position.
/// </summary>
public sealed class Team : ObservableModel
{
    /// <summary>Display name of the team.</summary>
    public string Name { get => _name; set => SetProperty(ref _name, value ?? ""); }

    public ObservableCollection<TeamMember> Members { get; } = new();
    /// <summary>Layout template name to use for windows of this launch; null or empty leaves them where they open.</summary>
    public string? LayoutName { get; set; }

    public bool StartCombatOnOthers { get; set; }

    public bool FollowPrimary { get; set; }

    public bool FormGroup { get; set; }

    public System.Collections.Generic.List<string> PinnedCommands { get; set; }

    /// <summary>The member matching <see cref="PrimaryCharacterName"/> and <see cref="PrimaryAccountName"/>, or null when no primary is set or none matches.</summary>
    public TeamMember? PrimaryMember
    {
        get
        {
            if (string.IsNullOrWhiteSpace(PrimaryCharacterName)) return null;
            return Members.FirstOrDefault(m => IsPrimaryMember(m));
        }
    }

    /// <summary><see cref="PrimaryMember"/> when set, otherwise the first member; null only when the team is empty.</summary>
    public TeamMember? EffectivePrimary => PrimaryMember ?? Members.FirstOrDefault();

    public bool IsEffectivePrimary(TeamMember m) => ReferenceEquals(EffectivePrimary, m);

    public bool IsPrimaryMember(TeamMember m) =>
        !string.IsNullOrWhiteSpace(PrimaryCharacterName)
        && string.Equals(m.CharacterName, PrimaryCharacterName, StringComparison.OrdinalIgnoreCase)
        // The account must match too, since the same character name can exist on several accounts.
        && string.Equals(m.AccountName, PrimaryAccountName ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>Each member's slot index paired with its character name, in <see cref="Members"/> order.</summary>
    public (int Slot, string Character)[] ToSlots()
    {
        var result = new (int, string)[Members.Count];
        for (int i = 0; i < Members.Count; i++)
            result[i] = (i, Members[i].CharacterName ?? "");
        return result;
    }

    public override string ToString() => $"{Name} ({Members.Count} members)";

    private string _name = "";

    /// <summary>Per-team toggle, on by default.</summary>
    public bool ArrangeOnLaunch { get; set; } = true;

    /// <summary>Character name of the chosen primary member.</summary>
    public string? PrimaryCharacterName { get; set; }

    /// <summary>Account that owns <see cref="PrimaryCharacterName"/>.</summary>
    public string? PrimaryAccountName { get; set; }
}
