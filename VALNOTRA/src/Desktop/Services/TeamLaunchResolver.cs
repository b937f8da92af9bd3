using VALNOTRA.Desktop.Models;
using VALNOTRA.MultiBox.Windows;

// Data shapes for launching a team: the resolved members, each client's outcome, and the overall
// result.
namespace VALNOTRA.Desktop.Services
{
    /// <summary>One resolved member of a team launch.</summary>
    public sealed class TeamLaunchItem
    {
        /// <summary>Position of this item among the resolved items.</summary>
        public int Index { get; init; }
        /// <summary>
        /// When false, the account warning is shown regardless of CharacterKnown.
        /// </summary>
        public bool AccountResolved { get; init; }
        public bool CharacterKnown { get; init; }
        /// <summary>
        /// Either a plain password or a stored blob counts. True does not mean the blob could be
        /// decrypted; see PasswordDecryptFailed.
        /// </summary>
        public bool HasPassword => !string.IsNullOrEmpty(PasswordBlob) || !string.IsNullOrEmpty(Password);
        /// <summary>A stored password exists but could not be decrypted for this Windows user.</summary>
        public bool PasswordDecryptFailed { get; init; }
        public string? Warning => WarningText(null);
        /// <summary>Localizable form of <see cref="Warning"/>. Pass null for the English
        /// default.</summary>
        public string? WarningText(Func<string, string>? text)
        {
            // The warning is null only when the account is resolved and the character is known.
            if (AccountResolved)
                return CharacterKnown ? null : VALNOTRA.Desktop.Localization.LocFormat.Text(text, "Launch_ItemCharNotFoundFmt", "name '{0}' not found under character '{1}'", CharacterName, AccountLabel);
            // The unresolved case names only AccountLabel, since no character lookup was possible.
            return VALNOTRA.Desktop.Localization.LocFormat.Text(text, "Launch_ItemAccountNotFoundFmt", "character '{0}' not found", AccountLabel);
        }

        public TeamMember Member { get; init; } = new TeamMember();
        public string AccountLabel { get; init; } = "";
        public string CharacterName { get; init; } = "";
        public string StationLogin { get; init; } = "";
        public string Server { get; init; } = "";
        public IReadOnlyList<LoginCharacter> LoginCharacters { get; init; } = System.Array.Empty<LoginCharacter>();
        public string Password { get; init; } = "";
        public string PasswordBlob { get; init; } = "";
    }

    /// <summary>One client's outcome.</summary>
    public sealed class TeamMemberLaunchResult
    {
        public bool Success { get; init; }
        public int Pid { get; init; }
        public TeamLaunchItem Item { get; init; } = new TeamLaunchItem();
        /// <summary>The launcher's reason on failure ("" on success).</summary>
        public string Message { get; init; } = "";
    }

    /// <summary>Everything a launch produced.</summary>
    public sealed class TeamLaunchOutcome
    {
        /// <summary>Number of results that succeeded.</summary>
        public int Launched => Results.Count(r => r.Success);
        /// <summary>Number of results that did not succeed.</summary>
        public int Failed => Results.Count(r => !r.Success);
        /// <summary>
        /// Empty by default, so an outcome with no results reports 0 launched and 0 failed.
        /// </summary>
        public IReadOnlyList<TeamMemberLaunchResult> Results { get; init; } = System.Array.Empty<TeamMemberLaunchResult>();
        /// <summary>Window placements of the started clients, paired with each client's process so a
        /// saved window layout applies to the process that was started rather than to any window of
        /// the game already on screen.</summary>
        public IReadOnlyList<VALNOTRA.MultiBox.Windows.WindowPlacement> Placements { get; init; } = System.Array.Empty<VALNOTRA.MultiBox.Windows.WindowPlacement>();
        public string Summary { get; init; } = "";
    }
}
