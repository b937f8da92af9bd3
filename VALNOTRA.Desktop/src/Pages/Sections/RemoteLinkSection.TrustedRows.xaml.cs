/*
 * Builds the template for each trusted-device row, binding three labels and two buttons by
 * property name to a TrustedRow that supplies text, commands and whether connecting is allowed.
 */
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Core.Services;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages.Sections;

public partial class RemoteLinkSection : ContentView
{
    /// <summary>
    /// 신뢰 기기 목록의 한 행: 이름, 방향, 마지막 접속, 연결/삭제 버튼.
    /// </summary>
    internal static DataTemplate TrustedRowTemplate { get; } = new(() =>
    {
        var name = new Label { FontAttributes = FontAttributes.Bold };
        // Bindings have no explicit source, so they resolve against the data item set as each
        // row's BindingContext.
        name.SetBinding(Label.TextProperty, nameof(TrustedRow.Name));

        var direction = new Label();
        direction.SetBinding(Label.TextProperty, nameof(TrustedRow.DirectionText));

        var lastConnected = new Label();
        lastConnected.SetBinding(Label.TextProperty, nameof(TrustedRow.LastConnectedText));

        var connect = new Button { Text = "연결" };
        connect.SetBinding(Button.CommandProperty, nameof(TrustedRow.ConnectCmd));
        connect.SetBinding(VisualElement.IsEnabledProperty, nameof(TrustedRow.CanConnect));

        var remove = new Button { Text = "삭제" };
        remove.SetBinding(Button.CommandProperty, nameof(TrustedRow.RemoveCmd));

        var info = new VerticalStackLayout { Children = { name, direction, lastConnected } };

        // The star column gives leftover width to the text stack, while the Auto columns fit the
        // buttons at the right.
        var row = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
        };
        // Arguments are view, column, then row, so all three cells share row 0.
        row.Add(info, 0, 0);
        row.Add(connect, 1, 0);
        row.Add(remove, 2, 0);
        return row;
    });
}
