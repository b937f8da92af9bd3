/*
 * Builds the remote-link popup's visual tree in code. Sections show or hide through bindings to
 * view-model flags for the connected, not-connected, code-present and bundle-result states, and
 * styles and colors come from application resources.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Layouts;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class RemoteLinkPopupPage : ContentPage
{
    Label CodeLabel;
    FlexLayout Boxes;

    static BindingBase Translate(string key) =>
        new TranslateExtension { Key = key }.ProvideValue(null!);

    /// <summary>
    /// Gives null when no application is running or the key is missing.
    /// </summary>
    static object? Resource(string key) =>
        Application.Current != null && Application.Current.Resources.TryGetValue(key, out var value) ? value : null;

    [MemberNotNull(nameof(CodeLabel), nameof(Boxes))]
    void InitializeComponent()
    {
        BackgroundColor = (Color)Resource("TkModalDim");
        SetBinding(TitleProperty, Translate("RemoteLink_Title"));

        var stack = new VerticalStackLayout { Spacing = 14 };

        // Header
        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        var titleLabel = new Label
        {
            Style = (Style)Resource("PageTitle"),
            FontSize = 20,
            VerticalOptions = LayoutOptions.Center
        };
        titleLabel.SetBinding(Label.TextProperty, Translate("RemoteLink_Title"));
        header.Children.Add(titleLabel);

        var closeButton = new Button
        {
            FontSize = 18,
            Style = (Style)Resource("BtnIcon"),
            BorderWidth = 0,
            WidthRequest = 44,
            HeightRequest = 44,
            Padding = new Thickness(0),
            Margin = new Thickness(0, -10, -10, -10)
        };
        Grid.SetColumn(closeButton, 1);
        closeButton.SetBinding(Button.TextProperty, Translate("RemoteLink_CloseGlyph"));
        closeButton.SetBinding(SemanticProperties.DescriptionProperty, Translate("RemoteLink_Close"));
        closeButton.Clicked += OnCloseClicked;
        header.Children.Add(closeButton);
        stack.Children.Add(header);

        // Connected banner
        var connectedGrid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12
        };
        connectedGrid.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.IsConnectedToRemote));

        var connectedText = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        var chipLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            TextColor = (Color)Resource("TkGood"),
            FontSize = 15
        };
        chipLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.ChipText));
        connectedText.Children.Add(chipLabel);

        var youControlLabel = new Label { Style = (Style)Resource("RowDetail") };
        youControlLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.YouControlText));
        connectedText.Children.Add(youControlLabel);
        connectedGrid.Children.Add(connectedText);

        var disconnectButton = new Button
        {
            Style = (Style)Resource("BtnSecondary"),
            VerticalOptions = LayoutOptions.Center,
            BorderColor = (Color)Resource("TkBannerButton"),
            TextColor = (Color)Resource("TkBannerButton")
        };
        Grid.SetColumn(disconnectButton, 1);
        disconnectButton.SetBinding(Button.TextProperty, Translate("Launch_Disconnect"));
        disconnectButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.DisconnectCmd));
        connectedGrid.Children.Add(disconnectButton);
        stack.Children.Add(connectedGrid);

        // Not connected: create or enter a code
        var notConnected = new VerticalStackLayout { Spacing = 14 };
        notConnected.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.IsNotConnectedToRemote));

        var createTitle = new Label { Style = (Style)Resource("SectionTitle") };
        createTitle.SetBinding(Label.TextProperty, Translate("RemoteLink_CreateTitle"));
        notConnected.Children.Add(createTitle);

        var noCodeStack = new VerticalStackLayout { Spacing = 8 };
        noCodeStack.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.HasNoCode));
        var codeHint = new Label { Style = (Style)Resource("RowDetail") };
        codeHint.SetBinding(Label.TextProperty, Translate("RemoteLink_YourCodeHint"));
        noCodeStack.Children.Add(codeHint);

        var getCodeButton = new Button
        {
            Style = (Style)Resource("BtnPrimary"),
            HorizontalOptions = LayoutOptions.Start
        };
        getCodeButton.SetBinding(Button.TextProperty, Translate("RemoteLink_GetCode"));
        getCodeButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.ShowCodeCmd));
        getCodeButton.SetBinding(IsEnabledProperty, nameof(RemoteLinkViewModel.CanShowCode));
        noCodeStack.Children.Add(getCodeButton);
        notConnected.Children.Add(noCodeStack);

        var hasCodeStack = new VerticalStackLayout { Spacing = 8 };
        hasCodeStack.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.HasCode));

        CodeLabel = new Label
        {
            FontSize = 40,
            FontAttributes = FontAttributes.Bold,
            CharacterSpacing = 4,
            TextColor = (Color)Resource("TkText"),
            HorizontalOptions = LayoutOptions.Start,
            LineBreakMode = LineBreakMode.NoWrap
        };
        CodeLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.CodeText));
        hasCodeStack.Children.Add(CodeLabel);

        var codeActions = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Center,
            JustifyContent = FlexJustify.Start
        };
        var copyButton = new Button
        {
            Style = (Style)Resource("BtnSecondary"),
            Margin = new Thickness(0, 0, 12, 4)
        };
        copyButton.SetBinding(Button.TextProperty, Translate("RemoteLink_Copy"));
        copyButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.CopyCmd));
        codeActions.Children.Add(copyButton);

        var copiedLabel = new Label
        {
            Style = (Style)Resource("RowDetail"),
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 12, 4)
        };
        copiedLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.CopiedText));
        codeActions.Children.Add(copiedLabel);

        var cancelCodeButton = new Button
        {
            Style = (Style)Resource("TextLink"),
            Margin = new Thickness(0, 0, 0, 4)
        };
        cancelCodeButton.SetBinding(Button.TextProperty, Translate("RemoteLink_CancelCode"));
        cancelCodeButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.CancelCodeCmd));
        codeActions.Children.Add(cancelCodeButton);
        hasCodeStack.Children.Add(codeActions);

        var countdownRow = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Center,
            JustifyContent = FlexJustify.Start
        };
        var countdownLabel = new Label
        {
            Style = (Style)Resource("RowDetail"),
            TextColor = (Color)Resource("TkWarn"),
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        countdownLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.CountdownText));
        countdownRow.Children.Add(countdownLabel);

        var worksOnceLabel = new Label
        {
            Style = (Style)Resource("RowDetail"),
            VerticalOptions = LayoutOptions.Center
        };
        worksOnceLabel.SetBinding(Label.TextProperty, Translate("RemoteLink_WorksOnce"));
        countdownRow.Children.Add(worksOnceLabel);
        hasCodeStack.Children.Add(countdownRow);
        notConnected.Children.Add(hasCodeStack);

        notConnected.Children.Add(new BoxView { Style = (Style)Resource("Hairline") });

        var enterTitle = new Label { Style = (Style)Resource("SectionTitle") };
        enterTitle.SetBinding(Label.TextProperty, Translate("RemoteLink_EnterTitle"));
        notConnected.Children.Add(enterTitle);

        var enterHint = new Label { Style = (Style)Resource("RowDetail") };
        enterHint.SetBinding(Label.TextProperty, Translate("RemoteLink_EnterHint"));
        notConnected.Children.Add(enterHint);

        Boxes = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            JustifyContent = FlexJustify.Start
        };
        notConnected.Children.Add(Boxes);

        var connectRow = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            AlignItems = FlexAlignItems.Center
        };
        var connectButton = new Button
        {
            Style = (Style)Resource("BtnPrimary"),
            Margin = new Thickness(0, 0, 12, 4)
        };
        connectButton.SetBinding(Button.TextProperty, Translate("RemoteLink_Connect"));
        connectButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.ConnectCmd));
        connectButton.SetBinding(IsEnabledProperty, nameof(RemoteLinkViewModel.CanConnect));
        connectRow.Children.Add(connectButton);

        var connectStatus = new Label
        {
            Style = (Style)Resource("RowDetail"),
            VerticalOptions = LayoutOptions.Center
        };
        connectStatus.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.ConnectStatus));
        connectRow.Children.Add(connectStatus);
        notConnected.Children.Add(connectRow);

        var errorLabel = new Label
        {
            TextColor = (Color)Resource("TkBannerButton"),
            FontSize = 14
        };
        errorLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.LastError));
        errorLabel.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.HasError));
        notConnected.Children.Add(errorLabel);
        stack.Children.Add(notConnected);

        // Bundle request while connected
        var bundleDivider = new BoxView { Style = (Style)Resource("Hairline") };
        bundleDivider.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.IsConnectedToRemote));
        stack.Children.Add(bundleDivider);

        var bundleStack = new VerticalStackLayout { Spacing = 8 };
        bundleStack.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.IsConnectedToRemote));

        var bundleTitle = new Label { Style = (Style)Resource("SectionTitle") };
        bundleTitle.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.BundleTitle));
        bundleStack.Children.Add(bundleTitle);

        var bundleHint = new Label { Style = (Style)Resource("RowDetail") };
        bundleHint.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.BundleHint));
        bundleStack.Children.Add(bundleHint);

        var askBundleButton = new Button
        {
            Style = (Style)Resource("BtnPrimary"),
            HorizontalOptions = LayoutOptions.Start
        };
        askBundleButton.SetBinding(Button.TextProperty, Translate("RemoteBundle_Ask"));
        askBundleButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.AskBundleCmd));
        askBundleButton.SetBinding(IsEnabledProperty, nameof(RemoteLinkViewModel.CanAskBundle));
        bundleStack.Children.Add(askBundleButton);

        var bundleResult = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        bundleResult.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.HasBundleResult));

        bundleResult.Children.Add(BundleChip("ChipInfo", "ChipTextInfo", nameof(RemoteLinkViewModel.BundleWordInfo)));
        bundleResult.Children.Add(BundleChip("ChipGood", "ChipTextGood", nameof(RemoteLinkViewModel.BundleWordGood)));
        bundleResult.Children.Add(BundleChip("ChipBad", "ChipTextBad", nameof(RemoteLinkViewModel.BundleWordBad)));
        bundleResult.Children.Add(BundleChip("ChipWarn", "ChipTextWarn", nameof(RemoteLinkViewModel.BundleWordWarn)));

        var bundleResultText = new Label
        {
            Style = (Style)Resource("RowDetail"),
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(bundleResultText, 1);
        bundleResultText.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.BundleResultText));
        bundleResult.Children.Add(bundleResultText);

        var openFolderButton = new Button
        {
            Style = (Style)Resource("TextLink"),
            BorderWidth = 0,
            TextColor = (Color)Resource("TkAccent"),
            VerticalOptions = LayoutOptions.Center,
            Padding = new Thickness(0)
        };
        Grid.SetColumn(openFolderButton, 2);
        openFolderButton.SetBinding(Button.TextProperty, Translate("RemoteBundle_OpenFolder"));
        openFolderButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.OpenBundleFolderCmd));
        openFolderButton.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.BundleReceived));
        bundleResult.Children.Add(openFolderButton);
        bundleStack.Children.Add(bundleResult);

        var trustNote = new Label { Style = (Style)Resource("RowDetail") };
        trustNote.SetBinding(Label.TextProperty, Translate("RemoteBundle_TrustNote"));
        bundleStack.Children.Add(trustNote);
        stack.Children.Add(bundleStack);

        // Settings link
        var settingsButton = new Button
        {
            Style = (Style)Resource("TextLink"),
            BorderWidth = 0,
            TextColor = (Color)Resource("TkAccent"),
            HorizontalOptions = LayoutOptions.Start,
            Padding = new Thickness(0)
        };
        settingsButton.SetBinding(Button.TextProperty, Translate("RemoteLink_SettingsLink"));
        settingsButton.Clicked += OnSettingsClicked;
        settingsButton.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.IsNotConnectedToRemote));
        stack.Children.Add(settingsButton);

        var card = new Border
        {
            Style = (Style)Resource("Floating"),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            MaximumWidthRequest = 560,
            MinimumWidthRequest = 420,
            Content = stack
        };

        var root = new Grid
        {
            Padding = new Thickness(24),
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill
        };
        root.Children.Add(card);

        Content = root;
    }

    /// <summary>
    /// Each chip shares the BundleWord text and shows only while its own flag is true.
    /// </summary>
    static Border BundleChip(string chipStyle, string textStyle, string visiblePath)
    {
        var chip = new Border
        {
            Style = (Style)Resource(chipStyle),
            VerticalOptions = LayoutOptions.Center
        };
        chip.SetBinding(IsVisibleProperty, visiblePath);

        var word = new Label { Style = (Style)Resource(textStyle) };
        word.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.BundleWord));
        chip.Content = word;
        return chip;
    }
}
