/*
 * Fix a health item offers: none, picking a game, or opening characters.
 */
namespace VALNOTRA.Desktop.Health;

public enum HealthFixKind
{
    None = 0,
    PickGame = 1,
    OpenCharacters = 2,
}
