/*
 * Builds the view for one key map entry in code: a hairline divider above a padded block holding a
 * bold name and a detail line. Both labels read their text from a KeyMapRow binding context.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages.Sections
{
    public partial class KeyMapsSection : ContentView
    {
        private static View CreateKeyMapRow()
        {
            var row = new VerticalStackLayout { Spacing = 0 };

            var hairline = new BoxView();
            // Dynamic resource lookup means a later change to the Hairline, RowName or RowDetail
            // resources restyles rows already built.
            hairline.SetDynamicResource(VisualElement.StyleProperty, "Hairline");
            row.Children.Add(hairline);

            var content = new VerticalStackLayout
            {
                Spacing = 0,
                Padding = new Thickness(12, 8),
                MinimumHeightRequest = 56
            };

            var name = new Label { FontAttributes = FontAttributes.Bold };
            // This typed binding resolves against whatever binding context the row later receives.
            name.SetBinding(Label.TextProperty, static (KeyMapRow item) => item.Name);
            name.SetDynamicResource(VisualElement.StyleProperty, "RowName");
            content.Children.Add(name);

            var detail = new Label();
            detail.SetBinding(Label.TextProperty, static (KeyMapRow item) => item.Detail);
            detail.SetDynamicResource(VisualElement.StyleProperty, "RowDetail");
            content.Children.Add(detail);

            row.Children.Add(content);
            return row;
        }
    }
}
