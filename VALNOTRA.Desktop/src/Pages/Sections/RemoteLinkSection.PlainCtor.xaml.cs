/*
 * Gives the RemoteLinkSection content view a parameterless constructor that builds the view from
 * its XAML markup.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.ApplicationModel;
using VALNOTRA.Desktop.Core.Interop;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.Control.Resources;
using VALNOTRA.RemoteLink.Protocol;
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace VALNOTRA.Desktop.Pages.Sections;

public partial class RemoteLinkSection : ContentView
{
    public RemoteLinkSection()
    {
        // Named XAML elements stay null until this runs, so any code that uses them must come
        // after this call.
        InitializeComponent();
    }
}
