/*
 * Builds the report-problem page in code as a centered card in a scroll view, with controls bound
 * to the view model's properties and commands and their text bound to translation keys.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using VALNOTRA.Desktop.Diagnostics.Bundle;
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Pages;

[XamlFilePath("Pages\\ReportProblemPage.xaml")]
public partial class ReportProblemPage : ContentPage
{
    private void InitializeComponent()
    {
        SetValue(BackgroundColorProperty, Res("TkModalDim"));
        SetBinding(TitleProperty, Tr("Report_Title"));

        var stack = new VerticalStackLayout { Spacing = 12 };

        // Header: title and close button
        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(44))
            }
        };
        var titleLabel = new Label
        {
            Style = (Style)Res("SectionTitle"),
            VerticalOptions = LayoutOptions.Center
        };
        titleLabel.SetBinding(Label.TextProperty, Tr("Report_Title"));
        header.Children.Add(titleLabel);

        var closeButton = new Button
        {
            Text = "✕",
            Style = (Style)Res("BtnIcon"),
            WidthRequest = 44,
            HeightRequest = 44,
            Padding = new Thickness(0),
            BorderWidth = 0,
            Margin = new Thickness(0, -10, -10, -10)
        };
        Grid.SetColumn(closeButton, 1);
        closeButton.SetBinding(Button.CommandProperty, nameof(ReportProblemViewModel.CloseCmd));
        closeButton.SetBinding(SemanticProperties.DescriptionProperty, Tr("Report_Close"));
        header.Children.Add(closeButton);
        stack.Children.Add(header);

        // Description
        var descriptionStack = new VerticalStackLayout { Spacing = 4 };
        var descriptionLabel = new Label { Style = (Style)Res("FieldLabel") };
        descriptionLabel.SetBinding(Label.TextProperty, Tr("Report_WhatHappened"));
        descriptionStack.Children.Add(descriptionLabel);

        var descriptionEditor = new Editor { HeightRequest = 84 };
        descriptionEditor.SetBinding(Editor.TextProperty, nameof(ReportProblemViewModel.Description));
        descriptionEditor.SetBinding(Editor.PlaceholderProperty, Tr("Report_Placeholder"));
        descriptionEditor.SetBinding(SemanticProperties.DescriptionProperty, Tr("Report_WhatHappened"));
        descriptionStack.Children.Add(descriptionEditor);
        stack.Children.Add(descriptionStack);

        // Included files
        var includedLabel = new Label { Style = (Style)Res("RowDetail") };
        includedLabel.SetBinding(Label.TextProperty, nameof(ReportProblemViewModel.IncludedLine));
        stack.Children.Add(includedLabel);

        var loadingLabel = new Label { Style = (Style)Res("RowDetail") };
        loadingLabel.SetBinding(Label.TextProperty, Tr("Report_Loading"));
        loadingLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.IsLoading));
        stack.Children.Add(loadingLabel);

        var noFilesLabel = new Label { Style = (Style)Res("RowDetail") };
        noFilesLabel.SetBinding(Label.TextProperty, Tr("Report_NoFiles"));
        noFilesLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.IsEmpty));
        stack.Children.Add(noFilesLabel);

        var groupsStack = new VerticalStackLayout { Spacing = 0 };
        groupsStack.SetBinding(BindableLayout.ItemsSourceProperty, nameof(ReportProblemViewModel.Groups));
        groupsStack.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.HasFiles));
        BindableLayout.SetItemTemplate(groupsStack, new DataTemplate(LoadReportGroupTemplate));
        stack.Children.Add(groupsStack);

        var totalLabel = new Label
        {
            Style = (Style)Res("RowDetail"),
            HorizontalOptions = LayoutOptions.End
        };
        totalLabel.SetBinding(Label.TextProperty, nameof(ReportProblemViewModel.TotalLine));
        totalLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.HasFiles));
        stack.Children.Add(totalLabel);

        // Screenshot
        var screenshotButton = new Button
        {
            Style = (Style)Res("BtnSecondary"),
            HorizontalOptions = LayoutOptions.Start
        };
        screenshotButton.SetBinding(Button.TextProperty, Tr("Report_Screenshot"));
        screenshotButton.SetBinding(Button.CommandProperty, nameof(ReportProblemViewModel.AttachScreenshotCmd));
        screenshotButton.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.CanAttachShot));
        stack.Children.Add(screenshotButton);

        var shotNoteLabel = new Label { Style = (Style)Res("RowDetail") };
        shotNoteLabel.SetBinding(Label.TextProperty, nameof(ReportProblemViewModel.ShotNote));
        shotNoteLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.HasShots));
        stack.Children.Add(shotNoteLabel);

        // Character names option
        var namesGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        var namesCheckBox = new CheckBox { VerticalOptions = LayoutOptions.Start };
        namesCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(ReportProblemViewModel.IncludeCharacterNames));
        namesCheckBox.SetBinding(SemanticProperties.DescriptionProperty, Tr("Report_CharNames"));
        namesGrid.Children.Add(namesCheckBox);

        var namesTextStack = new VerticalStackLayout { Spacing = 2 };
        Grid.SetColumn(namesTextStack, 1);
        var namesLabel = new Label { Style = (Style)Res("RowName") };
        namesLabel.SetBinding(Label.TextProperty, Tr("Report_CharNames"));
        namesTextStack.Children.Add(namesLabel);
        var namesHintLabel = new Label { Style = (Style)Res("RowDetail") };
        namesHintLabel.SetBinding(Label.TextProperty, Tr("Report_CharNamesHint"));
        namesTextStack.Children.Add(namesHintLabel);
        namesGrid.Children.Add(namesTextStack);
        stack.Children.Add(namesGrid);

        // Scrubbing summary and preview
        var scrubLabel = new Label
        {
            Style = (Style)Res("RowDetail"),
            TextColor = (Color)Res("TkGood")
        };
        scrubLabel.SetBinding(Label.TextProperty, nameof(ReportProblemViewModel.ScrubLine));
        stack.Children.Add(scrubLabel);

        var scrubCountLabel = new Label { Style = (Style)Res("RowDetail") };
        scrubCountLabel.SetBinding(Label.TextProperty, nameof(ReportProblemViewModel.ScrubCount));
        stack.Children.Add(scrubCountLabel);

        var previewButton = new Button
        {
            Style = (Style)Res("TextLink"),
            HorizontalOptions = LayoutOptions.Start
        };
        previewButton.SetBinding(Button.TextProperty, nameof(ReportProblemViewModel.PreviewButtonText));
        previewButton.SetBinding(Button.CommandProperty, nameof(ReportProblemViewModel.PreviewCmd));
        stack.Children.Add(previewButton);

        var previewLine = new BoxView { Style = (Style)Res("Hairline") };
        previewLine.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.PreviewOpen));
        stack.Children.Add(previewLine);

        var previewLabel = new Label
        {
            Style = (Style)Res("RowDetail"),
            FontFamily = "Consolas"
        };
        previewLabel.SetBinding(Label.TextProperty, nameof(ReportProblemViewModel.PreviewText));
        previewLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.PreviewOpen));
        previewLabel.SetBinding(SemanticProperties.DescriptionProperty, Tr("Report_Preview"));
        stack.Children.Add(previewLabel);

        // Status and report code
        var statusLabel = new Label { Style = (Style)Res("RowName") };
        statusLabel.SetBinding(Label.TextProperty, nameof(ReportProblemViewModel.Status));
        statusLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.HasStatus));
        stack.Children.Add(statusLabel);

        var codeGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };
        codeGrid.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.HasCode));
        var codeLabel = new Label
        {
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        codeLabel.SetBinding(Label.TextProperty, nameof(ReportProblemViewModel.ReportCode));
        codeGrid.Children.Add(codeLabel);

        var copyCodeButton = new Button { Style = (Style)Res("BtnSecondary") };
        Grid.SetColumn(copyCodeButton, 1);
        copyCodeButton.SetBinding(Button.TextProperty, Tr("Report_CopyCode"));
        copyCodeButton.SetBinding(Button.CommandProperty, nameof(ReportProblemViewModel.CopyCodeCmd));
        codeGrid.Children.Add(copyCodeButton);
        stack.Children.Add(codeGrid);

        var openFolderButton = new Button
        {
            Style = (Style)Res("TextLink"),
            HorizontalOptions = LayoutOptions.Start
        };
        openFolderButton.SetBinding(Button.TextProperty, Tr("Report_OpenFolder"));
        openFolderButton.SetBinding(Button.CommandProperty, nameof(ReportProblemViewModel.OpenFolderCmd));
        openFolderButton.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.HasSaved));
        stack.Children.Add(openFolderButton);

        // Actions after a failed send
        var failedGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        failedGrid.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.SendFailed));
        var cancelButton = new Button { Style = (Style)Res("TextLink") };
        cancelButton.SetBinding(Button.TextProperty, Tr("Report_Cancel"));
        cancelButton.SetBinding(Button.CommandProperty, nameof(ReportProblemViewModel.CancelCmd));
        failedGrid.Children.Add(cancelButton);

        var tryAgainButton = new Button { Style = (Style)Res("BtnPrimary") };
        Grid.SetColumn(tryAgainButton, 1);
        tryAgainButton.SetBinding(Button.TextProperty, Tr("Report_TryAgain"));
        tryAgainButton.SetBinding(Button.CommandProperty, nameof(ReportProblemViewModel.TryAgainCmd));
        failedGrid.Children.Add(tryAgainButton);
        stack.Children.Add(failedGrid);

        // Regular actions
        var actionsGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 10
        };
        actionsGrid.SetBinding(VisualElement.IsVisibleProperty, nameof(ReportProblemViewModel.NotFailed));
        var saveButton = new Button { Style = (Style)Res("BtnSecondary") };
        saveButton.SetBinding(Button.TextProperty, Tr("Report_SaveAs"));
        saveButton.SetBinding(Button.CommandProperty, nameof(ReportProblemViewModel.SaveCmd));
        actionsGrid.Children.Add(saveButton);

        var sendButton = new Button { Style = (Style)Res("BtnPrimary") };
        Grid.SetColumn(sendButton, 1);
        sendButton.SetBinding(Button.TextProperty, Tr("Report_Send"));
        sendButton.SetBinding(Button.CommandProperty, nameof(ReportProblemViewModel.SendCmd));
        actionsGrid.Children.Add(sendButton);
        stack.Children.Add(actionsGrid);

        var sendReasonLabel = new Label { Style = (Style)Res("RowDetail") };
        sendReasonLabel.SetBinding(Label.TextProperty, nameof(ReportProblemViewModel.SendReason));
        stack.Children.Add(sendReasonLabel);

        var card = new Border
        {
            Style = (Style)Res("Floating"),
            MaximumWidthRequest = 520,
            Margin = new Thickness(24),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = stack
        };

        Content = new ScrollView { Content = card };
    }

    /// <summary>
    /// Looks in the page's own resources first and falls back to the application's resources when
    /// the page has no entry for the key.
    /// </summary>
    private object Res(string key) =>
        Resources.TryGetValue(key, out var value) ? value : Application.Current!.Resources[key];

    /// <summary>
    /// Passes no service provider, so the extension is used here only to produce a binding for the
    /// key.
    /// </summary>
    private static BindingBase Tr(string key) =>
        new TranslateExtension { Key = key }.ProvideValue(null!);
}
