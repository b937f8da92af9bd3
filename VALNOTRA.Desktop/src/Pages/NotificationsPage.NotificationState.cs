/*
 * Nests a private NotificationState class, holding an empty Entry class, inside the partial MAUI
 * NotificationsPage.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace VALNOTRA.Desktop.Pages;

[XamlFilePath("Pages\\NotificationsPage.xaml")]
public partial class NotificationsPage : ContentPage
{
    private sealed class NotificationState
    {
        internal sealed class Entry
        {
            /// <summary>
            /// Takes no arguments and does nothing, since Entry declares no fields to set.
            /// </summary>
            public Entry()
            {
            }
        }
    }
}
