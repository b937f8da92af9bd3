/*
 * Builds, in code, the visual row for one report group: a hairline separator stacked above a
 * three-column grid with an inclusion checkbox, the group's label and its size text, each bound by
 * property name to Included, Label and SizeText on the row's binding context. Styles are looked up
 * by key, first in the page's resources and then in the application's.
 */
namespace VALNOTRA.Desktop.Pages
{
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using VALNOTRA.Desktop.Diagnostics.Bundle;

    public partial class ReportProblemPage : ContentPage
    {
        private object LoadReportGroupTemplate()
        {
            var row = new VerticalStackLayout();

            var hairline = new BoxView
            {
                Style = FindStyle("Hairline")
            };
            row.Children.Add(hairline);

            // The two Auto columns size to the checkbox and the size text, so the star column
            // gives the name whatever width is left.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 10d,
                MinimumHeightRequest = 36d,
                Padding = new Thickness(0d, 2d)
            };

            var includedCheckBox = new CheckBox
            {
                VerticalOptions = LayoutOptions.Center
            };
            includedCheckBox.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(ReportGroup.Included)));
            // Binding the accessibility description to Label lets assistive tools say which group
            // the checkbox toggles.
            includedCheckBox.SetBinding(SemanticProperties.DescriptionProperty, new Binding(nameof(ReportGroup.Label)));
            grid.Children.Add(includedCheckBox);

            var nameLabel = new Label
            {
                Style = FindStyle("RowName"),
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(nameLabel, 1);
            nameLabel.SetBinding(Label.TextProperty, new Binding(nameof(ReportGroup.Label)));
            grid.Children.Add(nameLabel);

            var sizeLabel = new Label
            {
                Style = FindStyle("RowDetail"),
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(sizeLabel, 2);
            sizeLabel.SetBinding(Label.TextProperty, new Binding(nameof(ReportGroup.SizeText)));
            grid.Children.Add(sizeLabel);

            row.Children.Add(grid);
            return row;
        }

        /// <summary>
        /// A key in the page's resources wins over the same key in the application's; the result is
        /// null when neither has the key or the value found is not a Style.
        /// </summary>
        private Style FindStyle(string key)
        {
            if (Resources.TryGetValue(key, out var value))
            {
                return value as Style;
            }

            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value as Style;
            }

            return null;
        }
    }
}
