using Microsoft.Maui.Controls.Xaml;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages.Sections;

public partial class RemoteLinkSection
{
    private sealed partial class TrustedRowTemplate
    {
        /// <summary>One trusted computer: name, direction and last connection; connect and remove.</summary>
        internal object LoadDataTemplate()
        {
            Style? S(string key) => Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as Style : null;
            BindingBase Tr(string key) => new TranslateExtension { Key = key }.ProvideValue(null!);

            var name = new Label { Style = S("RowName") };
            name.SetBinding(Label.TextProperty, nameof(TrustedRow.Name));
            var direction = new Label { Style = S("RowDetail") };
            direction.SetBinding(Label.TextProperty, nameof(TrustedRow.DirectionText));
            var last = new Label { Style = S("RowDetail") };
            last.SetBinding(Label.TextProperty, nameof(TrustedRow.LastConnectedText));

            var connect = new Button { Style = S("BtnSecondary") };
            connect.SetBinding(Button.TextProperty, Tr("RemoteLinkSettings_Connect"));
            connect.SetBinding(Button.CommandProperty, nameof(TrustedRow.ConnectCmd));
            connect.SetBinding(IsVisibleProperty, nameof(TrustedRow.CanConnect));
            var remove = new Button { Style = S("TextLink") };
            remove.SetBinding(Button.TextProperty, Tr("RemoteLinkSettings_Remove"));
            remove.SetBinding(Button.CommandProperty, nameof(TrustedRow.RemoveCmd));

            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 12 };
            grid.Add(new VerticalStackLayout { Spacing = 2, Children = { name, direction, last } }, 0);
            grid.Add(new HorizontalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center, Children = { connect, remove } }, 1);
            return grid;
        }
    }

    private sealed partial class RecentActivityTemplate
    {
        /// <summary>One line of recent remote-link activity.</summary>
        internal object LoadDataTemplate() => root!.RowNameTemplate.CreateContent();
    }
}
