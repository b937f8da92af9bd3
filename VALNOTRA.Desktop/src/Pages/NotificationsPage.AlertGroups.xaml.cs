using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class NotificationsPage : ContentPage
{
    // Left out: NotificationsViewModel has no parameterless constructor (the page gets it from services).
    // public NotificationsViewModel Vm { get; } = new();

    /// <summary>
    /// Layout of one alert group: name, count, the group switch with its label, and the group's rows.
    /// </summary>
    private static DataTemplate CreateAlertGroupTemplate()
    {
        // The factory runs once per group item, so each group gets its own controls. Creating them
        // outside the lambda would share one view between items, and a view can have only one
        // parent.
        return new DataTemplate(() =>
        {
            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, nameof(AlertGroupViewModel.Name));

            var countLabel = new Label();
            countLabel.SetBinding(Label.TextProperty, nameof(AlertGroupViewModel.CountText));

            var allOnSwitch = new Switch();
            // TwoWay lets a flip of the switch write AllOn back to the group, not just display it.
            allOnSwitch.SetBinding(Switch.IsToggledProperty, nameof(AlertGroupViewModel.AllOn), BindingMode.TwoWay);

            var switchLabel = new Label();
            switchLabel.SetBinding(Label.TextProperty, nameof(AlertGroupViewModel.SwitchLabel));

            var rowsLayout = new VerticalStackLayout();
            // Group rows come from BindableLayout on a plain stack, so they are laid out inline
            // with the group.
            rowsLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(AlertGroupViewModel.Rows));
            BindableLayout.SetItemTemplate(rowsLayout, CreateAlertRowTemplate());

            return new VerticalStackLayout
            {
                Children =
                {
                    nameLabel,
                    countLabel,
                    new HorizontalStackLayout
                    {
                        Children = { allOnSwitch, switchLabel }
                    },
                    rowsLayout
                }
            };
        });
    }
}
