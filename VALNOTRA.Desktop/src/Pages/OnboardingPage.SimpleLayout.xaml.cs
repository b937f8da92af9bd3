/*
 * Builds the onboarding layout in code and binds each control to the view models.
 */
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class OnboardingPage : ContentPage
{
    public OnboardingPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The character panel takes its visibility from the page, because its own context is
    /// Characters.
    /// </summary>
    void InitializeComponent()
    {
        // Step indicator and progress
        var steps = new HorizontalStackLayout { Spacing = 12 };
        steps.SetBinding(BindableLayout.ItemsSourceProperty, static (OnboardingViewModel vm) => vm.Steps);

        var progress = new Label { FontSize = 12 };
        progress.SetBinding(Label.TextProperty, static (OnboardingViewModel vm) => vm.ProgressText);

        // System checks
        var checksLine = new Label();
        checksLine.SetBinding(Label.TextProperty, static (OnboardingViewModel vm) => vm.ChecksLine);

        var checksVerdict = new Label { FontAttributes = FontAttributes.Bold };
        checksVerdict.SetBinding(Label.TextProperty, static (OnboardingViewModel vm) => vm.ChecksVerdict);

        var details = new Button { Text = "Details" };
        details.SetBinding(IsVisibleProperty, static (OnboardingViewModel vm) => vm.ChecksNotGood);
        details.SetBinding(Button.CommandProperty, static (OnboardingViewModel vm) => vm.DetailsCmd);

        var checks = new VerticalStackLayout { Spacing = 6, Children = { checksLine, checksVerdict, details } };

        // Current step
        var title = new Label { FontSize = 22, FontAttributes = FontAttributes.Bold };
        title.SetBinding(Label.TextProperty, static (OnboardingViewModel vm) => vm.CurrentStep?.Title);

        var description = new Label();
        description.SetBinding(Label.TextProperty, static (OnboardingViewModel vm) => vm.CurrentStep?.Description);

        // Game executable
        var gamePath = new Label();
        gamePath.SetBinding(Label.TextProperty, static (OnboardingViewModel vm) => vm.GamePathLine);

        var editLaunch = new Button { Text = "Change" };
        editLaunch.SetBinding(Button.CommandProperty, static (OnboardingViewModel vm) => vm.EditLaunchCmd);

        var gamePanel = new VerticalStackLayout { Spacing = 6, Children = { gamePath, editLaunch } };
        gamePanel.SetBinding(IsVisibleProperty, static (OnboardingViewModel vm) => vm.ShowGame);

        // Character
        var editName = new Entry { Placeholder = "Character name" };
        editName.SetBinding(Entry.TextProperty, static (CharactersViewModel vm) => vm.EditName);

        var editServer = new Entry { Placeholder = "Server" };
        editServer.SetBinding(Entry.TextProperty, static (CharactersViewModel vm) => vm.EditServer);

        var knownServers = new Picker { Title = "Known servers" };
        knownServers.SetBinding(Picker.ItemsSourceProperty, static (CharactersViewModel vm) => vm.KnownServers);
        knownServers.SetBinding(Picker.SelectedItemProperty, static (CharactersViewModel vm) => vm.SelectedKnownServer);

        var editAccount = new Entry { Placeholder = "Account" };
        editAccount.SetBinding(Entry.TextProperty, static (CharactersViewModel vm) => vm.EditAccountName);

        var editPassword = new Entry { Placeholder = "Password", IsPassword = true };
        editPassword.SetBinding(Entry.TextProperty, static (CharactersViewModel vm) => vm.EditPassword);

        var status = new Label { FontSize = 12 };
        status.SetBinding(Label.TextProperty, static (CharactersViewModel vm) => vm.Status);

        var characterPanel = new VerticalStackLayout
        {
            Spacing = 6,
            Children = { editName, editServer, knownServers, editAccount, editPassword, status }
        };
        characterPanel.SetBinding(IsVisibleProperty, new Binding("BindingContext.ShowCharacter", source: this));
        characterPanel.SetBinding(BindingContextProperty, static (OnboardingViewModel vm) => vm.Characters);

        // Squad
        var makeSquad = new Button { Text = "Create squad" };
        makeSquad.SetBinding(Button.CommandProperty, static (OnboardingViewModel vm) => vm.MakeSquadCmd);

        var squadPanel = new VerticalStackLayout { Spacing = 6, Children = { makeSquad } };
        squadPanel.SetBinding(IsVisibleProperty, static (OnboardingViewModel vm) => vm.ShowSquad);

        // Navigation
        var skip = new Button { Text = "Skip" };
        skip.SetBinding(Button.CommandProperty, static (OnboardingViewModel vm) => vm.SkipCmd);

        var back = new Button { Text = "Back" };
        back.SetBinding(Button.CommandProperty, static (OnboardingViewModel vm) => vm.BackCmd);

        var next = new Button();
        next.SetBinding(Button.TextProperty, static (OnboardingViewModel vm) => vm.NextText);
        next.SetBinding(Button.CommandProperty, static (OnboardingViewModel vm) => vm.NextCmd);

        var navigation = new HorizontalStackLayout
        {
            Spacing = 8,
            HorizontalOptions = LayoutOptions.End,
            Children = { skip, back, next }
        };

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 24,
                Spacing = 12,
                Children =
                {
                    steps,
                    progress,
                    checks,
                    title,
                    description,
                    gamePanel,
                    characterPanel,
                    squadPanel,
                    navigation
                }
            }
        };
    }
}
