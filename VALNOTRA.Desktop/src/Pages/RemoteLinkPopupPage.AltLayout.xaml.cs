/*
 * Builds the remote-link popup's view tree in code and wires every control to the page's binding
 * context by property name. The layout has a panel for the connected state, a panel for the
 * not-connected state with code generation and connecting, a bundle area for the connected state,
 * and a close button. Visibility, enabled state, text and commands all come from bindings, so the
 * page holds no state and the view model decides which parts show. Content stays unset until
 * BuildLayout runs.
 */
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

/// <summary>
/// 远程连接弹窗。第 1 步生成连接码；第 2 步是主操作：输入别人给的 8 字符码并连接。
/// </summary>
public partial class RemoteLinkPopupPage : ContentPage
{
    /// <summary>
    /// The task returned by PopModalAsync is not awaited, so the handler returns before the modal
    /// finishes closing.
    /// </summary>
    private void OnClose(object? sender, EventArgs e) => Navigation.PopModalAsync();

    /// <summary>
    /// Each binding path uses nameof on RemoteLinkViewModel, so renaming a view-model property
    /// without updating this code fails to compile rather than leaving a silent empty binding.
    /// </summary>
    private void BuildLayout()
    {
        // 已连接到远端
        var connectedPanel = new VerticalStackLayout();
        // IsVisibleProperty is the static bindable property inherited from VisualElement, so the
        // same field works on any child view.
        connectedPanel.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.IsConnectedToRemote));

        var chipLabel = new Label();
        chipLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.ChipText));
        connectedPanel.Children.Add(chipLabel);

        var youControlLabel = new Label();
        youControlLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.YouControlText));
        connectedPanel.Children.Add(youControlLabel);

        var disconnectButton = new Button();
        disconnectButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.DisconnectCmd));
        connectedPanel.Children.Add(disconnectButton);

        // 未连接：第 1 步 / 第 2 步
        var notConnectedPanel = new VerticalStackLayout();
        // The connected and not-connected panels bind to two separate flags, so the view model
        // must keep them opposite, or both panels or neither will show.
        notConnectedPanel.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.IsNotConnectedToRemote));

        var noCodePanel = new VerticalStackLayout();
        // HasNoCode and HasCode form the same kind of pair: the button that generates a code and
        // the panel that shows it swap places.
        noCodePanel.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.HasNoCode));
        var showCodeButton = new Button();
        showCodeButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.ShowCodeCmd));
        showCodeButton.SetBinding(IsEnabledProperty, nameof(RemoteLinkViewModel.CanShowCode));
        noCodePanel.Children.Add(showCodeButton);
        notConnectedPanel.Children.Add(noCodePanel);

        var codePanel = new VerticalStackLayout();
        codePanel.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.HasCode));
        var codeLabel = new Label();
        codeLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.CodeText));
        codePanel.Children.Add(codeLabel);
        var copyButton = new Button();
        copyButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.CopyCmd));
        codePanel.Children.Add(copyButton);
        // A read-only Entry shows the copied text in a field the user cannot type into.
        var copiedEntry = new Entry { IsReadOnly = true };
        copiedEntry.SetBinding(Entry.TextProperty, nameof(RemoteLinkViewModel.CopiedText), BindingMode.TwoWay);
        codePanel.Children.Add(copiedEntry);
        var cancelCodeButton = new Button();
        cancelCodeButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.CancelCodeCmd));
        codePanel.Children.Add(cancelCodeButton);
        var countdownLabel = new Label();
        countdownLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.CountdownText));
        codePanel.Children.Add(countdownLabel);
        notConnectedPanel.Children.Add(codePanel);

        var connectButton = new Button();
        connectButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.ConnectCmd));
        connectButton.SetBinding(IsEnabledProperty, nameof(RemoteLinkViewModel.CanConnect));
        notConnectedPanel.Children.Add(connectButton);

        var connectStatusLabel = new Label();
        connectStatusLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.ConnectStatus));
        notConnectedPanel.Children.Add(connectStatusLabel);

        // Errors use the same read-only Entry pattern, and HasError hides the field when there is
        // nothing to report.
        var errorEntry = new Entry { IsReadOnly = true };
        errorEntry.SetBinding(Entry.TextProperty, nameof(RemoteLinkViewModel.LastError), BindingMode.TwoWay);
        errorEntry.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.HasError));
        notConnectedPanel.Children.Add(errorEntry);

        // 已连接时的资料包区
        var bundleSeparator = new BoxView { HeightRequest = 1 };
        // The separator and the bundle panel share connectedPanel's flag, so all three appear and
        // disappear together.
        bundleSeparator.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.IsConnectedToRemote));

        var bundlePanel = new VerticalStackLayout();
        bundlePanel.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.IsConnectedToRemote));

        var bundleTitleLabel = new Label();
        bundleTitleLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.BundleTitle));
        bundlePanel.Children.Add(bundleTitleLabel);

        var bundleHintLabel = new Label();
        bundleHintLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.BundleHint));
        bundlePanel.Children.Add(bundleHintLabel);

        var askBundleButton = new Button();
        askBundleButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.AskBundleCmd));
        askBundleButton.SetBinding(IsEnabledProperty, nameof(RemoteLinkViewModel.CanAskBundle));
        bundlePanel.Children.Add(askBundleButton);

        var bundleResultPanel = new VerticalStackLayout();
        // This panel is nested inside bundlePanel, so it shows only when both IsConnectedToRemote
        // and HasBundleResult are true.
        bundleResultPanel.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.HasBundleResult));

        // All four labels display the same BundleWord text, and only their visibility flags
        // differ. For example, if only BundleWordGood is true, just the second label is visible.
        bundleResultPanel.Children.Add(BundleWordLabel(nameof(RemoteLinkViewModel.BundleWordInfo)));
        bundleResultPanel.Children.Add(BundleWordLabel(nameof(RemoteLinkViewModel.BundleWordGood)));
        bundleResultPanel.Children.Add(BundleWordLabel(nameof(RemoteLinkViewModel.BundleWordBad)));
        bundleResultPanel.Children.Add(BundleWordLabel(nameof(RemoteLinkViewModel.BundleWordWarn)));

        var bundleResultLabel = new Label();
        bundleResultLabel.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.BundleResultText));
        bundleResultPanel.Children.Add(bundleResultLabel);

        var openBundleFolderButton = new Button();
        openBundleFolderButton.SetBinding(Button.CommandProperty, nameof(RemoteLinkViewModel.OpenBundleFolderCmd));
        // BundleReceived is separate from HasBundleResult, so a result can be shown without
        // offering the folder button.
        openBundleFolderButton.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.BundleReceived));
        bundleResultPanel.Children.Add(openBundleFolderButton);

        bundlePanel.Children.Add(bundleResultPanel);

        var closeButton = new Button();
        // The close button uses a Clicked handler instead of a command, and it is hidden while
        // connected.
        closeButton.Clicked += OnClose;
        closeButton.SetBinding(IsVisibleProperty, nameof(RemoteLinkViewModel.IsNotConnectedToRemote));

        // The ScrollView lets the stacked panels scroll when they are taller than the window, and
        // the order of these children is the on-screen order.
        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Children =
                {
                    connectedPanel,
                    notConnectedPanel,
                    bundleSeparator,
                    bundlePanel,
                    closeButton,
                },
            },
        };
    }

    /// <summary>
    /// A static helper can still use IsVisibleProperty because that property is a static field. The
    /// visibleWhen argument is a property name resolved against whatever binding context the label
    /// inherits.
    /// </summary>
    private static Label BundleWordLabel(string visibleWhen)
    {
        var label = new Label();
        label.SetBinding(IsVisibleProperty, visibleWhen);
        label.SetBinding(Label.TextProperty, nameof(RemoteLinkViewModel.BundleWord));
        return label;
    }
}
