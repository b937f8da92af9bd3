/*
 * Builds the upper part of the sessions page in code: a header, a health alert banner, a tools
 * panel, a row of squad action buttons, a row of tick-selection buttons and a dashboard of labels.
 * Each control gets its text, visibility, enabled state or command from a compiled binding typed
 * against SessionsViewModel, so the controls hold no state of their own and only mirror the view
 * model in the inherited BindingContext. Some binding paths go through the view model's Tools,
 * Squad and Dash members. The method returns one vertical stack whose sections keep a fixed
 * top-to-bottom order.
 */
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class SessionsPage : ContentPage
{
    // ----- 顶栏、健康告警、工具面板、小队操作、勾选与仪表盘 -----
    // Header bar, health alert banner, tools panel, squad actions, tick helpers and dashboard.

    private View BuildSessionsChrome()
    {
        // 顶栏 / header
        var countLabel = new Label { VerticalOptions = LayoutOptions.Center };
        // The static lambda forms are compiled bindings, so each path is checked against
        // SessionsViewModel at build time rather than resolved by string name at run time.
        countLabel.SetBinding(Label.TextProperty, static (SessionsViewModel vm) => vm.CountLine);

        var filterEntry = new Entry { Placeholder = "Filter", WidthRequest = 200 };
        // The filter box is hidden, not just disabled, while HasRunning is false, so it only takes
        // space when there are sessions to filter.
        filterEntry.SetBinding(VisualElement.IsVisibleProperty, static (SessionsViewModel vm) => vm.HasRunning);
        // TwoWay pushes every edit back into Filter. With the default one-way mode for Entry text,
        // typing would never reach the view model.
        filterEntry.SetBinding(Entry.TextProperty, static (SessionsViewModel vm) => vm.Filter, BindingMode.TwoWay);

        var arrangeButton = new Button { Text = "Arrange" };
        // Arrange, Tools and Close all are disabled while HasRunning is false. Both the command
        // and IsEnabled are bound on each of them.
        arrangeButton.SetBinding(VisualElement.IsEnabledProperty, static (SessionsViewModel vm) => vm.HasRunning);
        arrangeButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.ArrangeCmd);

        var toolsButton = new Button { Text = "Tools" };
        toolsButton.SetBinding(VisualElement.IsEnabledProperty, static (SessionsViewModel vm) => vm.HasRunning);
        // This header button and the Close button in the tools panel both call the same
        // ToggleToolsCmd. The panel's visibility follows ToolsOpen, set up further down.
        toolsButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.ToggleToolsCmd);

        var closeAllButton = new Button { Text = "Close all" };
        closeAllButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.CloseAllCmd);
        closeAllButton.SetBinding(VisualElement.IsEnabledProperty, static (SessionsViewModel vm) => vm.HasRunning);

        var header = new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { countLabel, filterEntry, arrangeButton, toolsButton, closeAllButton }
        };

        // 健康告警 / health alert
        var alertTitle = new Label { FontAttributes = FontAttributes.Bold };
        // The banner's title, text and dismiss command all come from the view model's Tools
        // member, not from the root view model.
        alertTitle.SetBinding(Label.TextProperty, static (SessionsViewModel vm) => vm.Tools.HealthAlertTitle);

        var alertText = new Label();
        alertText.SetBinding(Label.TextProperty, static (SessionsViewModel vm) => vm.Tools.HealthAlertText);

        var dismissButton = new Button { Text = "Dismiss" };
        dismissButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.Tools.DismissHealthAlertCmd);

        var healthBanner = new Border
        {
            Padding = 8,
            Content = new VerticalStackLayout
            {
                Spacing = 4,
                Children = { alertTitle, alertText, dismissButton }
            }
        };
        // The whole banner, including its Dismiss button, is shown only while Tools.HasHealthAlert
        // is true.
        healthBanner.SetBinding(VisualElement.IsVisibleProperty, static (SessionsViewModel vm) => vm.Tools.HasHealthAlert);

        // 工具面板 / tools panel
        var closeToolsButton = new Button { Text = "Close" };
        closeToolsButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.ToggleToolsCmd);

        var sendCommandButton = new Button { Text = "Send" };
        // Send and Run script bind only a command. Their enabled state therefore comes from each
        // command's CanExecute, not from HasRunning.
        sendCommandButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.Tools.SendCommandCmd);

        var runScriptButton = new Button { Text = "Run script" };
        runScriptButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.Tools.RunScriptCmd);

        var toolsPanel = new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { closeToolsButton, sendCommandButton, runScriptButton }
        };
        // The tools panel is collapsed unless ToolsOpen is true.
        toolsPanel.SetBinding(VisualElement.IsVisibleProperty, static (SessionsViewModel vm) => vm.ToolsOpen);

        // 小队操作 / squad actions
        var focusNextButton = new Button { Text = "Focus next" };
        // The squad buttons bind only their commands, taken from the view model's Squad member.
        // Because no IsEnabled binding is set, each button's enabled state depends solely on its
        // command.
        focusNextButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.Squad.FocusNextCmd);

        var combatLogButton = new Button { Text = "Combat log" };
        combatLogButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.Squad.CombatLogCmd);

        var stopScriptsButton = new Button { Text = "Stop scripts" };
        stopScriptsButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.Squad.StopScriptsCmd);

        var reviveButton = new Button { Text = "Revive" };
        reviveButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.Squad.ReviveCmd);

        var addToGroupButton = new Button { Text = "Add to group" };
        addToGroupButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.Squad.AddToGroupCmd);

        var removeFromGroupButton = new Button { Text = "Remove from group" };
        removeFromGroupButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.Squad.RemoveFromGroupCmd);

        var closeSelectedButton = new Button { Text = "Close selected" };
        closeSelectedButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.Squad.CloseSelectedCmd);

        var squadBar = new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                focusNextButton, combatLogButton, stopScriptsButton, reviveButton,
                addToGroupButton, removeFromGroupButton, closeSelectedButton
            }
        };

        // 勾选 / tick helpers
        var tickAllButton = new Button { Text = "All" };
        // The tick helpers call commands on the root view model, unlike the squad actions, which
        // go through Squad.
        tickAllButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.TickAllCmd);

        var tickNoneButton = new Button { Text = "None" };
        tickNoneButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.TickNoneCmd);

        var tickProblemsButton = new Button { Text = "Problems" };
        tickProblemsButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.TickProblemsCmd);

        var invertTicksButton = new Button { Text = "Invert" };
        invertTicksButton.SetBinding(Button.CommandProperty, static (SessionsViewModel vm) => vm.InvertTicksCmd);

        var tickBar = new HorizontalStackLayout
        {
            Spacing = 8,
            Children = { tickAllButton, tickNoneButton, tickProblemsButton, invertTicksButton }
        };

        // 仪表盘 / dashboard
        var summaryLabel = new Label();
        summaryLabel.SetBinding(Label.TextProperty, static (SessionsViewModel vm) => vm.Dash.Summary);

        var squadPerfLabel = new Label();
        squadPerfLabel.SetBinding(Label.TextProperty, static (SessionsViewModel vm) => vm.Dash.SquadPerf);

        var relayLabel = new Label();
        relayLabel.SetBinding(Label.TextProperty, static (SessionsViewModel vm) => vm.Dash.RelayText);

        var healthBadgeLabel = new Label();
        healthBadgeLabel.SetBinding(Label.TextProperty, static (SessionsViewModel vm) => vm.Dash.HealthBadge);
        // While Dash.AnyCritical equals true, the trigger sets the health badge to bold. When the
        // value stops matching, the trigger undoes its setter and the label returns to its normal
        // font.
        healthBadgeLabel.Triggers.Add(new DataTrigger(typeof(Label))
        {
            Binding = Binding.Create(static (SessionsViewModel vm) => vm.Dash.AnyCritical),
            Value = true,
            Setters = { new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold } }
        });

        var telemetryLabel = new Label();
        telemetryLabel.SetBinding(Label.TextProperty, static (SessionsViewModel vm) => vm.Dash.TelemetryNote);

        // The dashboard uses tighter spacing (2) than the outer stack (8), so its five labels read
        // as one block.
        var dashboard = new VerticalStackLayout
        {
            Spacing = 2,
            Children = { summaryLabel, squadPerfLabel, relayLabel, healthBadgeLabel, telemetryLabel }
        };

        // The sections are stacked in this order: header, health banner, tools panel, squad bar,
        // tick bar, dashboard. Hidden sections drop out of the layout without moving the others.
        return new VerticalStackLayout
        {
            Spacing = 8,
            Children = { header, healthBanner, toolsPanel, squadBar, tickBar, dashboard }
        };
    }
}
