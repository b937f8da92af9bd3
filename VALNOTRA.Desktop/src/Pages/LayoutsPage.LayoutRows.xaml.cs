/*
 * Builds in code the item template for a list of layout rows: each item is a hairline divider
 * stacked above a two-column grid holding a bound thumbnail drawing and a name and detail text
 * pair. Styles and the thumbnail converter are looked up by key each time an item is created.
 */
namespace VALNOTRA.Desktop.Pages;

using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.ViewModels;

public partial class LayoutsPage : ContentPage
{
    private DataTemplate CreateLayoutRowTemplate()
    {
        // Page resources win over application resources for the same key, and a key found in
        // neither throws KeyNotFoundException. Since every lookup sits inside the template
        // factory, a missing key fails when an item is created, not when the template is built.
        object FindResource(string key)
        {
            if (Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }

        // The factory runs once for each item created, so every row gets its own controls and
        // repeats the resource lookups.
        return new DataTemplate(() =>
        {
            var hairline = new BoxView
            {
                Style = (Style)FindResource("Hairline")
            };

            var thumbnail = new GraphicsView
            {
                WidthRequest = 56d,
                HeightRequest = 34d,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(thumbnail, 0);
            // The converter turns the row's Layout value into the drawable, which is all the
            // thumbnail shows.
            thumbnail.SetBinding(GraphicsView.DrawableProperty,
                new Binding(nameof(LayoutRow.Layout), converter: (IValueConverter)FindResource("ThumbConv")));

            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, nameof(LayoutRow.Name));
            nameLabel.Style = (Style)FindResource("RowName");

            var detailLabel = new Label();
            detailLabel.SetBinding(Label.TextProperty, nameof(LayoutRow.Detail));
            detailLabel.Style = (Style)FindResource("RowDetail");

            var texts = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(texts, 1);
            texts.Children.Add(nameLabel);
            texts.Children.Add(detailLabel);

            // The Auto column takes the thumbnail's 56 width, and the star column gives the text
            // the rest.
            var row = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 12d,
                Padding = new Thickness(8d, 10d),
                MinimumHeightRequest = 60d
            };
            row.Children.Add(thumbnail);
            row.Children.Add(texts);

            var container = new VerticalStackLayout
            {
                Spacing = 0d
            };
            container.Children.Add(hairline);
            container.Children.Add(row);
            return container;
        });
    }
}
