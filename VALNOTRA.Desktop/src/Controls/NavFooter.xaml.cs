using Microsoft.Extensions.DependencyInjection;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Controls;

public partial class NavFooter : ContentView
{
    public NavFooter()
    {
        InitializeComponent();
    }

    // ContentView'a Handler bağlandığı anda VM enjekte edilir (constructor'da değil).
    // Handler henüz oluşmadığı için constructor'da service resolve edilemez.
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();
        // Keeps any BindingContext already set or inherited; the service lookup only fills it when
        // no NavViewModel is present.
        if (BindingContext is not NavViewModel)
        {
            var vm = Handler?.MauiContext?.Services.GetService<NavViewModel>();
            // Null when services are unavailable, as after handler detach; the existing context is
            // left untouched then.
            if (vm is not null) BindingContext = vm;
        }
    }
}
