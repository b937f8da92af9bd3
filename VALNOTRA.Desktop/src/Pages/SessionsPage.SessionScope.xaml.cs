/*
 * Declares a private SessionScope class nested in SessionsPage, holding a SessionState class whose
 * only member is an empty parameterless constructor.
 */
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Maui.Layouts;
using Microsoft.UI.Windowing;
using WinRT.Interop;
using VALNOTRA.Control;
using VALNOTRA.Desktop.Controls;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.Desktop.ViewModels.Models;
using VALNOTRA.Desktop.ViewModels.Services;
namespace VALNOTRA.Desktop.Pages;

public partial class SessionsPage : ContentPage
{
    /// <summary>
    /// Because SessionScope is private, SessionState's internal access is effectively confined to
    /// code within SessionsPage.
    /// </summary>
    private sealed class SessionScope
    {
        internal sealed class SessionState
        {
            public SessionState()
            {
                
            }
        }
    }
}
