namespace VALNOTRA.Desktop.Services;

/// <summary>A character registered under a login; Ambiguous when the same name sits under more than one login.</summary>
public sealed record LoginCharacter(string Name, string Server, bool Ambiguous);
