/*
 * Sets up the launch page: the constructor binds the given view model and hands it new agent
 * settings and agent config services, then loads agent paths. Each size allocation passes the page
 * width to the view model so it can choose a size class. A code-built template lays out one row
 * per running entry.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class LaunchPage : ContentPage
{
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // The null check skips the call whenever _vm has not been assigned yet.
        _vm?.SetSizeClass(width);
    }

    public LaunchPage(LaunchPageViewModel vm)
    {
        InitializeComponent();
        // The same view model instance is both the binding source and the stored field.
        BindingContext = _vm = vm;
        _agentSettings = new AgentSettingsService();
        _agentConfig = new AgentConfigService();
        // Both services are set on the view model before LoadAgentPaths runs.
        vm.AgentSettingsFactory = _agentSettings;
        vm.AgentConfigServices = _agentConfig;
        vm.LoadAgentPaths();
    }

    private static DataTemplate CreateRunningRowTemplate()
    {
        return new DataTemplate(() =>
        {
            // The two star columns (name and link) split the leftover width equally, and the three
            // auto columns take only what their content needs.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 8,
                Padding = new Thickness(8, 4),
            };

            var nameLabel = new Label();
            nameLabel.SetBinding(Label.TextProperty, static (RunningRow row) => row.Name);

            var primaryBadge = new Label { Text = "Primary" };
            primaryBadge.SetBinding(VisualElement.IsVisibleProperty, static (RunningRow row) => row.IsPrimary);

            var statusLabel = new Label();
            statusLabel.SetBinding(Label.TextProperty, static (RunningRow row) => row.Status);

            // This label is hidden; it carries StatusKind as text in the same cell as the visible
            // status.
            var statusKindLabel = new Label { IsVisible = false };
            statusKindLabel.SetBinding(Label.TextProperty, static (RunningRow row) => row.StatusKind);

            var linkLabel = new Label();
            linkLabel.SetBinding(Label.TextProperty, static (RunningRow row) => row.Link);

            var zoneLabel = new Label();
            zoneLabel.SetBinding(Label.TextProperty, static (RunningRow row) => row.Zone);

            var tap = new TapGestureRecognizer();
            // The tap passes the whole row as its parameter, but no command is bound here.
            tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, static (RunningRow row) => row);
            grid.GestureRecognizers.Add(tap);

            grid.Add(nameLabel, 0, 0);
            grid.Add(primaryBadge, 1, 0);
            grid.Add(statusLabel, 2, 0);
            grid.Add(statusKindLabel, 2, 0);
            grid.Add(linkLabel, 3, 0);
            grid.Add(zoneLabel, 4, 0);

            return grid;
        });
    }
}
