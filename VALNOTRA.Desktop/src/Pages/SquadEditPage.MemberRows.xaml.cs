/*
 * Builds in code the visual tree for one squad member row. A hairline separator sits above a
 * six-column grid that holds the member number, name and detail text, then either a primary chip
 * or a make-primary link, then move-up, move-down and remove icon buttons. Text binds to the row's
 * item. Commands resolve against the nearest ancestor whose binding context is a
 * SquadEditViewModel, and each command receives the row item as its parameter. Styles come from
 * the owning page's resources before falling back to application resources.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using VALNOTRA.Desktop.Controls;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages {

    public partial class SquadEditPage : ContentPage {
        private sealed partial class MemberRowTemplate {
            /// <summary>Owning page, set when the item template is created.</summary>
            public SquadEditPage? root;

            /// <summary>
            /// Each call builds a new, separate tree, so no two rows share controls.
            /// </summary>
            internal object LoadDataTemplate() {
                var rowContainer = new VerticalStackLayout { Spacing = 0D };

                var hairline = new BoxView { Style = (Style)FindResource("Hairline") };
                rowContainer.Children.Add(hairline);

                // Column 0 is a fixed 28 units for the number and column 1 takes the remaining
                // width for the name panel. Columns 2 to 5 size to their content: the chip or
                // link, then the three icon buttons.
                var rowGrid = new Grid {
                    ColumnDefinitions = new ColumnDefinitionCollection(
                        new ColumnDefinition(new GridLength(28D)),
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Auto),
                        new ColumnDefinition(GridLength.Auto)),
                    ColumnSpacing = 8D,
                    Padding = new Thickness(0D, 6D)
                };

                var numberLabel = new Label {
                    Style = (Style)FindResource("RowDetail"),
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetColumn(numberLabel, 0);
                numberLabel.SetBinding(Label.TextProperty, new Binding("Number"));
                rowGrid.Children.Add(numberLabel);

                var namePanel = new VerticalStackLayout { VerticalOptions = LayoutOptions.Center };
                Grid.SetColumn(namePanel, 1);

                var nameLabel = new Label { Style = (Style)FindResource("RowName") };
                nameLabel.SetBinding(Label.TextProperty, new Binding("CharacterName"));
                namePanel.Children.Add(nameLabel);

                var detailLabel = new Label { Style = (Style)FindResource("RowDetail") };
                detailLabel.SetBinding(Label.TextProperty, new Binding("Detail"));
                namePanel.Children.Add(detailLabel);

                rowGrid.Children.Add(namePanel);

                // The chip and the make-primary button both occupy column 2. Their visibility
                // bindings to IsPrimary and IsNotPrimary decide which one appears.
                var primaryChip = new StatusChip { VerticalOptions = LayoutOptions.Center };
                Grid.SetColumn(primaryChip, 2);
                primaryChip.SetBinding(StatusChip.TextProperty, Translate("Launch_Primary"));
                primaryChip.SetValue(StatusChip.KindProperty, ChipKind.Primary);
                primaryChip.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsPrimary"));
                rowGrid.Children.Add(primaryChip);

                var makePrimaryButton = new Button { Style = (Style)FindResource("TextLink") };
                Grid.SetColumn(makePrimaryButton, 2);
                makePrimaryButton.SetBinding(Button.TextProperty, Translate("SquadEdit_MakePrimary"));
                makePrimaryButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsNotPrimary"));
                makePrimaryButton.SetBinding(Button.CommandProperty, ViewModelCommand("MakePrimaryCmd"));
                // The "." path passes the row's own binding context, the member item, so the
                // command knows which member it acts on.
                makePrimaryButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
                rowGrid.Children.Add(makePrimaryButton);

                rowGrid.Children.Add(CreateIconButton(3, "icon_up.png", "SquadEdit_MoveUp", "MoveUpCmd"));
                rowGrid.Children.Add(CreateIconButton(4, "icon_down.png", "SquadEdit_MoveDown", "MoveDownCmd"));
                rowGrid.Children.Add(CreateIconButton(5, "icon_remove.png", "SquadEdit_Remove", "RemoveCmd"));

                rowContainer.Children.Add(rowGrid);
                return rowContainer;
            }

            /// <summary>
            /// Builds a 44 by 44 icon button with no padding. A translated semantic description is
            /// bound for screen readers because the button shows only an image.
            /// </summary>
            private Button CreateIconButton(int column, string icon, string descriptionKey, string commandPath) {
                var button = new Button {
                    ImageSource = ImageSource.FromFile(icon),
                    Style = (Style)FindResource("BtnIcon"),
                    WidthRequest = 44D,
                    HeightRequest = 44D,
                    Padding = new Thickness(0D)
                };
                Grid.SetColumn(button, column);
                button.SetBinding(SemanticProperties.DescriptionProperty, Translate(descriptionKey));
                button.SetBinding(Button.CommandProperty, ViewModelCommand(commandPath));
                button.SetBinding(Button.CommandParameterProperty, new Binding("."));
                return button;
            }

            /// <summary>
            /// The row's binding context is the member item, so commands are looked up by walking
            /// up the visual tree. The walk stops at the first element whose BindingContext is a
            /// SquadEditViewModel, and the path is resolved against that object.
            /// </summary>
            private static Binding ViewModelCommand(string path) {
                return new Binding(path, source: new RelativeBindingSource(
                    RelativeBindingSourceMode.FindAncestorBindingContext,
                    typeof(SquadEditViewModel)));
            }

            /// <summary>
            /// Uses TranslateExtension outside XAML by calling its ProvideValue directly. This
            /// yields a binding that supplies the localized text for the key.
            /// </summary>
            private static BindingBase Translate(string key) {
                var extension = new TranslateExtension { Key = key };
                return ((IMarkupExtension<BindingBase>)extension).ProvideValue(null);
            }

            /// <summary>
            /// Page resources take precedence. If root is null, only the application dictionary is
            /// searched, and its indexer throws when the key is missing there as well.
            /// </summary>
            private object FindResource(string key) {
                if (root is VisualElement page && page.Resources.TryGetValue(key, out var value))
                    return value;
                return Application.Current.Resources[key];
            }
        }
    }
}
