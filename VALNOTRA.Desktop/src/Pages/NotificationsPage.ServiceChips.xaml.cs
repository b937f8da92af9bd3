/*
 * Builds the notifications page's row of service chips. Each item in
 * RemoteTransportBus.ServiceChips is shown as a button bound to a ServiceChipViewModel, which is
 * bold when selected and half opaque when dimmed.
 */
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;
namespace VALNOTRA.Desktop.Pages;

public partial class NotificationsPage : ContentPage
{
    public NotificationsPage()
    {
        InitializeComponent();
        ServiceChips.ItemTemplate = CreateServiceChipTemplate();
        ServiceChips.ItemsSource = RemoteTransportBus.ServiceChips;
    }

    /// <summary>
    /// The factory lambda runs once for each realized item, so every chip gets its own Button and
    /// trigger instances.
    /// </summary>
    static DataTemplate CreateServiceChipTemplate() => new DataTemplate(() =>
    {
        var chip = new Button();
        chip.SetBinding(Button.TextProperty, static (ServiceChipViewModel vm) => vm.Label);
        chip.SetBinding(Button.CommandProperty, static (ServiceChipViewModel vm) => vm.ToggleCmd);
        chip.SetBinding(SemanticProperties.DescriptionProperty, static (ServiceChipViewModel vm) => vm.A11y);

        var selected = new DataTrigger(typeof(Button))
        {
            Binding = BindingBase.Create(static (ServiceChipViewModel vm) => vm.Selected),
            Value = true
        };
        selected.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
        chip.Triggers.Add(selected);

        // This trigger is independent of the selected one, so a chip that is both selected and
        // dimmed is bold and at 0.5 opacity.
        var dimmed = new DataTrigger(typeof(Button))
        {
            Binding = BindingBase.Create(static (ServiceChipViewModel vm) => vm.Dimmed),
            Value = true
        };
        dimmed.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.5 });
        chip.Triggers.Add(dimmed);

        return chip;
    });
}
