/*
 * Session states, ordered from Unknown and Dead up to InWorld and Populated.
 */
namespace VALNOTRA.Desktop.Models;

public enum SessionState
{
    Unknown = 0,
    Dead = 1,
    Disconnected = 2,
    Stale = 3,
    Connected = 4,
    InWorld = 5,
    Populated = 6,
}
