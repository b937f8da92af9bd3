/*
 * Declares a private nested sealed partial class inside the page; its only member here is an empty
 * constructor.
 */
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.Services.Gs2;
using VALNOTRA.Desktop.Services.Interfaces;
using VALNOTRA.Desktop.Services.ViewModel;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadEditPage : ContentPage
{
    private sealed partial class kc
    {
        public kc()
        {
        }
    }
}
