/*
 * Builds the sessions page from its markup, then sets the supplied view model as the binding
 * context its bindings read from.
 */
using System.Runtime.CompilerServices;
using Microsoft.Maui.Graphics.Text;
using VALNOTRA.Desktop.Controls;
using VALNOTRA.Desktop.Core;
using VALNOTRA.Desktop.Messages;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SessionsPage
{
    public SessionsPage(SessionsViewModel viewModel)
    {
        InitializeComponent();

        BindingContext = viewModel;
    }
}
