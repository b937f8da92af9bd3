/*
 * Builds the row template for the character list and looks up the styles and colours it uses. Each
 * row is a hairline separator above a card. The card stacks a panel background and a 3-unit accent
 * bar, both shown only while the item's IsSelected is true, under a four-column grid holding name
 * and detail, account, squads and a launch button. Tapping the card or pressing the button sends
 * the row's item to SelectCmd or LaunchCmd on the nearest ancestor whose BindingContext is a
 * CharactersViewModel. The factory runs once per row, and each lookup throws if a resource key is
 * missing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;
using System.Collections.Generic;

namespace VALNOTRA.Desktop.Pages;

/// <summary>「アカウント」タブ — アカウント × キャラクター の二段カード一覧。
/// 選択と起動は「キャラクター」タブ（CharactersViewModel.SelectCmd／LaunchCmd）と共有する。
/// </summary>
public partial class AccountsPage : ContentPage, ITabPage
{
    /// <summary>キャラクター行（区切り線＋選択ハイライト＋名前／詳細／アカウント／部隊＋起動ボタン）のテンプレート。</summary>
    private DataTemplate CreateCharacterRowTemplate() => new DataTemplate(() =>
    {
        // Zero spacing keeps the hairline flush against the card below it.
        var root = new VerticalStackLayout { Spacing = 0d };

        var hairline = new BoxView();
        // FindResource throws if neither the page nor the application defines the key, so the row
        // is never built.
        hairline.SetValue(VisualElement.StyleProperty, FindResource("Hairline"));
        root.Children.Add(hairline);

        // This grid has no row or column definitions, so its children share one cell and stack in
        // the order they are added.
        var card = new Grid();
        var tap = new TapGestureRecognizer();
        // The ancestor lookup walks up to the first BindingContext of type CharactersViewModel, so
        // selection goes to that view model and not to the row's own item.
        tap.SetBinding(TapGestureRecognizer.CommandProperty,
            new Binding("SelectCmd", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(CharactersViewModel))));
        // "." passes the row's whole bound item as the command parameter.
        tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        card.GestureRecognizers.Add(tap);

        // Added first so it lies behind the bar and the text.
        var selectedBack = new BoxView();
        selectedBack.SetValue(BoxView.ColorProperty, FindResource("TkPanel"));
        selectedBack.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSelected"));
        card.Children.Add(selectedBack);

        // With Start alignment the bar keeps its 3-unit width at the left edge instead of
        // stretching across the card.
        var selectedBar = new BoxView
        {
            WidthRequest = 3d,
            HorizontalOptions = LayoutOptions.Start,
        };
        selectedBar.SetValue(BoxView.ColorProperty, FindResource("TkAccent"));
        selectedBar.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsSelected"));
        card.Children.Add(selectedBar);

        // The two 2* columns split the leftover width equally. For example, a 600-wide row loses
        // 12 to padding and 36 to three gaps, then 112 and an 88-wide button, leaving 176 for each
        // star column.
        var columns = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(2d, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(112d)),
                new ColumnDefinition(new GridLength(2d, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12d,
            Padding = new Thickness(12d, 8d, 0d, 8d),
        };

        var nameStack = new VerticalStackLayout { VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(nameStack, 0);

        var nameLabel = new Label();
        nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
        nameLabel.SetValue(VisualElement.StyleProperty, FindResource("RowName"));
        nameStack.Children.Add(nameLabel);

        var detailLabel = new Label();
        detailLabel.SetBinding(Label.TextProperty, new Binding("Detail"));
        detailLabel.SetValue(VisualElement.StyleProperty, FindResource("RowDetail"));
        nameStack.Children.Add(detailLabel);
        columns.Children.Add(nameStack);

        var accountLabel = new Label();
        Grid.SetColumn(accountLabel, 1);
        accountLabel.SetBinding(Label.TextProperty, new Binding("AccountText"));
        accountLabel.SetValue(VisualElement.StyleProperty, FindResource("RowDetail"));
        accountLabel.VerticalOptions = LayoutOptions.Center;
        columns.Children.Add(accountLabel);

        var squadsLabel = new Label();
        Grid.SetColumn(squadsLabel, 2);
        squadsLabel.SetBinding(Label.TextProperty, new Binding("SquadsText"));
        squadsLabel.SetValue(VisualElement.StyleProperty, FindResource("RowDetail"));
        squadsLabel.VerticalOptions = LayoutOptions.Center;
        columns.Children.Add(squadsLabel);

        var launchButton = new Button();
        Grid.SetColumn(launchButton, 3);
        IMarkupExtension<BindingBase> launchText = new TranslateExtension { Key = "Chars_Launch" };
        // ProvideValue gets null because there is no XAML service provider when the template is
        // built in code.
        launchButton.SetBinding(Button.TextProperty, launchText.ProvideValue(null!));
        launchButton.SetValue(VisualElement.StyleProperty, FindResource("BtnSecondary"));
        launchButton.VerticalOptions = LayoutOptions.Center;
        launchButton.MinimumWidthRequest = 88d;
        launchButton.HeightRequest = 32d;
        launchButton.MinimumHeightRequest = 32d;
        launchButton.CornerRadius = 6;
        launchButton.Padding = new Thickness(12d, 0d);
        // Uses the same ancestor lookup as the tap, so launching targets the same view model.
        launchButton.SetBinding(Button.CommandProperty,
            new Binding("LaunchCmd", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(CharactersViewModel))));
        launchButton.SetBinding(Button.CommandParameterProperty, new Binding("."));
        columns.Children.Add(launchButton);

        // Added last so the text and button are drawn above both highlight layers.
        card.Children.Add(columns);
        root.Children.Add(card);
        return root;
    });

    /// <summary>ページ → アプリの順にリソースを引く（StaticResource 相当）。</summary>
    private object FindResource(string key)
    {
        // Page resources are checked first, so a page key overrides an application key of the same
        // name.
        if (Resources.TryGetValue(key, out var value))
            return value;
        // Application.Current is checked for null before its resources are read.
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }
}
