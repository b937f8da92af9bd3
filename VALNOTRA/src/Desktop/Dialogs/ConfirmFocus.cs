/*
 * Accept or Cancel as the focused choice of a confirmation.
 */
namespace VALNOTRA.Desktop.Dialogs;

public enum ConfirmFocus
{
    Accept = 0,
    Cancel = 1,
}
