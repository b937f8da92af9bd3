/*
 * Builds, in code, the data template for one alert row. Each control binds by name to a property
 * of the row's binding context, using names taken from AlertRowViewModel. The switch and the
 * priority picker bind two-way, so the user's edits go back to the view model. The other controls
 * only display values. The parts stack vertically: a header, the description, the priority
 * controls, the chips and the services text.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages
{
    public partial class NotificationsPage : ContentPage
    {
        private static DataTemplate CreateAlertRowTemplate()
        {
            // The factory runs for each item the list creates, so every row gets its own controls
            // and triggers.
            return new DataTemplate(() =>
            {
                var toggle = new Switch();
                toggle.SetBinding(Switch.IsToggledProperty, nameof(AlertRowViewModel.On), BindingMode.TwoWay);
                // Screen readers announce the switch by the alert's name, since the switch has no
                // text of its own.
                toggle.SetBinding(SemanticProperties.DescriptionProperty, nameof(AlertRowViewModel.Name));

                var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
                nameLabel.SetBinding(Label.TextProperty, nameof(AlertRowViewModel.Name));

                var tagLabel = new Label();
                tagLabel.SetBinding(Label.TextProperty, nameof(AlertRowViewModel.Tag));
                // The tag label is hidden whenever HasTag is false.
                tagLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(AlertRowViewModel.HasTag));

                var header = new HorizontalStackLayout { Spacing = 8 };
                header.Children.Add(toggle);
                header.Children.Add(nameLabel);
                header.Children.Add(tagLabel);

                var descriptionLabel = new Label();
                descriptionLabel.SetBinding(Label.TextProperty, nameof(AlertRowViewModel.Description));

                var priorityPicker = new Picker();
                priorityPicker.SetBinding(Picker.ItemsSourceProperty, nameof(AlertRowViewModel.PriorityOptions));
                // SelectedIndex is a position in PriorityOptions, and choosing an entry writes
                // that position back to SelectedPriorityIndex.
                priorityPicker.SetBinding(Picker.SelectedIndexProperty, nameof(AlertRowViewModel.SelectedPriorityIndex), BindingMode.TwoWay);

                var priorityLabel = new Label();
                priorityLabel.SetBinding(Label.TextProperty, nameof(AlertRowViewModel.PriorityLabel));

                // The two triggers set different properties, so they can both apply at once: with
                // IsHigh and IsUrgent both true, the label is bold and red.
                var highTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding(nameof(AlertRowViewModel.IsHigh)),
                    Value = true
                };
                highTrigger.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
                priorityLabel.Triggers.Add(highTrigger);

                var urgentTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding(nameof(AlertRowViewModel.IsUrgent)),
                    Value = true
                };
                urgentTrigger.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Colors.Red });
                priorityLabel.Triggers.Add(urgentTrigger);

                var priorityRow = new HorizontalStackLayout { Spacing = 8 };
                priorityRow.Children.Add(priorityPicker);
                priorityRow.Children.Add(priorityLabel);

                var chips = new HorizontalStackLayout { Spacing = 4 };
                // Chips supplies the items this layout lists inside the row.
                chips.SetBinding(BindableLayout.ItemsSourceProperty, nameof(AlertRowViewModel.Chips));

                var servicesLabel = new Label();
                servicesLabel.SetBinding(Label.TextProperty, nameof(AlertRowViewModel.ServicesLabel));

                var row = new VerticalStackLayout { Spacing = 4 };
                row.Children.Add(header);
                row.Children.Add(descriptionLabel);
                row.Children.Add(priorityRow);
                row.Children.Add(chips);
                row.Children.Add(servicesLabel);
                return row;
            });
        }
    }
}
