/*
 * Builds the remote-link settings view in code, binding each control's visibility, text and
 * commands to view model properties and localized strings.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages.Sections;

public partial class RemoteLinkSection : ContentView
{
    /// <summary>
    /// Style and colour lookups check this view's own Resources first, then fall back to the
    /// application's dictionary.
    /// </summary>
    private void InitializeComponent()
    {
        BindingBase Tr(string key) =>
            new TranslateExtension { Key = key }.ProvideValue(null!);

        object Resource(string key) =>
            Resources.TryGetValue(key, out object? value) ? value : Application.Current!.Resources[key];

        Style StyleOf(string key) => (Style)Resource(key);

        VerticalStackLayout layout = new VerticalStackLayout { Spacing = 22 };

        // Header: title, intro text and "new connection"
        Grid header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
        };

        VerticalStackLayout headerText = new VerticalStackLayout { Spacing = 4 };

        Label title = new Label { Style = StyleOf("PageTitle") };
        title.SetBinding(Label.TextProperty, Tr("RemoteLink_Title"));
        headerText.Add(title);

        Span noneConnectedSpan = new Span { FontAttributes = FontAttributes.Bold };
        noneConnectedSpan.SetBinding(Span.TextProperty, Tr("RemoteLinkSettings_NoneConnected"));
        noneConnectedSpan.SetValue(Span.TextColorProperty, Resource("TkGood"));
        Span introSpan = new Span();
        introSpan.SetBinding(Span.TextProperty, Tr("RemoteLinkSettings_Intro"));
        Label idleIntro = new Label
        {
            Style = StyleOf("PageIntro"),
            FormattedText = new FormattedString
            {
                Spans = { noneConnectedSpan, new Span { Text = " " }, introSpan },
            },
        };
        idleIntro.SetBinding(VisualElement.IsVisibleProperty, nameof(RemoteLinkViewModel.IsRemoteIdle));
        headerText.Add(idleIntro);

        Label linkedIntro = new Label { Style = StyleOf("PageIntro") };
        linkedIntro.SetBinding(Label.TextProperty, Tr("RemoteLinkSettings_Intro"));
        linkedIntro.SetBinding(VisualElement.IsVisibleProperty, nameof(RemoteLinkViewModel.HasRemoteLink));
        headerText.Add(linkedIntro);

        header.Add(headerText, 0);

        Button newConnection = new Button
        {
            Style = StyleOf("BtnPrimary"),
            VerticalOptions = LayoutOptions.Start,
        };
        newConnection.SetBinding(Button.TextProperty, Tr("RemoteLinkSettings_NewConnection"));
        newConnection.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.NewConnectionCmd));
        header.Add(newConnection, 1);

        layout.Add(header);

        // Active connection detail
        Label connectionDetail = new Label
        {
            Style = StyleOf("RowName"),
            FontAttributes = FontAttributes.Bold,
        };
        connectionDetail.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.ConnectionDetail));
        connectionDetail.SetBinding(VisualElement.IsVisibleProperty, nameof(RemoteLinkViewModel.IsRemoteActive));
        layout.Add(connectionDetail);

        // Connected to a remote computer: chip, description and disconnect
        Grid connectedRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 12,
        };
        connectedRow.SetBinding(VisualElement.IsVisibleProperty, nameof(RemoteLinkViewModel.IsConnectedToRemote));

        VerticalStackLayout connectedText = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
        };

        Label chip = new Label
        {
            Style = StyleOf("RowName"),
            FontAttributes = FontAttributes.Bold,
        };
        chip.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.ChipText));
        connectedText.Add(chip);

        Label youControl = new Label { Style = StyleOf("RowDetail") };
        youControl.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.YouControlText));
        connectedText.Add(youControl);

        connectedRow.Add(connectedText, 0);

        Button disconnect = new Button
        {
            Style = StyleOf("BtnSecondary"),
            VerticalOptions = LayoutOptions.Center,
        };
        disconnect.SetBinding(Button.TextProperty, Tr("Launch_Disconnect"));
        disconnect.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.DisconnectCmd));
        connectedRow.Add(disconnect, 1);

        layout.Add(connectedRow);

        // This computer: display name
        VerticalStackLayout thisComputer = new VerticalStackLayout { Spacing = 6 };

        Label thisComputerTitle = new Label { Style = StyleOf("SectionTitle") };
        thisComputerTitle.SetBinding(Label.TextProperty, Tr("RemoteLinkSettings_ThisComputer"));
        thisComputer.Add(thisComputerTitle);

        Grid nameRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(260)),
            },
            ColumnSpacing = 12,
        };

        Label nameLabel = new Label
        {
            Style = StyleOf("RowName"),
            VerticalOptions = LayoutOptions.Center,
        };
        nameLabel.SetBinding(Label.TextProperty, Tr("RemoteLinkSettings_ComputerName"));
        nameRow.Add(nameLabel, 0);

        Entry nameEntry = new Entry
        {
            HeightRequest = 32,
            MaxLength = 64,
        };
        nameEntry.SetBinding(SemanticProperties.DescriptionProperty, Tr("RemoteLinkSettings_ComputerName"));
        nameEntry.SetBinding(Entry.TextProperty, nameof(RemoteLinkViewModel.ComputerName));
        nameRow.Add(nameEntry, 1);

        thisComputer.Add(nameRow);
        layout.Add(thisComputer);

        layout.Add(new BoxView { Style = StyleOf("Hairline") });

        // Allow without asking
        Grid allowRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 16,
        };

        VerticalStackLayout allowText = new VerticalStackLayout { Spacing = 4 };

        Label allowLabel = new Label { Style = StyleOf("RowName") };
        allowLabel.SetBinding(Label.TextProperty, Tr("RemoteLinkSettings_AllowNoAsk"));
        allowText.Add(allowLabel);

        Label allowHint = new Label { Style = StyleOf("RowDetail") };
        allowHint.SetBinding(Label.TextProperty, Tr("RemoteLinkSettings_AllowNoAskHint"));
        allowText.Add(allowHint);

        allowRow.Add(allowText, 0);

        Switch allowSwitch = new Switch { VerticalOptions = LayoutOptions.Center };
        allowSwitch.SetBinding(SemanticProperties.DescriptionProperty, Tr("RemoteLinkSettings_AllowNoAsk"));
        allowSwitch.SetBinding(Switch.IsToggledProperty, nameof(RemoteLinkViewModel.AllowWithoutAsking));
        allowRow.Add(allowSwitch, 1);

        layout.Add(allowRow);

        layout.Add(new BoxView { Style = StyleOf("Hairline") });

        // Trusted controllers
        VerticalStackLayout trusted = new VerticalStackLayout { Spacing = 8 };

        Label trustedTitle = new Label { Style = StyleOf("SectionTitle") };
        trustedTitle.SetBinding(Label.TextProperty, Tr("RemoteLinkSettings_Trusted"));
        trusted.Add(trustedTitle);

        Label trustedEmpty = new Label { Style = StyleOf("RowDetail") };
        trustedEmpty.SetBinding(Label.TextProperty, Tr("RemoteLinkSettings_TrustedEmpty"));
        trustedEmpty.SetBinding(VisualElement.IsVisibleProperty, nameof(RemoteLinkViewModel.HasNoTrusted));
        trusted.Add(trustedEmpty);

        VerticalStackLayout trustedList = new VerticalStackLayout { Spacing = 10 };
        trustedList.SetBinding(BindableLayout.ItemsSourceProperty, nameof(RemoteLinkViewModel.TrustedRows));
        BindableLayout.SetItemTemplate(trustedList, new DataTemplate(new TrustedRowTemplate { root = this }.LoadDataTemplate));
        trusted.Add(trustedList);

        Label lastError = new Label { Style = StyleOf("RowDetail") };
        lastError.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.LastError));
        lastError.SetBinding(VisualElement.IsVisibleProperty, nameof(RemoteLinkViewModel.HasError));
        lastError.SetValue(Label.TextColorProperty, Resource("TkBad"));
        trusted.Add(lastError);

        Button forgetAll = new Button
        {
            Style = StyleOf("TextLink"),
            HorizontalOptions = LayoutOptions.Start,
        };
        forgetAll.SetBinding(Button.TextProperty, Tr("RemoteLinkSettings_ForgetAll"));
        forgetAll.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.ForgetAllCmd));
        forgetAll.SetBinding(VisualElement.IsVisibleProperty, nameof(RemoteLinkViewModel.HasTrusted));
        trusted.Add(forgetAll);

        layout.Add(trusted);

        layout.Add(new BoxView { Style = StyleOf("Hairline") });

        // Recent activity
        VerticalStackLayout recent = new VerticalStackLayout { Spacing = 8 };

        Grid recentHeader = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            },
        };

        Label recentTitle = new Label
        {
            Style = StyleOf("SectionTitle"),
            VerticalOptions = LayoutOptions.Center,
        };
        recentTitle.SetBinding(Label.TextProperty, Tr("RemoteLinkSettings_Recent"));
        recentHeader.Add(recentTitle, 0);

        Button fullLog = new Button { Style = StyleOf("TextLink") };
        fullLog.SetBinding(Button.TextProperty, Tr("RemoteLinkSettings_FullLog"));
        fullLog.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.OpenLogCmd));
        recentHeader.Add(fullLog, 1);

        recent.Add(recentHeader);

        Label recentNone = new Label { Style = StyleOf("RowDetail") };
        recentNone.SetBinding(Label.TextProperty, Tr("RemoteLinkSettings_RecentNone"));
        recentNone.SetBinding(VisualElement.IsVisibleProperty, nameof(RemoteLinkViewModel.HasNoActivity));
        recent.Add(recentNone);

        VerticalStackLayout recentList = new VerticalStackLayout { Spacing = 4 };
        recentList.SetBinding(BindableLayout.ItemsSourceProperty, nameof(RemoteLinkViewModel.RecentActivity));
        BindableLayout.SetItemTemplate(recentList, new DataTemplate(new RecentActivityTemplate { root = this }.LoadDataTemplate));
        recent.Add(recentList);

        layout.Add(recent);

        Content = layout;
    }

    private sealed partial class TrustedRowTemplate
    {
        /// <summary>
        /// Set to this section when the item template is created.
        /// </summary>
        public RemoteLinkSection? root;
    }

    private sealed partial class RecentActivityTemplate
    {
        public RemoteLinkSection? root;
    }
}
