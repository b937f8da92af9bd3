/*
 * Gives the private nested PageContext class inside SessionsPage a public parameterless
 * constructor.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

public partial class SessionsPage : ContentPage
{
    private sealed partial class PageContext
    {
        /// <summary>
        /// The body is empty, so constructing a PageContext runs no setup code of its own.
        /// </summary>
        public PageContext()
        {
        }
    }
}
