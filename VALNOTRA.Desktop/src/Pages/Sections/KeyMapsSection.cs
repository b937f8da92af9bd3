/*
 * Builds, in code, the visual tree for one key-map action row: a hairline separator stacked above
 * a two-column grid with the action's name and its count text. Labels bind to KeyMapActionRow
 * properties and take styles from dynamic resources, which resolve at runtime and follow later
 * resource changes.
 */
namespace VALNOTRA.Desktop.Pages.Sections {
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using VALNOTRA.Desktop.ViewModels;
    
    
    public partial class KeyMapsSection : ContentView {
        
        private sealed partial class ActionRowTemplate {
            
            /// <summary>
            /// Each call constructs fresh controls and shares no state between calls.
            /// </summary>
            internal object LoadDataTemplate() {
                var hairline = new BoxView();
                hairline.SetDynamicResource(VisualElement.StyleProperty, "Hairline");

                var nameLabel = new Label();
                Grid.SetColumn(nameLabel, 0);
                // Typed static-lambda bindings read from the inherited BindingContext, which must
                // be a KeyMapActionRow for text to appear.
                nameLabel.SetBinding(Label.TextProperty, static (KeyMapActionRow row) => row.Name);
                nameLabel.SetDynamicResource(VisualElement.StyleProperty, "RowName");
                nameLabel.FontAttributes = FontAttributes.Bold;
                nameLabel.VerticalOptions = LayoutOptions.Center;
                nameLabel.LineBreakMode = LineBreakMode.TailTruncation;

                var countLabel = new Label();
                Grid.SetColumn(countLabel, 1);
                countLabel.SetBinding(Label.TextProperty, static (KeyMapActionRow row) => row.CountText);
                countLabel.SetDynamicResource(VisualElement.StyleProperty, "RowDetail");
                countLabel.VerticalOptions = LayoutOptions.Center;

                // The star column gives the name all leftover width, truncating its tail, while
                // the auto column keeps the count at natural width.
                var row = new Grid {
                    ColumnDefinitions = new ColumnDefinitionCollection(
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)),
                    ColumnSpacing = 12D,
                    MinimumHeightRequest = 48D,
                    Padding = new Thickness(12D, 0D)
                };
                row.Children.Add(nameLabel);
                row.Children.Add(countLabel);

                var layout = new VerticalStackLayout {
                    Spacing = 0D
                };
                // Added first with zero spacing, the hairline sits flush above the row.
                layout.Children.Add(hairline);
                layout.Children.Add(row);
                return layout;
            }
        }
    }
}
