/*
 * Builds the onboarding page in code, with a step list beside the current step's panel, all bound
 * to view-model properties.
 */
using Microsoft.Maui.Controls.Xaml;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

[XamlFilePath("Pages\\OnboardingPage.xaml")]
public partial class OnboardingPage : ContentPage
{
    /// <summary>
    /// Res looks in the page's resources first, then the application's, and returns null when
    /// neither has the key.
    /// </summary>
    private void InitializeComponent()
    {
        BindingBase Tr(string key) =>
            new TranslateExtension { Key = key }.ProvideValue(null!);

        object? Res(string key)
        {
            if (Resources.TryGetValue(key, out var value))
                return value;
            Application.Current?.Resources.TryGetValue(key, out value);
            return value;
        }

        SetBinding(TitleProperty, Tr("Onboarding_SetupGuide"));

        // Header
        var pageTitle = new Label { Style = (Style)Res("PageTitle") };
        pageTitle.SetBinding(Label.TextProperty, Tr("Onb_Title"));
        var pageIntro = new Label { Style = (Style)Res("PageIntro") };
        pageIntro.SetBinding(Label.TextProperty, Tr("Onb_Intro"));
        var header = new VerticalStackLayout { Spacing = 4, Children = { pageTitle, pageIntro } };

        // Left column: steps and checks
        var stepList = new VerticalStackLayout();
        stepList.SetBinding(BindableLayout.ItemsSourceProperty, "Steps");
        BindableLayout.SetItemTemplate(stepList, new DataTemplate(LoadDataTemplate));

        var stepsRule = new BoxView { Style = (Style)Res("Hairline"), Margin = new Thickness(0, 0, 0, 12) };

        var checksLine = new Label { Style = (Style)Res("RowDetail") };
        checksLine.SetBinding(Label.TextProperty, "ChecksLine");

        var checksVerdict = new Label
        {
            Style = (Style)Res("RowName"),
            TextColor = (Color)Res("TkGood"),
            Margin = new Thickness(0, 4, 0, 0),
        };
        checksVerdict.SetBinding(Label.TextProperty, "ChecksVerdict");
        checksVerdict.Triggers.Add(new DataTrigger(typeof(Label))
        {
            Binding = new Binding("ChecksNotGood"),
            Value = "True",
            Setters = { new Setter { Property = Label.TextColorProperty, Value = Res("TkWarn") } },
        });

        var detailsButton = new Button
        {
            Style = (Style)Res("TextLink"),
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 8, 0, 0),
        };
        detailsButton.SetBinding(Button.TextProperty, Tr("Onb_Details"));
        detailsButton.SetBinding(Button.CommandProperty, "DetailsCmd");

        var stepsColumn = new VerticalStackLayout
        {
            Spacing = 0,
            Padding = new Thickness(0, 0, 28, 0),
            Children = { stepList, stepsRule, checksLine, checksVerdict, detailsButton },
        };
        Grid.SetColumn(stepsColumn, 0);
        stepsColumn.SetBinding(SemanticProperties.DescriptionProperty, Tr("Onb_StepsLabel"));

        // Right column: current step
        var divider = new BoxView { Style = (Style)Res("HairlineVertical") };

        var progress = new Label { Style = (Style)Res("GroupLabel"), TextTransform = TextTransform.Uppercase };
        progress.SetBinding(Label.TextProperty, "ProgressText");

        var stepTitle = new Label { Style = (Style)Res("SectionTitle"), FontSize = 20 };
        SemanticProperties.SetHeadingLevel(stepTitle, SemanticHeadingLevel.Level2);
        stepTitle.SetBinding(Label.TextProperty, "CurrentStep.Title");

        var stepDescription = new Label { Style = (Style)Res("PageIntro") };
        stepDescription.SetBinding(Label.TextProperty, "CurrentStep.Description");

        // Game section
        var gamePath = new Label { Style = (Style)Res("RowDetail") };
        gamePath.SetBinding(Label.TextProperty, "GamePathLine");

        var changeGameButton = new Button { Style = (Style)Res("BtnSecondary"), HorizontalOptions = LayoutOptions.Start };
        changeGameButton.SetBinding(Button.TextProperty, Tr("Onb_ChangeGame"));
        changeGameButton.SetBinding(Button.CommandProperty, "EditLaunchCmd");

        var gameSection = new VerticalStackLayout { Spacing = 10, Children = { gamePath, changeGameButton } };
        gameSection.SetBinding(VisualElement.IsVisibleProperty, "ShowGame");

        // Character section
        var nameLabel = new Label { Style = (Style)Res("GroupLabel") };
        nameLabel.SetBinding(Label.TextProperty, Tr("Chars_FieldName"));
        var nameEntry = new Entry { HeightRequest = 32 };
        nameEntry.SetBinding(SemanticProperties.DescriptionProperty, Tr("Chars_FieldName"));
        nameEntry.SetBinding(Entry.TextProperty, "EditName");
        var nameField = new VerticalStackLayout { Spacing = 4, Children = { nameLabel, nameEntry } };

