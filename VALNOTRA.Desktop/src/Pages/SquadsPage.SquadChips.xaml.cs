using VALNOTRA.Desktop.Controls;
using VALNOTRA.Desktop.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadsPage : ContentPage
{
    /// <summary>
    /// Quick-start chip template: each <see cref="SquadChip"/> is shown
    /// as a <see cref="StatusChip"/> bound to its text and kind.
    /// </summary>
    internal static DataTemplate CreateSquadChipTemplate() => new DataTemplate(() =>
    {
        // Gaps only on the right and bottom, so wrapped chips stay spaced while the first one sits
        // flush.
        var chip = new StatusChip
        {
            Margin = new Thickness(0, 0, 6, 6),
        };
        // nameof keeps these paths, resolved against each SquadChip item, in step with property
        // renames.
        chip.SetBinding(StatusChip.TextProperty, nameof(SquadChip.Text));
        chip.SetBinding(StatusChip.KindProperty, nameof(SquadChip.Kind));
        return chip;
    });
}
