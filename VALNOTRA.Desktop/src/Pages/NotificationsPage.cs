/*
 * Pairs a path string with a true flag, inside nested classes of the notifications page.
 */
namespace VALNOTRA.Desktop.Pages;

public partial class NotificationsPage : global::Microsoft.Maui.Controls.ContentPage
{
    private sealed partial class XamlResources
    {
        internal sealed partial class PathEntries
        {
            private static (string, bool) Create(string path)
            {
                // The path comes back unchanged, even if null or empty, and the flag is always
                // true.
                return (path, true);
            }
        }
    }
}
