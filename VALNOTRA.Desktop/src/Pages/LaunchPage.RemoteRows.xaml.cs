/*
 * Builds, in code, the view for one remote-character row on the launch page. LoadDataTemplate puts
 * a hairline divider above a two-column grid. The grid binds the row item's Name and Machine to a
 * label and a chip, and wires a launch button to a command on the enclosing LaunchViewModel.
 * Styles come from FindResource, which checks the owning page's resources before the
 * application's, so root must be set before loading for page-level styles to apply.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using VALNOTRA.Desktop.Controls;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class LaunchPage : ContentPage
{
    private sealed partial class RemoteCharacterRowTemplate
    {
        /// <summary>Owning page, set when the item template is created.</summary>
        public LaunchPage? root;

        /// <summary>
        /// 加载远程角色行的数据模板。数据模板为 VerticalStackLayout，包含一个 BoxView 和一个 Grid 布局。
        /// 其中，Grid 布局包含标签和状态芯片(StatusChip)，分别绑定到当前数据模板的 Name 和 Machine 属性。
        /// 按钮绑定到上层 LaunchViewModel 的 LaunchRemoteCharacterCmd 命令和当前数据模板的上下文数据。
        /// </summary>
        internal object LoadDataTemplate()
        {
            var nameLabel = new Label
            {
                Style = (Style)FindResource("RowName")
            };
            nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));

            var machineChip = new StatusChip
            {
                HorizontalOptions = LayoutOptions.Start
            };
            machineChip.SetBinding(StatusChip.TextProperty, new Binding("Machine"));
            // The kind is set once rather than bound, so every remote row shows the same Info
            // chip.
            machineChip.SetValue(StatusChip.KindProperty, ChipKind.Info);

            var infoStack = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Spacing = 4d
            };
            Grid.SetColumn(infoStack, 0);
            infoStack.Children.Add(nameLabel);
            infoStack.Children.Add(machineChip);

            var launchButton = new Button
            {
                Style = (Style)FindResource("BtnSecondary")
            };
            Grid.SetColumn(launchButton, 1);
            launchButton.SetBinding(Button.TextProperty,
                new TranslateExtension
                {
                    Key = "Launch_LaunchCharacter"
                }.ProvideValue(null!));
            // The row's own binding context is the character item, so the command is read from the
            // nearest ancestor whose binding context is a LaunchViewModel.
            var viewModelSource = ((IMarkupExtension<RelativeBindingSource>)new RelativeSourceExtension
            {
                AncestorType = typeof(LaunchViewModel)
            }).ProvideValue(null);
            launchButton.SetBinding(Button.CommandProperty, new Binding("LaunchRemoteCharacterCmd", source: viewModelSource));
            // Binding to "." passes the whole row item as the command parameter.
            launchButton.SetBinding(Button.CommandParameterProperty, new Binding("."));

            // Star then Auto: the button keeps its natural width and the name column takes the
            // remaining space.
            var rowGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                ColumnSpacing = 12d,
                Padding = new Thickness(0d, 4d)
            };
            rowGrid.Children.Add(infoStack);
            rowGrid.Children.Add(launchButton);

            var rowStack = new VerticalStackLayout
            {
                Spacing = 0d
            };
            rowStack.Children.Add(new BoxView
            {
                Style = (Style)FindResource("Hairline")
            });
            rowStack.Children.Add(rowGrid);
            return rowStack;
        }

        private object FindResource(string key)
        {
            if (root is VisualElement page && page.Resources.TryGetValue(key, out var pageValue))
                return pageValue;
            var app = Application.Current;
            if (app != null && app.Resources.TryGetValue(key, out var appValue))
                return appValue;
            // A missing key yields null, which the (Style) casts above accept, leaving that
            // control without an explicit style.
            return null;
        }
    }
}
