using System;
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Controls;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

/// <summary>Named layouts page — apply & cycle physical screen arrangements.</summary>
public partial class LayoutsPage : ContentPage
{
    private readonly ViewModels.LayoutsViewModel _vm;
    private readonly LayoutDiagramDrawable _drawable = new();

    public LayoutsPage(ViewModels.LayoutsViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;

        KeyboardAccess.Accelerate(this, "N", ctrl: true, () => _vm.CycleNextCommand.Execute(null));
        KeyboardAccess.Accelerate(this, "S", ctrl: true, () => _vm.CyclePreviousCommand.Execute(null));

        Diagram.Drawable = _drawable;
        Diagram.StartInteraction += (_, e) =>
        {
            if (_vm.SelectedLayout is not { } lay || e.Touches.Length == 0) return;
            var slot = LayoutDiagramDrawable.HitSlot(lay, Nx(e), Ny(e), _vm.ScreenAspect);
            // A negative slot means the press missed every screen, and the current selection
            // stays.
            if (slot >= 0) _vm.SelectedSlot = slot;
        };
        Diagram.DragInteraction += (_, e) =>
        {
            // Drag the selected screen's origin within the snap-aligned board.
            if (_vm.SelectedLayout is not { } lay || e.Touches.Length == 0) return;
            _vm.MoveSelectedTo(Nx(e), Ny(e));
        };
        // Clears the drag origin so the next drag starts fresh.
        Diagram.EndInteraction += (_, _) => _drawable.DragOrigin = null;
        SizeChanged += OnDiagramHostSizeChanged;

        // Activate only after handlers are wired, and again when data actually lands.
        Loaded += (_, _) => _vm.Activate();
        _vm.DiagramChanged += () =>
        {
            FitDiagram();
            Redraw();
        };
    }

    private void OnDiagramHostSizeChanged(object? sender, EventArgs e)
    {
        FitDiagram();
        Redraw();
    }

    /// Pointer → normalized board, mirroring the drawable's letterboxed margin.
    private double Nx(TouchEventArgs e)
    {
        const double inset = 10;
        // Math.Max keeps the divisor at least 1 before layout gives a real width. With Width 220
        // and X 110, this gives (110-10)/200 = 0.5. Points in the margin fall outside 0..1.
        return (e.Touches[0].X - inset) / Math.Max(1, Diagram.Width - inset * 2);
    }
    private double Ny(TouchEventArgs e)
    {
        const double inset = 10;
        return (e.Touches[0].Y - inset) / Math.Max(1, Diagram.Height - inset * 2);
    }

    /// Size the diagram to the layout's real aspect (capped), so slots aren't tiny strips.
    private void FitDiagram()
    {
        var host = (Diagram.Parent as View)?.Width ?? Diagram.Width;
        // Below 100 the host has not been measured yet, so the current size is kept.
        if (host < 100) return;
        const double inset = 10;            // drawable margin on both axes
        var w = host;
        // The inner height follows the aspect ratio. With host 420 and aspect 2, this gives
        // 400/2+20 = 220.
        var h = (w - inset * 2) / _vm.ScreenAspect + inset * 2;
        if (h > 300)                          // cap so a stacked layout doesn't dominate
        {
            h = 300;
            // 280 is the 300 cap minus both insets, so the width keeps the aspect ratio. With
            // aspect 0.5 this gives 0.5*280+20 = 160.
            w = Math.Min(host, 280 * _vm.ScreenAspect + inset * 2);
        }
        h = Math.Max(120, h);
        // The 1-unit tolerance skips near-equal requests, since each new request changes the size
        // again and re-enters this method through SizeChanged.
        if (Math.Abs(Diagram.HeightRequest - h) > 1) Diagram.HeightRequest = h;
        if (Math.Abs(Diagram.WidthRequest - w) > 1) Diagram.WidthRequest = w;
    }

    private void Redraw()
    {
        _drawable.Layout = _vm.SelectedLayout;
        _drawable.Selected = _vm.SelectedSlot;
        _drawable.PrimaryLabel = _vm.PrimaryLabel;
        Diagram.Invalidate();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.Activate();
        FitDiagram();
        Redraw();
    }
}
