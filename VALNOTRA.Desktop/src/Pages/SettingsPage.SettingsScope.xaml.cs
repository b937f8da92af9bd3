/*
 * Declares empty types nested in SettingsPage: a private SettingsScope containing an internal
 * SettingsNode, which has only a no-argument constructor that does nothing.
 */
using Microsoft.Maui.Controls;
using Microsoft.UI.Xaml;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Mcp;

namespace VALNOTRA.Desktop.Pages;

public partial class SettingsPage : ContentPage, ITabPage
{
    private sealed class SettingsScope
    {
        internal sealed class SettingsNode
        {
            public SettingsNode()
            {
            }
        }
    }
}
