/*
 * Builds the keymaps editor in code: a header, then three columns whose texts come from Tr, whose
 * styles come from Res, and whose lists and visibility bind to the KeyMapsViewModel's selected
 * keymap and action.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages.Sections;

/// <summary>Keymaps editor: pick a keymap, then edit its keys and macro steps.</summary>
public partial class KeyMapsSection : ContentView
{
    public KeyMapsSection() => InitializeComponent();

    private void InitializeComponent()
    {
        var root = new VerticalStackLayout { Spacing = 14 };

        // Header: intro text and "new keymap" button.
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12
        };
        var intro = new Label { Style = (Style)Res("PageIntro"), VerticalOptions = LayoutOptions.End };
        intro.SetBinding(Label.TextProperty, Tr("KeyMaps_ISBoxerStyleKeyMapsNamed"));
        header.Add(intro, 0);
        var newKeyMap = new Button { Style = (Style)Res("BtnPrimary") };
        newKeyMap.SetBinding(Button.TextProperty, Tr("KeyMaps_NewKeyMap"));
        newKeyMap.SetBinding(Button.CommandProperty, static (KeyMapsViewModel vm) => vm.AddKeyMapCmd);
        header.Add(newKeyMap, 1);
        var sendKey = new Button { Style = (Style)Res("BtnSecondary") };
        sendKey.SetBinding(Button.TextProperty, Tr("Km_SendKeyTitle"));
        sendKey.SetBinding(Button.CommandProperty, static (KeyMapsViewModel vm) => vm.SendKeyCmd);
        header.Add(sendKey, 2);
        root.Add(header);

        root.Add(new BoxView { Style = (Style)Res("Hairline") });

        var columns = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(200)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 28
        };

        // Column 0: keymap list.
        var mapsColumn = new VerticalStackLayout { Spacing = 0 };
        var mapsHeader = new Label { Style = (Style)Res("ColumnHeader"), Margin = new Thickness(0, 0, 0, 6) };
        mapsHeader.SetBinding(Label.TextProperty, Tr("KeyMaps_KeyMaps3"));
        mapsColumn.Add(mapsHeader);
        var noMaps = new Label { Style = (Style)Res("Hint") };
        noMaps.SetBinding(Label.TextProperty, Tr("KeyMaps_NoKeyMapsYetNew"));
        noMaps.SetBinding(VisualElement.IsVisibleProperty, static (KeyMapsViewModel vm) => vm.HasNoMaps);
        mapsColumn.Add(noMaps);
        var mapsList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            HeightRequest = 300,
            ItemTemplate = new DataTemplate(CreateKeyMapRow)
        };
        mapsList.SetBinding(ItemsView.ItemsSourceProperty, static (KeyMapsViewModel vm) => vm.KeyMaps);
        mapsList.SetBinding(SelectableItemsView.SelectedItemProperty, static (KeyMapsViewModel vm) => vm.SelectedKeyMap);
        mapsColumn.Add(mapsList);
        columns.Add(mapsColumn, 0);

        // Column 1: keys of the selected keymap.
        var keysColumn = new VerticalStackLayout { Spacing = 0 };
        keysColumn.SetBinding(VisualElement.IsVisibleProperty, static (KeyMapsViewModel vm) => vm.IsKeyMapSelected);

        var keysHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 6)
        };
        var keysTitle = new Label
        {
            Style = (Style)Res("SectionTitle"),
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        keysTitle.SetBinding(Label.TextProperty, static (KeyMapsViewModel vm) => vm.KeysTitle);
        keysHeader.Add(keysTitle, 0);
        var rename = new Button { Style = (Style)Res("TextLink") };
        rename.SetBinding(Button.TextProperty, Tr("Km_RenameShort"));
        rename.SetBinding(Button.CommandProperty, static (KeyMapsViewModel vm) => vm.RenameKeyMapCmd);
        keysHeader.Add(rename, 1);
        var delete = new Button
        {
            Style = (Style)Res("TextLink"),
            TextColor = (Color)Res("TkBad"),
            BorderColor = (Color)Res("TkDestructiveLine")
        };
        delete.SetBinding(Button.TextProperty, Tr("Common_Delete"));
        delete.SetBinding(Button.CommandProperty, static (KeyMapsViewModel vm) => vm.RemoveKeyMapCmd);
        keysHeader.Add(delete, 2);
        keysColumn.Add(keysHeader);

        var appliesRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            MinimumHeightRequest = 48
        };
        var appliesLabel = new Label { Style = (Style)Res("RowDetail"), VerticalOptions = LayoutOptions.Center };
        appliesLabel.SetBinding(Label.TextProperty, Tr("Km_AppliesTo"));
        appliesRow.Add(appliesLabel, 0);
        var appliesPicker = new Picker { WidthRequest = 180, VerticalOptions = LayoutOptions.Center };
        appliesPicker.SetBinding(SemanticProperties.DescriptionProperty, Tr("Km_AppliesTo"));
        appliesPicker.SetBinding(Picker.ItemsSourceProperty, static (KeyMapsViewModel vm) => vm.AppliesOptions);
        appliesPicker.SetBinding(Picker.SelectedItemProperty, static (KeyMapsViewModel vm) => vm.SelectedApplies);
        appliesRow.Add(appliesPicker, 1);
        keysColumn.Add(appliesRow);

        var noActions = new Label { Style = (Style)Res("Hint") };
        noActions.SetBinding(Label.TextProperty, Tr("KeyMaps_NoActionsYetAddAction"));
        noActions.SetBinding(VisualElement.IsVisibleProperty, static (KeyMapsViewModel vm) => vm.HasNoActions);
        keysColumn.Add(noActions);
        var actionsList = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            HeightRequest = 230,
            ItemTemplate = new DataTemplate(new ActionRowTemplate().LoadDataTemplate)
        };
        actionsList.SetBinding(ItemsView.ItemsSourceProperty, static (KeyMapsViewModel vm) => vm.Actions);
        actionsList.SetBinding(SelectableItemsView.SelectedItemProperty, static (KeyMapsViewModel vm) => vm.SelectedAction);
        keysColumn.Add(actionsList);
        var addKey = new Button
        {
            Style = (Style)Res("TextLink"),
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 10, 0, 0)
        };
        addKey.SetBinding(Button.TextProperty, Tr("Km_AddKey"));
        addKey.SetBinding(Button.CommandProperty, static (KeyMapsViewModel vm) => vm.AddActionCmd);
        keysColumn.Add(addKey);
        columns.Add(keysColumn, 1);

        // Column 2: steps of the selected key and a send test.
        var stepsColumn = new VerticalStackLayout { Spacing = 0 };
        stepsColumn.SetBinding(VisualElement.IsVisibleProperty, static (KeyMapsViewModel vm) => vm.IsActionSelected);
        var stepsTitle = new Label { Style = (Style)Res("SectionTitle"), LineBreakMode = LineBreakMode.TailTruncation };
        stepsTitle.SetBinding(Label.TextProperty, static (KeyMapsViewModel vm) => vm.StepsTitle);
        stepsColumn.Add(stepsTitle);
        var stepsOrder = new Label { Style = (Style)Res("RowDetail"), Margin = new Thickness(0, 2, 0, 6) };
        stepsOrder.SetBinding(Label.TextProperty, Tr("Km_StepsOrder"));
        stepsColumn.Add(stepsOrder);
        var noSteps = new Label { Style = (Style)Res("Hint") };
        noSteps.SetBinding(Label.TextProperty, Tr("Km_NoStepsYet"));
        noSteps.SetBinding(VisualElement.IsVisibleProperty, static (KeyMapsViewModel vm) => vm.HasNoSteps);
        stepsColumn.Add(noSteps);
        var stepsList = new VerticalStackLayout { Spacing = 0 };
        stepsList.SetBinding(BindableLayout.ItemsSourceProperty, static (KeyMapsViewModel vm) => vm.StepRows);
        BindableLayout.SetItemTemplate(stepsList, new DataTemplate(new StepRowTemplate { root = this }.LoadDataTemplate));
        stepsColumn.Add(stepsList);
        var addStep = new Button
        {
            Style = (Style)Res("TextLink"),
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 10, 0, 0)
        };
        addStep.SetBinding(Button.TextProperty, Tr("Km_AddStepBtn"));
        addStep.SetBinding(Button.CommandProperty, static (KeyMapsViewModel vm) => vm.AddKeystrokeCmd);
        stepsColumn.Add(addStep);
        stepsColumn.Add(new BoxView { Style = (Style)Res("Hairline"), Margin = new Thickness(0, 16, 0, 12) });

        var tryRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10
        };
        var tryTexts = new VerticalStackLayout { Spacing = 2 };
        var tryTitle = new Label { Style = (Style)Res("RowName"), FontAttributes = FontAttributes.Bold };
        tryTitle.SetBinding(Label.TextProperty, Tr("Km_TryItNow"));
        tryTexts.Add(tryTitle);
        var tryText = new Label { Style = (Style)Res("RowDetail") };
        tryText.SetBinding(Label.TextProperty, static (KeyMapsViewModel vm) => vm.TryItText);
        tryTexts.Add(tryText);
        var lastBroadcast = new Label { Style = (Style)Res("RowDetail"), LineBreakMode = LineBreakMode.WordWrap };
        lastBroadcast.SetBinding(Label.TextProperty, static (KeyMapsViewModel vm) => vm.LastBroadcastText);
        lastBroadcast.SetBinding(VisualElement.IsVisibleProperty, static (KeyMapsViewModel vm) => vm.HasLastBroadcast);
        var failedTrigger = new DataTrigger(typeof(Label))
        {
            Binding = BindingBase.Create(static (KeyMapsViewModel vm) => vm.LastBroadcastFailed),
            Value = "True"
        };
        failedTrigger.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Res("TkWarn") });
        lastBroadcast.Triggers.Add(failedTrigger);
        tryTexts.Add(lastBroadcast);
        tryRow.Add(tryTexts, 0);
        var send = new Button { Style = (Style)Res("BtnSecondary"), VerticalOptions = LayoutOptions.Start };
        send.SetBinding(Button.TextProperty, Tr("Km_Send"));
        send.SetBinding(Button.CommandProperty, static (KeyMapsViewModel vm) => vm.TrySendCmd);
        tryRow.Add(send, 1);
        stepsColumn.Add(tryRow);

        // The key sent to a chosen target: "Send to" and the action's keystrokes fired there.
        var fireRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 10,
            MinimumHeightRequest = 48
        };
        var sendToLabel = new Label { Style = (Style)Res("RowDetail"), VerticalOptions = LayoutOptions.Center };
        sendToLabel.SetBinding(Label.TextProperty, Tr("KeyMaps_SendTo"));
        fireRow.Add(sendToLabel, 0);
        var sendToPicker = new Picker { WidthRequest = 180, VerticalOptions = LayoutOptions.Center };
        sendToPicker.SetBinding(SemanticProperties.DescriptionProperty, Tr("KeyMaps_SendTo"));
        sendToPicker.SetBinding(Picker.ItemsSourceProperty, static (KeyMapsViewModel vm) => vm.BroadcastTargets);
        sendToPicker.SetBinding(Picker.SelectedItemProperty, static (KeyMapsViewModel vm) => vm.SelectedBroadcastTarget);
        fireRow.Add(sendToPicker, 1);
        var fire = new Button { Style = (Style)Res("BtnSecondary"), VerticalOptions = LayoutOptions.Center };
        fire.SetBinding(Button.TextProperty, Tr("Km_FireAction"));
        fire.SetBinding(Button.CommandProperty, static (KeyMapsViewModel vm) => vm.FireActionCmd);
        fireRow.Add(fire, 2);
        stepsColumn.Add(fireRow);
        columns.Add(stepsColumn, 2);

        root.Add(columns);
        Content = root;
    }

    private static BindingBase Tr(string key) =>
        new TranslateExtension { Key = key }.ProvideValue(null!);

    /// <summary>
    /// Looks in this view's own resources first, then in the application's; a key found in neither
    /// throws instead of returning null.
    /// </summary>
    private object Res(string key)
    {
        if (Resources.TryGetValue(key, out var local))
            return local;
        if (Application.Current is { } app && app.Resources.TryGetValue(key, out var shared))
            return shared;
        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }
}
