/*
 * Confirmation kinds: Normal, or FarReaching for confirmations with wider effect.
 */
namespace VALNOTRA.Desktop.Dialogs;

public enum ConfirmKind
{
    Normal = 0,
    FarReaching = 1,
}
