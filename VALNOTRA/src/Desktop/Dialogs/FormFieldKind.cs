/*
 * Input kinds a dialog form field can take, from text to toggle.
 */
namespace VALNOTRA.Desktop.Dialogs;

public enum FormFieldKind
{
    Text = 0,
    Password = 1,
    Choice = 2,
    MultiChoice = 3,
    Toggle = 4,
}
