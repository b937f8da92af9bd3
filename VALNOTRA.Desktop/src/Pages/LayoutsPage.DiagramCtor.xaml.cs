/*
 * Builds the layouts page by wiring the toolbar buttons to view-model commands and sending
 * presses, drags and releases on the diagram to the view model, with a redraw after each. The
 * diagram is refit when the page or its host resizes, and a first fit and draw is queued to run
 * after construction.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

public partial class LayoutsPage : ContentPage
{
    public LayoutsPage()
    {
        InitializeComponent();

        var vm = (LayoutsViewModel?)BindingContext;
    if (vm != null)
    {
        NewLayout.Command = new Command(() =>
        {
            // The command is run only when CanExecute allows it, so a disabled command does
            // nothing when tapped.
            if (vm.NewDraftCmd.CanExecute(null))
                vm.NewDraftCmd.Execute(null);
        });
        Save.Command = new Command(() =>
        {
            if (vm.SaveCmd.CanExecute(null))
                vm.SaveCmd.Execute(null);
        });
    }

        Diagram.Drawable = new DiagramDrawable(_vm);

        Diagram.StartInteraction += (a, e) => { _vm.PointerDown(Nx(e), Ny(e)); Redraw(); };
        Diagram.DragInteraction += (a, e) => { _vm.PointerMove(Nx(e), Ny(e)); Redraw(); };
        Diagram.EndInteraction += (a, b) => { _vm.PointerUp(); Redraw(); };
        SizeChanged += (a, b) => FitDiagram();
        Diagram.HandlerChanged += (a, b) =>
        {
            if (Diagram.Parent is not View host) return;
            // Removing the handler before adding it keeps a single subscription when the handler
            // changes more than once.
            host.SizeChanged -= OnDiagramHostSizeChanged;
            host.SizeChanged += OnDiagramHostSizeChanged;
        };
        Dispatcher.Dispatch(() => MainThread.BeginInvokeOnMainThread(() =>
        {
            FitDiagram();
            Redraw();
        }));
    }
}
