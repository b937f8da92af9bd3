/*
 * Builds the linking screen in code as a single vertical stack of controls, each bound to one
 * LinkingViewModel property or command through typed lambda bindings. No binding source is set
 * here, so the bindings resolve only once the controls receive a LinkingViewModel binding context.
 */
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class LinkingPage : ContentPage
{
    /// <summary>
    /// Returns a new control tree on every call and keeps no reference to it, so the page must hold
    /// or attach the result itself.
    /// </summary>
    private View BuildLinkingLayout()
    {
        var summary = new Label();
        // Static lambdas capture no instance state, so each binding depends only on the view model
        // it is given.
        summary.SetBinding(Label.TextProperty, static (LinkingViewModel vm) => vm.LinkSummary);

        var allLinked = new CheckBox();
        // CheckBox.IsChecked binds two-way by default, so ticking the box writes back to
        // AllLinked.
        allLinked.SetBinding(CheckBox.IsCheckedProperty, static (LinkingViewModel vm) => vm.AllLinked);

        var rows = new CollectionView();
        rows.SetBinding(ItemsView.ItemsSourceProperty, static (LinkingViewModel vm) => vm.Rows);

        var relinkAll = new Button();
        // A bound command also controls whether the button is enabled, through the command's
        // CanExecute.
        relinkAll.SetBinding(Button.CommandProperty, static (LinkingViewModel vm) => vm.RelinkAllCmd);

        var broadcastEnabled = new Switch();
        broadcastEnabled.SetBinding(Switch.IsToggledProperty, static (LinkingViewModel vm) => vm.BroadcastEnabled);

        var sendTo = new Picker();
        sendTo.SetBinding(Picker.ItemsSourceProperty, static (LinkingViewModel vm) => vm.SendToOptions);
        // SelectedItem binds two-way by default, so choosing an entry writes back to
        // SelectedSendTo.
        sendTo.SetBinding(Picker.SelectedItemProperty, static (LinkingViewModel vm) => vm.SelectedSendTo);

        var broadcastKeys = new CheckBox();
        broadcastKeys.SetBinding(CheckBox.IsCheckedProperty, static (LinkingViewModel vm) => vm.BroadcastKeys);

        var broadcastClicks = new CheckBox();
        broadcastClicks.SetBinding(CheckBox.IsCheckedProperty, static (LinkingViewModel vm) => vm.BroadcastClicks);

        var keyMap = new Picker();
        keyMap.SetBinding(Picker.ItemsSourceProperty, static (LinkingViewModel vm) => vm.KeyMapOptions);
        keyMap.SetBinding(Picker.SelectedItemProperty, static (LinkingViewModel vm) => vm.SelectedKeyMapOption);

        var pauseState = new Label();
        pauseState.SetBinding(Label.TextProperty, static (LinkingViewModel vm) => vm.PauseStateText);

        var pauseKey = new Label();
        pauseKey.SetBinding(Label.TextProperty, static (LinkingViewModel vm) => vm.PauseKeyText);

        var setPauseKey = new Button();
        setPauseKey.SetBinding(Button.CommandProperty, static (LinkingViewModel vm) => vm.SetPauseKeyCmd);

        var togglePause = new Button();
        // The caption comes from the view model, so it follows PauseButtonText while the command
        // toggles the pause state.
        togglePause.SetBinding(Button.TextProperty, static (LinkingViewModel vm) => vm.PauseButtonText);
        togglePause.SetBinding(Button.CommandProperty, static (LinkingViewModel vm) => vm.TogglePauseCmd);

        var relayBadge = new Label();
        relayBadge.SetBinding(Label.TextProperty, static (LinkingViewModel vm) => vm.RelayBadge);

        var configureRelay = new Button();
        configureRelay.SetBinding(Button.CommandProperty, static (LinkingViewModel vm) => vm.ConfigureRelayCmd);

        // The order of the children is the top-to-bottom order on screen.
        return new VerticalStackLayout
        {
            Children =
            {
                summary,
                allLinked,
                rows,
                relinkAll,
                broadcastEnabled,
                sendTo,
                broadcastKeys,
                broadcastClicks,
                keyMap,
                pauseState,
                pauseKey,
                setPauseKey,
                togglePause,
                relayBadge,
                configureRelay,
            },
        };
    }
}
