namespace VALNOTRA.Desktop.Services;

/// <summary>Outcome of one UI-requested operation: whether it succeeded, and its status text.</summary>
public sealed record OpResult(bool Ok, string Text);
