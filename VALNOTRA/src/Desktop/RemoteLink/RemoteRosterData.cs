namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>purpose: the local roster a peer sees: character names plus squads with their members. No secrets — just labels.</summary>
public sealed record RemoteRosterData(
    IReadOnlyList<string> Characters,
    IReadOnlyList<(string Name, IReadOnlyList<string> Members)> Squads);
