/*
 * Sets up the account page's Windows-specific UI in code. Once a native handler exists, it hides
 * keyboard accelerator hints on the page's WinUI content. It also builds the row template for the
 * character list. Each row binds to a CharacterListRow and sends taps to commands on the nearest
 * ancestor whose binding context is a CharactersViewModel, passing the row as the parameter.
 */
namespace VALNOTRA.Desktop.Pages;

using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

public partial class AccountsPage : ContentPage, ITabPage
{
    protected override void OnHandlerChanged()
    {
        base.OnHandlerChanged();

        // If the content has no handler yet or its platform view is not a WinUI element, the
        // pattern match fails and nothing changes.
        if (this.Content?.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement element)
        {
            // Hidden stops WinUI from showing accelerator key hints in tooltips for this element.
            element.KeyboardAcceleratorPlacementMode = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
        }
    }

    private static DataTemplate CreateCharacterRowTemplate()
    {
        // The factory runs once per realized row, so each row gets its own controls, recognizers
        // and trigger.
        return new DataTemplate(() =>
        {
            var rowTap = new TapGestureRecognizer();
            // The row's own binding context is the CharacterListRow, so the command has to be
            // found on an ancestor's binding context.
            rowTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(CharactersViewModel.SelectCmd),
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(CharactersViewModel))));
            rowTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, static (CharacterListRow row) => row);

            var selectBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
            // TwoWay makes a click on the box write back to row.IsSelected, which in turn drives
            // the border trigger.
            selectBox.SetBinding(CheckBox.IsCheckedProperty, static (CharacterListRow row) => row.IsSelected, BindingMode.TwoWay);

            var selectedTrigger = new DataTrigger(typeof(Border))
            {
                Binding = BindingBase.Create(static (CharacterListRow row) => row.IsSelected),
                Value = true,
            };
            // While IsSelected is true the stroke becomes 2, and it returns to the border's 0 when
            // the value turns false.
            selectedTrigger.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 2.0 });

            var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
            nameLabel.SetBinding(Label.TextProperty, static (CharacterListRow row) => row.Name);

            var detailLabel = new Label();
            detailLabel.SetBinding(Label.TextProperty, static (CharacterListRow row) => row.Detail);

            var accountLabel = new Label { VerticalOptions = LayoutOptions.Center };
            accountLabel.SetBinding(Label.TextProperty, static (CharacterListRow row) => row.AccountText);

            var squadsLabel = new Label { VerticalOptions = LayoutOptions.Center };
            squadsLabel.SetBinding(Label.TextProperty, static (CharacterListRow row) => row.SquadsText);

            var rowDoubleTap = new TapGestureRecognizer { NumberOfTapsRequired = 2 };
            rowDoubleTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(CharactersViewModel.LaunchCmd),
                source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(CharactersViewModel))));
            rowDoubleTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, static (CharacterListRow row) => row);

            var textStack = new VerticalStackLayout { VerticalOptions = LayoutOptions.Center };
            textStack.Children.Add(nameLabel);
            textStack.Children.Add(detailLabel);

            // The star column takes the width left over after the checkbox, account and squads
            // columns size to their content.
            var grid = new Grid
            {
                ColumnSpacing = 12,
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                },
            };
            grid.Add(selectBox, 0, 0);
            grid.Add(textStack, 1, 0);
            grid.Add(accountLabel, 2, 0);
            grid.Add(squadsLabel, 3, 0);

            var border = new Border
            {
                Padding = new Thickness(8),
                StrokeThickness = 0,
                Content = grid,
            };
            // The trigger is typed to Border, so it has to be attached to the border and not to
            // the grid.
            border.Triggers.Add(selectedTrigger);
            border.GestureRecognizers.Add(rowTap);
            border.GestureRecognizers.Add(rowDoubleTap);

            return border;
        });
    }
}
