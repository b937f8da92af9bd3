/*
 * Builds the item template for squad rows on the launch page, where each row is a bordered card
 * showing the squad name, its count text, its chips and a checkbox for the row's form-group flag.
 * Every view binds against a SquadRow as its binding context. The row tap reaches up to the
 * enclosing LaunchViewModel for its command, and the chip visuals reuse the squads page's
 * template.
 */
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class LaunchPage : ContentPage
{
    /// <summary>
    /// The template is built from a factory lambda, so the lambda runs once per item and each row
    /// gets its own fresh views.
    /// </summary>
    private static DataTemplate CreateSquadRowTemplate()
    {
        return new DataTemplate(() =>
        {
            var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
            nameLabel.SetBinding(Label.TextProperty, nameof(SquadRow.Name));

            var countLabel = new Label();
            countLabel.SetBinding(Label.TextProperty, nameof(SquadRow.CountText));

            var chips = new HorizontalStackLayout { Spacing = 4 };
            chips.SetBinding(BindableLayout.ItemsSourceProperty, nameof(SquadRow.Chips));
            // The item template is assigned as a plain value, not bound, and a new chip template
            // is created for each row.
            chips.SetValue(BindableLayout.ItemTemplateProperty, SquadsPage.CreateSquadChipTemplate());

            var rowTap = new TapGestureRecognizer();
            // A tap launches the squad: the command is the page view model's, found up the tree.
            rowTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(LaunchViewModel.LaunchSquadCmd),
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(LaunchViewModel))));
            // The "." path passes the whole SquadRow to the command rather than one of its
            // properties.
            rowTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

            var groupLabel = new Label { VerticalOptions = LayoutOptions.Center };
            groupLabel.SetBinding(Label.TextProperty, nameof(SquadRow.FormGroupLabel));

            var groupCheck = new CheckBox();
            // The same label text serves as the checkbox's screen-reader description.
            groupCheck.SetBinding(SemanticProperties.DescriptionProperty, nameof(SquadRow.FormGroupLabel));
            // TwoWay writes the ticked state back into SquadRow.FormGroup.
            groupCheck.SetBinding(CheckBox.IsCheckedProperty, nameof(SquadRow.FormGroup), BindingMode.TwoWay);

            var groupTap = new TapGestureRecognizer();
            groupTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

            var groupRow = new HorizontalStackLayout { Spacing = 4 };
            groupRow.Children.Add(groupCheck);
            groupRow.Children.Add(groupLabel);
            groupRow.GestureRecognizers.Add(groupTap);

            var header = new HorizontalStackLayout { Spacing = 8 };
            header.Children.Add(nameLabel);
            header.Children.Add(countLabel);

            var content = new VerticalStackLayout { Spacing = 4 };
            content.Children.Add(header);
            content.Children.Add(chips);
            content.Children.Add(groupRow);

            // The row tap is attached to the Border, so it covers the whole card.
            var row = new Border { Padding = 8, Content = content };
            row.GestureRecognizers.Add(rowTap);
            return row;
        });
    }
}
