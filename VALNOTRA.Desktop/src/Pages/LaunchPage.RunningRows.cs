/*
 * Builds one row view for a running item on the launch page, with all values bound against the
 * row's binding context rather than set directly. The row is a hairline separator above a
 * five-column grid showing the item's name with an optional primary chip, its status chip, link,
 * zone and a focus button. Styles are looked up by key, first in the page's resources and then in
 * the application's. Localized texts come from translation bindings, and the focus command is
 * resolved on the enclosing LaunchViewModel instead of the item.
 */
namespace VALNOTRA.Desktop.Pages {
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Controls.Xaml;
    using VALNOTRA.Desktop.ViewModels;
    using VALNOTRA.Desktop.Localization;
    using VALNOTRA.Desktop.Controls;

    public partial class LaunchPage : global::Microsoft.Maui.Controls.ContentPage {

        private View CreateRunningRow() {
            var rowLayout = new VerticalStackLayout { Spacing = 0 };

            var hairline = new BoxView { Style = FindStyle("Hairline") };
            rowLayout.Children.Add(hairline);

            // Star widths 2:2:1:2 share the space left after the Auto button column and the four
            // 12-unit gaps, so 700 units of star space give 200, 200, 100 and 200.
            var grid = new Grid {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 12,
                Padding = new Thickness(0, 4),
            };

            var nameStack = new HorizontalStackLayout {
                Spacing = 8,
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(nameStack, 0);

            var nameLabel = new Label {
                Style = FindStyle("RowName"),
                VerticalOptions = LayoutOptions.Center,
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
            nameStack.Children.Add(nameLabel);

            var primaryChip = new StatusChip();
            primaryChip.SetBinding(StatusChip.TextProperty, Translate("Launch_Primary"));
            // The kind is fixed rather than bound, so this chip always renders as Primary, and
            // only its visibility follows the item's IsPrimary value.
            primaryChip.SetValue(StatusChip.KindProperty, ChipKind.Primary);
            primaryChip.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPrimary"));
            nameStack.Children.Add(primaryChip);

            grid.Children.Add(nameStack);

            var statusChip = new StatusChip { VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(statusChip, 1);
            statusChip.SetBinding(StatusChip.TextProperty, new Binding("Status"));
            // Status text and chip kind are bound separately, so the item's Status and StatusKind
            // values both need updating for the chip to stay consistent.
            statusChip.SetBinding(StatusChip.KindProperty, new Binding("StatusKind"));
            grid.Children.Add(statusChip);

            var linkLabel = new Label {
                Style = FindStyle("RowDetail"),
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(linkLabel, 2);
            linkLabel.SetBinding(Label.TextProperty, new Binding("Link"));
            grid.Children.Add(linkLabel);

            var zoneLabel = new Label {
                Style = FindStyle("RowDetail"),
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(zoneLabel, 3);
            zoneLabel.SetBinding(Label.TextProperty, new Binding("Zone"));
            grid.Children.Add(zoneLabel);

            var focusButton = new Button {
                Style = FindStyle("TextLink"),
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetColumn(focusButton, 4);
            focusButton.SetBinding(Button.TextProperty, Translate("Launch_Focus"));
            // The row's own context is the item, so the command is taken from the nearest ancestor
            // whose binding context is a LaunchViewModel.
            focusButton.SetBinding(Button.CommandProperty, new Binding("FocusCmd",
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(LaunchViewModel))));
            // The "." path hands the row's item itself to FocusCmd as its parameter.
            focusButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
            grid.Children.Add(focusButton);

            rowLayout.Children.Add(grid);
            return rowLayout;
        }

        /// <summary>
        /// Uses the extension's ProvideValue directly to get a binding for the key without any XAML
        /// service provider.
        /// </summary>
        private static BindingBase Translate(string key) {
            return new TranslateExtension { Key = key }.ProvideValue(null!);
        }

        /// <summary>
        /// Page resources take precedence over application resources, and a missing key or a
        /// non-Style value yields null, which callers assign as is.
        /// </summary>
        private Style FindStyle(string key) {
            if (Resources.TryGetValue(key, out var value))
                return value as Style;
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as Style;
            return null;
        }
    }
}
