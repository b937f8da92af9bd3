/*
 * Builds, in code, the item template for a list of command rows: a divider line, then a row
 * pairing a wide send button with a pin link, then a hint line. Every binding path names a
 * CommandRow member, so each item's binding context is expected to be a CommandRow. Styles and
 * colors come from FindResource.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages
{
    public partial class SessionsPage : global::Microsoft.Maui.Controls.ContentPage
    {
        private DataTemplate CreateCommandRowTemplate()
        {
            // The lambda builds a new set of controls each time the template is instantiated, so
            // no controls are shared between rows.
            return new DataTemplate(() =>
            {
                var root = new VerticalStackLayout();

                var hairline = new BoxView();
                // A key found in neither dictionary gives null, so the style is left unset.
                hairline.SetValue(VisualElement.StyleProperty, FindResource("Hairline"));
                root.Children.Add(hairline);

                // The Star column gives the send button all width the Auto-sized pin button does
                // not need.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    ColumnSpacing = 8.0,
                    Padding = new Thickness(0.0, 4.0)
                };

                var sendButton = new Button();
                Grid.SetColumn(sendButton, 0);
                sendButton.BackgroundColor = Colors.Transparent;
                sendButton.Padding = new Thickness(0.0);
                sendButton.HorizontalOptions = LayoutOptions.Fill;
                sendButton.SetBinding(Button.CommandProperty, new Binding(nameof(CommandRow.SendCmd)));
                // SelfPath passes the row's own binding context, so SendCmd gets the tapped
                // CommandRow as its parameter.
                sendButton.SetBinding(Button.CommandParameterProperty, new Binding(Binding.SelfPath));
                sendButton.HeightRequest = 48.0;
                sendButton.SetBinding(Button.TextProperty, new Binding(nameof(CommandRow.Label)));
                sendButton.SetValue(Button.TextColorProperty, FindResource("TkText"));
                sendButton.FontAttributes = FontAttributes.Bold;
                grid.Children.Add(sendButton);

                var pinButton = new Button();
                Grid.SetColumn(pinButton, 1);
                pinButton.SetBinding(Button.TextProperty, new Binding(nameof(CommandRow.PinLabel)));
                pinButton.SetValue(VisualElement.StyleProperty, FindResource("TextLink"));
                pinButton.SetBinding(Button.CommandProperty, new Binding(nameof(CommandRow.PinCmd)));
                pinButton.SetBinding(Button.CommandParameterProperty, new Binding(Binding.SelfPath));
                // Screen readers use PinAccessible instead of the short visible PinLabel.
                pinButton.SetBinding(SemanticProperties.DescriptionProperty, new Binding(nameof(CommandRow.PinAccessible)));
                grid.Children.Add(pinButton);

                root.Children.Add(grid);

                var hint = new Label();
                hint.SetBinding(Label.TextProperty, new Binding(nameof(CommandRow.Hint)));
                hint.SetValue(VisualElement.StyleProperty, FindResource("RowDetail"));
                // The bottom margin keeps the hint off the next row's hairline.
                hint.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
                root.Children.Add(hint);

                return root;
            });
        }

        /// <summary>
        /// Checks the page's dictionary first, so its entries override application-wide ones; gives
        /// null if neither has the key or there is no current Application.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            return null;
        }
    }
}
