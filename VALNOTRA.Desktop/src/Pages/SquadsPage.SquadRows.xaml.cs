/*
 * Builds, in code, the visual tree for one squad row in a list: a hairline separator above a
 * three-column grid holding the row's name, count and chips, then edit and launch buttons. Row
 * text binds to the item's SquadRow properties. Both buttons take their commands from the nearest
 * ancestor whose binding context is a LaunchViewModel, and pass the row item itself as the
 * parameter. Styles are looked up by key in the application resources each time a row is built.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadsPage
{
    sealed partial class SquadRowTemplate
    {
        internal object LoadDataTemplate()
        {
            // Zero spacing keeps the hairline flush against the grid below it.
            var container = new VerticalStackLayout { Spacing = 0d };

            var hairline = new BoxView { Style = FindStyle("Hairline") };
            container.Children.Add(hairline);

            // The star column takes the width left over after the two auto-sized button columns,
            // so the info column absorbs any spare or missing space while the buttons keep their
            // natural size.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 14d,
                Padding = new Thickness(0d, 16d),
            };

            var info = new VerticalStackLayout { Spacing = 8d };
            Grid.SetColumn(info, 0);

            var header = new HorizontalStackLayout { Spacing = 10d };

            var name = new Label { FontSize = 16d, Style = FindStyle("RowName") };
            name.SetBinding(Label.TextProperty, new Binding(nameof(SquadRow.Name)));
            header.Children.Add(name);

            var count = new Label { Style = FindStyle("RowDetail"), VerticalOptions = LayoutOptions.End };
            count.SetBinding(Label.TextProperty, new Binding(nameof(SquadRow.CountText)));
            header.Children.Add(count);

            info.Children.Add(header);

            var chips = new FlexLayout { Wrap = FlexWrap.Wrap };
            // BindableLayout creates one child per item in SquadRow.Chips, and with Wrap set,
            // chips that do not fit continue on a new line.
            chips.SetBinding(BindableLayout.ItemsSourceProperty, new Binding(nameof(SquadRow.Chips)));
            chips.SetValue(BindableLayout.ItemTemplateProperty, CreateSquadChipTemplate());
            info.Children.Add(chips);

            grid.Children.Add(info);

            var edit = new Button { Style = FindStyle("TextLink"), VerticalOptions = LayoutOptions.Center };
            Grid.SetColumn(edit, 1);
            edit.SetBinding(Button.TextProperty, Translate("Launch_EditSquad"));
            // The row's own binding context is the SquadRow, so the command has to be resolved
            // from an ancestor instead.
            edit.SetBinding(Button.CommandProperty, new Binding("EditSquadCmd", source: ViewModelSource()));
            // "." binds the parameter to the row's binding context, so the command receives the
            // SquadRow it was pressed on.
            edit.SetBinding(Button.CommandParameterProperty, new Binding("."));
            grid.Children.Add(edit);

            var launch = new Button
            {
                Style = FindStyle("BtnSecondary"),
                VerticalOptions = LayoutOptions.Center,
                MinimumWidthRequest = 132d,
            };
            Grid.SetColumn(launch, 2);
            launch.SetBinding(Button.TextProperty, Translate("Launch_LaunchSquad"));
            launch.SetBinding(Button.CommandProperty, new Binding("LaunchSquadCmd", source: ViewModelSource()));
            launch.SetBinding(Button.CommandParameterProperty, new Binding("."));
            grid.Children.Add(launch);

            container.Children.Add(grid);
            return container;
        }

        static RelativeBindingSource ViewModelSource() =>
            new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(LaunchViewModel));

        static BindingBase Translate(string key) =>
            new TranslateExtension { Key = key }.ProvideValue(null!);

        /// <summary>
        /// Returns null when there is no current application, the key is absent, or the resource is
        /// not a Style, which leaves the control with its default look.
        /// </summary>
        static Style? FindStyle(string key) =>
            Application.Current?.Resources.TryGetValue(key, out var value) == true ? value as Style : null;
    }
}
