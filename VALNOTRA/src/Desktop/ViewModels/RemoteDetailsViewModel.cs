namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// One roster squad of the live remote snapshot.
/// </summary>
/// <param name="Name">The squad's display name.</param>
/// <param name="CountText">The member-count label.</param>
/// <param name="Machine">The owning machine's label.</param>
/// <param name="Members">Member names.</param>
public sealed record RemoteSquadRow(
    string Name,
    string CountText,
    string Machine,
    IReadOnlyList<string> Members);

/// <summary>
/// One roster character of the live remote snapshot.
/// </summary>
/// <param name="Name">The character's display name.</param>
/// <param name="Machine">The owning machine's label.</param>
public sealed record RemoteCharacterRow(string Name, string Machine);