        var serverLabel = new Label { Style = (Style)Res("GroupLabel") };
        serverLabel.SetBinding(Label.TextProperty, Tr("Chars_FieldServer"));
        var serverEntry = new Entry { HeightRequest = 32 };
        serverEntry.SetBinding(SemanticProperties.DescriptionProperty, Tr("Chars_FieldServer"));
        serverEntry.SetBinding(Entry.TextProperty, "EditServer");
        var knownServers = new Picker { MinimumWidthRequest = 120, WidthRequest = 150 };
        Grid.SetColumn(knownServers, 1);
        knownServers.SetBinding(SemanticProperties.DescriptionProperty, Tr("Chars_ServerKnown"));
        knownServers.SetBinding(Picker.ItemsSourceProperty, "KnownServers");
        knownServers.SetBinding(Picker.SelectedItemProperty, "SelectedKnownServer");
        var serverRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 8,
            Children = { serverEntry, knownServers },
        };
        var serverField = new VerticalStackLayout { Spacing = 4, Children = { serverLabel, serverRow } };

        var accountLabel = new Label { Style = (Style)Res("GroupLabel") };
        accountLabel.SetBinding(Label.TextProperty, Tr("Chars_FieldAccount"));
        var accountEntry = new Entry { HeightRequest = 32 };
        accountEntry.SetBinding(SemanticProperties.DescriptionProperty, Tr("Chars_FieldAccount"));
        accountEntry.SetBinding(Entry.TextProperty, "EditAccountName");
        var accountField = new VerticalStackLayout { Spacing = 4, Children = { accountLabel, accountEntry } };
        Grid.SetColumn(accountField, 1);

        var serverAccountRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 12,
            Children = { serverField, accountField },
        };

        var passwordLabel = new Label { Style = (Style)Res("GroupLabel") };
        passwordLabel.SetBinding(Label.TextProperty, Tr("Chars_FieldPassword"));
        var passwordEntry = new Entry { IsPassword = true, HeightRequest = 32 };
        passwordEntry.SetBinding(SemanticProperties.DescriptionProperty, Tr("Chars_FieldPassword"));
        passwordEntry.SetBinding(Entry.TextProperty, "EditPassword");
        passwordEntry.SetBinding(Entry.PlaceholderProperty, Tr("Chars_FieldPassword"));
        var passwordField = new VerticalStackLayout { Spacing = 4, Children = { passwordLabel, passwordEntry } };

        var characterStatus = new Label { Style = (Style)Res("DangerText") };
        characterStatus.SetBinding(Label.TextProperty, "Status");

        var characterMore = new Label { Style = (Style)Res("RowDetail") };
        characterMore.SetBinding(Label.TextProperty, Tr("Onb_S2More"));

        var characterForm = new VerticalStackLayout
        {
            Spacing = 10,
            Children = { nameField, serverAccountRow, passwordField, characterStatus, characterMore },
        };
        characterForm.SetBinding(BindingContextProperty, "Characters");

        var characterSection = new VerticalStackLayout { Children = { characterForm } };
        characterSection.SetBinding(VisualElement.IsVisibleProperty, "ShowCharacter");

        // Squad section
        var makeSquadButton = new Button { Style = (Style)Res("BtnSecondary"), HorizontalOptions = LayoutOptions.Start };
        makeSquadButton.SetBinding(Button.TextProperty, Tr("Onb_MakeSquad"));
        makeSquadButton.SetBinding(Button.CommandProperty, "MakeSquadCmd");

        var squadSection = new VerticalStackLayout { Spacing = 10, Children = { makeSquadButton } };
        squadSection.SetBinding(VisualElement.IsVisibleProperty, "ShowSquad");

        var footerRule = new BoxView { Style = (Style)Res("Hairline"), Margin = new Thickness(0, 12, 0, 0) };

        // Navigation
        var skipButton = new Button { Style = (Style)Res("TextLink"), HorizontalOptions = LayoutOptions.Start };
        skipButton.SetBinding(Button.TextProperty, Tr("Onboarding_SkipSetup"));
        skipButton.SetBinding(Button.CommandProperty, "SkipCmd");

        var backButton = new Button { Style = (Style)Res("TextLink") };
        Grid.SetColumn(backButton, 1);
        backButton.SetBinding(Button.TextProperty, Tr("Onboarding_Back"));
        backButton.SetBinding(Button.CommandProperty, "BackCmd");

        var nextButton = new Button { Style = (Style)Res("BtnPrimary") };
        Grid.SetColumn(nextButton, 2);
        nextButton.SetBinding(Button.TextProperty, "NextText");
        nextButton.SetBinding(Button.CommandProperty, "NextCmd");

        var navigation = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)),
            ColumnSpacing = 10,
            Children = { skipButton, backButton, nextButton },
        };

        var stepPanel = new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                progress, stepTitle, stepDescription,
                gameSection, characterSection, squadSection,
                footerRule, navigation,
            },
        };
        Grid.SetColumn(stepPanel, 1);

        var detailColumn = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 32,
            Children = { divider, stepPanel },
        };
        Grid.SetColumn(detailColumn, 1);

        var body = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(3, GridUnitType.Star))),
            ColumnSpacing = 0,
            Children = { stepsColumn, detailColumn },
        };

        var page = new VerticalStackLayout
        {
            Padding = new Thickness(32, 28, 36, 32),
            Spacing = 18,
            Children = { header, body },
        };

        Content = new Grid
        {
            Children = { new ScrollView { Content = page } },
        };
    }
}
