/*
 * Severity of a dialog alert, rising from Info up to Error.
 */
namespace VALNOTRA.Desktop.Dialogs;

public enum AlertLevel
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Error = 3,
}
