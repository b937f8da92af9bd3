/*
 * Gives the nested XBrush type an explicit empty parameterless constructor.
 */
namespace VALNOTRA.Desktop.Pages;

public partial class NotificationsPage : ContentPage
{
    private sealed partial class Painting
    {
        internal sealed partial class XBrush
        {
            /// <summary>
            /// Callable only inside NotificationsPage, because the enclosing Painting class is
            /// private.
            /// </summary>
            public XBrush() { }
        }
    }
}
