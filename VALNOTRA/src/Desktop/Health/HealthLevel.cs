/*
 * Health severity levels, ordered from Ok through Warn to Bad.
 */
namespace VALNOTRA.Desktop.Health;

public enum HealthLevel
{
    Ok = 0,
    Warn = 1,
    Bad = 2,
}
