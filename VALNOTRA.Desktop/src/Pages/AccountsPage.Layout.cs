/*
 * Builds the accounts page's visual tree in code. On the left are a header with a filter box and
 * an add button, empty and no-match notices, and a templated character list. On the right is a
 * 360-wide editor panel, and its controls bind to CharactersViewModel properties and translated
 * keys. InitializeComponent must run before HeaderRow or FilterBox is used, and it registers both
 * in the page's name scope.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages
{
    public partial class AccountsPage : ContentPage, VALNOTRA.Desktop.Services.ITabPage
    {
        // Named parts of the layout below.
        Grid HeaderRow = null!;
        Entry FilterBox = null!;

        /// <summary>Loads one character row from the page's row template.</summary>
        private sealed class CharacterRowTemplate
        {
            public AccountsPage? root;
            public object[]? parentValues;

            /// <summary>
            /// Each call asks the page for a new row template and creates its content, so every
            /// list item gets its own controls; root must be set before the first row loads.
            /// </summary>
            public object LoadDataTemplate() => root!.CreateCharacterRowTemplate().CreateContent();
        }

        /// <summary>
        /// The split grid gives the list the remaining width, the divider its natural width and the
        /// editor a fixed 360.
        /// </summary>
        private void InitializeComponent()
        {
            SetBinding(Page.TitleProperty, Translate("AppShell_Accounts"));

            var rootGrid = new Grid();
            var split = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(360))),
                ColumnSpacing = 0,
            };

            // Left side: header, empty states and the character list.
            var leftScroll = new ScrollView();
            Grid.SetColumn(leftScroll, 0);
            var leftStack = new VerticalStackLayout
            {
                Padding = new Thickness(32, 28, 36, 32),
                Spacing = 16,
            };

            HeaderRow = new Grid
            {
                StyleId = "HeaderRow",
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 12,
            };

            var titleStack = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.End };
            Grid.SetColumn(titleStack, 0);
            var titleLabel = new Label { Style = StyleFor("PageTitle") };
            titleLabel.SetBinding(Label.TextProperty, Translate("Chars_Title"));
            titleStack.Children.Add(titleLabel);
            var introLabel = new Label { Style = StyleFor("PageIntro"), LineBreakMode = LineBreakMode.WordWrap };
            introLabel.SetBinding(Label.TextProperty, Translate("Chars_Intro"));
            titleStack.Children.Add(introLabel);
            HeaderRow.Children.Add(titleStack);

            var actionStack = new HorizontalStackLayout { Spacing = 12, VerticalOptions = LayoutOptions.End };
            Grid.SetColumn(actionStack, 1);
            FilterBox = new Entry
            {
                StyleId = "FilterBox",
                StyleClass = new List<string> { "SearchEntry" },
                HeightRequest = 32,
                WidthRequest = 240,
            };
            FilterBox.SetBinding(SemanticProperties.DescriptionProperty, Translate("Chars_Find"));
            FilterBox.SetBinding(Entry.PlaceholderProperty, Translate("Chars_Find"));
            FilterBox.SetBinding(Entry.TextProperty, static (CharactersViewModel vm) => vm.Filter);
            FilterBox.SetBinding(VisualElement.IsVisibleProperty, static (CharactersViewModel vm) => vm.HasAny);
            actionStack.Children.Add(FilterBox);
            var addButton = new Button { Style = StyleFor("BtnPrimary") };
            addButton.SetBinding(Button.TextProperty, Translate("Chars_Add"));
            addButton.SetBinding(Button.CommandProperty, static (CharactersViewModel vm) => vm.AddCmd);
            actionStack.Children.Add(addButton);
            HeaderRow.Children.Add(actionStack);
            leftStack.Children.Add(HeaderRow);

            INameScope nameScope = NameScope.GetNameScope(this) ?? new NameScope();
            NameScope.SetNameScope(this, nameScope);
            nameScope.RegisterName("HeaderRow", HeaderRow);
            nameScope.RegisterName("FilterBox", FilterBox);

            var emptyStack = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(0, 12) };
            emptyStack.SetBinding(VisualElement.IsVisibleProperty, static (CharactersViewModel vm) => vm.HasNoCharacters);
            var emptyLabel = new Label { Style = StyleFor("RowName") };
            emptyLabel.SetBinding(Label.TextProperty, Translate("Chars_Empty"));
            emptyStack.Children.Add(emptyLabel);
            var emptyHintLabel = new Label { Style = StyleFor("RowDetail") };
            emptyHintLabel.SetBinding(Label.TextProperty, Translate("Chars_EmptyHint"));
            emptyStack.Children.Add(emptyHintLabel);
            leftStack.Children.Add(emptyStack);

            var noMatchesLabel = new Label { Style = StyleFor("RowDetail") };
            noMatchesLabel.SetBinding(Label.TextProperty, Translate("Chars_NoMatches"));
            noMatchesLabel.SetBinding(VisualElement.IsVisibleProperty, static (CharactersViewModel vm) => vm.HasNoMatches);
            leftStack.Children.Add(noMatchesLabel);

            var rowsPanel = new VerticalStackLayout { Spacing = 0 };
            rowsPanel.SetBinding(VisualElement.IsVisibleProperty, static (CharactersViewModel vm) => vm.HasRows);

            var columnHeaders = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(112)),
                    new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 12,
                Padding = new Thickness(12, 0, 0, 8),
            };
            var characterHeader = new Label { Style = StyleFor("ColumnHeader") };
            Grid.SetColumn(characterHeader, 0);
            characterHeader.SetBinding(Label.TextProperty, Translate("Chars_ColCharacter"));
            columnHeaders.Children.Add(characterHeader);
            var accountHeader = new Label { Style = StyleFor("ColumnHeader") };
            Grid.SetColumn(accountHeader, 1);
            accountHeader.SetBinding(Label.TextProperty, Translate("Chars_ColAccount"));
            columnHeaders.Children.Add(accountHeader);
            var squadsHeader = new Label { Style = StyleFor("ColumnHeader") };
            Grid.SetColumn(squadsHeader, 2);
            squadsHeader.SetBinding(Label.TextProperty, Translate("Chars_ColSquads"));
            columnHeaders.Children.Add(squadsHeader);
            var buttonSpacer = new BoxView { WidthRequest = 88, Color = Colors.Transparent };
            Grid.SetColumn(buttonSpacer, 3);
            columnHeaders.Children.Add(buttonSpacer);
            rowsPanel.Children.Add(columnHeaders);

            var rowList = new VerticalStackLayout { Spacing = 0 };
            rowList.SetBinding(BindableLayout.ItemsSourceProperty, static (CharactersViewModel vm) => vm.Rows);
            var rowTemplate = new DataTemplate();
            var rowLoader = new CharacterRowTemplate
            {
                root = this,
                parentValues = new object[] { rowTemplate, rowList, rowsPanel, leftStack, leftScroll, split, rootGrid, this },
            };
            rowTemplate.LoadTemplate = rowLoader.LoadDataTemplate;
            BindableLayout.SetItemTemplate(rowList, rowTemplate);
            rowsPanel.Children.Add(rowList);

            var listHairline = new BoxView { Style = StyleFor("Hairline") };
            rowsPanel.Children.Add(listHairline);
            leftStack.Children.Add(rowsPanel);

            leftScroll.Content = leftStack;
            split.Children.Add(leftScroll);

            var divider = new BoxView { Style = StyleFor("HairlineVertical") };
            Grid.SetColumn(divider, 1);
            split.Children.Add(divider);

            // Right side: editor for the selected or new character.
            var rightScroll = new ScrollView();
            Grid.SetColumn(rightScroll, 2);
            var rightStack = new VerticalStackLayout
            {
                Padding = new Thickness(24, 28, 28, 32),
                Spacing = 12,
            };

            var selectHintLabel = new Label { Style = StyleFor("RowDetail") };
            selectHintLabel.SetBinding(Label.TextProperty, Translate("Chars_SelectHint"));
            selectHintLabel.SetBinding(VisualElement.IsVisibleProperty, static (CharactersViewModel vm) => vm.IsNotEditing);
            rightStack.Children.Add(selectHintLabel);

            var editor = new VerticalStackLayout { Spacing = 12 };
            editor.SetBinding(VisualElement.IsVisibleProperty, static (CharactersViewModel vm) => vm.IsEditing);

            var newTitleLabel = new Label { Style = StyleFor("SectionTitle") };
            newTitleLabel.SetBinding(Label.TextProperty, Translate("Chars_Add"));
            newTitleLabel.SetBinding(VisualElement.IsVisibleProperty, static (CharactersViewModel vm) => vm.IsNew);
            editor.Children.Add(newTitleLabel);

            var editTitleLabel = new Label { Style = StyleFor("SectionTitle") };
            editTitleLabel.SetBinding(Label.TextProperty, Translate("Chars_EditTitle"));
            editTitleLabel.SetBinding(VisualElement.IsVisibleProperty, static (CharactersViewModel vm) => vm.IsExisting);
            editor.Children.Add(editTitleLabel);

            var nameLabel = new Label { Style = StyleFor("GroupLabel") };
            nameLabel.SetBinding(Label.TextProperty, Translate("Chars_FieldName"));
            editor.Children.Add(nameLabel);
            var nameEntry = new Entry { HeightRequest = 32 };
            nameEntry.SetBinding(SemanticProperties.DescriptionProperty, Translate("Chars_FieldName"));
            nameEntry.SetBinding(Entry.TextProperty, static (CharactersViewModel vm) => vm.EditName);
            editor.Children.Add(nameEntry);

            var serverLabel = new Label { Style = StyleFor("GroupLabel") };
            serverLabel.SetBinding(Label.TextProperty, Translate("Chars_FieldServer"));
            editor.Children.Add(serverLabel);
            var serverRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 8,
            };
            var serverEntry = new Entry { HeightRequest = 32 };
            serverEntry.SetBinding(SemanticProperties.DescriptionProperty, Translate("Chars_FieldServer"));
            serverEntry.SetBinding(Entry.TextProperty, static (CharactersViewModel vm) => vm.EditServer);
            serverRow.Children.Add(serverEntry);
            var knownServerPicker = new Picker { WidthRequest = 180 };
            Grid.SetColumn(knownServerPicker, 1);
            knownServerPicker.SetBinding(SemanticProperties.DescriptionProperty, Translate("Chars_ServerKnown"));
            knownServerPicker.SetBinding(Picker.ItemsSourceProperty, static (CharactersViewModel vm) => vm.KnownServers);
            knownServerPicker.SetBinding(Picker.SelectedItemProperty, static (CharactersViewModel vm) => vm.SelectedKnownServer);
            serverRow.Children.Add(knownServerPicker);
            editor.Children.Add(serverRow);

            var accountLabel = new Label { Style = StyleFor("GroupLabel") };
            accountLabel.SetBinding(Label.TextProperty, Translate("Chars_FieldAccount"));
            editor.Children.Add(accountLabel);
            var accountEntry = new Entry { HeightRequest = 32 };
            accountEntry.SetBinding(SemanticProperties.DescriptionProperty, Translate("Chars_FieldAccount"));
            accountEntry.SetBinding(Entry.TextProperty, static (CharactersViewModel vm) => vm.EditAccountName);
            editor.Children.Add(accountEntry);

            var passwordLabel = new Label { Style = StyleFor("GroupLabel") };
            passwordLabel.SetBinding(Label.TextProperty, Translate("Chars_FieldPassword"));
            editor.Children.Add(passwordLabel);
            var passwordEntry = new Entry { IsPassword = true, HeightRequest = 32 };
            passwordEntry.SetBinding(SemanticProperties.DescriptionProperty, Translate("Chars_FieldPassword"));
            passwordEntry.SetBinding(Entry.TextProperty, static (CharactersViewModel vm) => vm.EditPassword);
            editor.Children.Add(passwordEntry);

            var passwordStateLabel = new Label { Style = StyleFor("RowDetail") };
            passwordStateLabel.SetBinding(Label.TextProperty, static (CharactersViewModel vm) => vm.PasswordState);
            editor.Children.Add(passwordStateLabel);

            var historyStack = new VerticalStackLayout { Spacing = 4 };
            historyStack.SetBinding(VisualElement.IsVisibleProperty, static (CharactersViewModel vm) => vm.IsExisting);
            var lastLaunchedLabel = new Label { Style = StyleFor("RowDetail") };
            lastLaunchedLabel.SetBinding(Label.TextProperty, static (CharactersViewModel vm) => vm.LastLaunchedText);
            historyStack.Children.Add(lastLaunchedLabel);
            var otherCharactersLabel = new Label { Style = StyleFor("RowDetail") };
            otherCharactersLabel.SetBinding(Label.TextProperty, static (CharactersViewModel vm) => vm.OtherCharactersText);
            historyStack.Children.Add(otherCharactersLabel);
            editor.Children.Add(historyStack);

            var statusLabel = new Label { Style = StyleFor("Hint") };
            statusLabel.SetBinding(Label.TextProperty, static (CharactersViewModel vm) => vm.Status);
            editor.Children.Add(statusLabel);

            var buttonRow = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 10,
                Padding = new Thickness(0, 8, 0, 0),
            };
            var deleteButton = new Button { Style = StyleFor("BtnDestructive") };
            Grid.SetColumn(deleteButton, 0);
            deleteButton.SetBinding(Button.TextProperty, Translate("Chars_Delete"));
            deleteButton.SetBinding(Button.CommandProperty, static (CharactersViewModel vm) => vm.DeleteCmd);
            deleteButton.SetBinding(VisualElement.IsVisibleProperty, static (CharactersViewModel vm) => vm.IsExisting);
            buttonRow.Children.Add(deleteButton);
            var saveButton = new Button { Style = StyleFor("BtnPrimary") };
            Grid.SetColumn(saveButton, 3);
            saveButton.SetBinding(Button.TextProperty, Translate("Chars_Save"));
            saveButton.SetBinding(Button.CommandProperty, static (CharactersViewModel vm) => vm.SaveCmd);
            buttonRow.Children.Add(saveButton);
            editor.Children.Add(buttonRow);

            rightStack.Children.Add(editor);
            rightScroll.Content = rightStack;
            split.Children.Add(rightScroll);

            rootGrid.Children.Add(split);
            Content = rootGrid;
        }

        /// <summary>
        /// ProvideValue is given no service provider, so each key becomes a standalone binding.
        /// </summary>
        private static BindingBase Translate(string key) =>
            new TranslateExtension { Key = key }.ProvideValue(null!);

        /// <summary>
        /// Page-level resources win over application resources. A key missing from both makes the
        /// application dictionary indexer throw, which fails page construction.
        /// </summary>
        private Style StyleFor(string key) =>
            (Style)(Resources.TryGetValue(key, out var value) ? value : Application.Current.Resources[key]);
    }
}
