using VALNOTRA.Desktop.Health;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// Maps shared <see cref="HealthFixKind"/> roles to this host's async actions.
/// An empty member leaves the corresponding finding without an action button;
/// <see cref="For"/> hands back null for an unmapped kind.
/// </summary>
public sealed class HealthFixes
{
    public Func<Task>? PickGame { get; set; }
    public Func<Task>? OpenCharacters { get; set; }
    public Func<Task>? OpenDetails { get; set; }

    /// <summary>
    /// An unmapped kind and a member left null both give null, and the caller then shows no button.
    /// </summary>
    public Func<Task>? For(HealthFixKind k) => k switch
    {
        HealthFixKind.PickGame => PickGame,
        HealthFixKind.OpenCharacters => OpenCharacters,
        _ => null
    };
}
