using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Head;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;
using Xunit;

namespace VALNOTRA.Tests;

[Collection("desktop")]
public class TrayTests(HeadlessUi fx)
{
    [Fact]
    public async Task Tray_menu_clicks_reach_their_view_model_calls()
    {
        var ui = fx.Ui;
        var shell = ui.Invoke(() => Application.Current?.Windows.FirstOrDefault()?.Page as Shell
            ?? (Shell)HeadlessPlatform.Open(VALNOTRA.Desktop.MauiProgram.CreateMauiApp(), () => { }).Page!);
        var sp = HeadlessPlatform.Current!.Services;
        var tray = sp.GetRequiredService<TrayService>();
        var alerts = sp.GetRequiredService<AlertSettings>();
        async Task Until(Func<bool> ok) { for (var i = 0; i < 400 && !ui.Invoke(ok); i++) await Task.Delay(25); Assert.True(ui.Invoke(ok)); }

        // Toggles flip the alert settings and save them.
        var (toasts, relaunch) = (alerts.ToastsEnabled, alerts.AutoRelaunchEnabled);
        Assert.True(ui.Invoke(() => tray.Choose(TrayAction.ToggleToasts) && tray.Choose(TrayAction.ToggleAutoRelaunch)));
        Assert.Equal((!toasts, !relaunch), (alerts.ToastsEnabled, alerts.AutoRelaunchEnabled));
        var saved = sp.GetRequiredService<AlertSettingsStore>().Load();
        Assert.Equal((!toasts, !relaunch), (saved.ToastsEnabled, saved.AutoRelaunchEnabled));
        ui.Invoke(() => tray.Choose(TrayAction.ToggleToasts) && tray.Choose(TrayAction.ToggleAutoRelaunch));

        // Sessions opens the control center; a squad row launches it through the Launch page's view model.
        Assert.True(ui.Invoke(() => tray.Choose(TrayAction.Sessions)));
        await Until(() => shell.CurrentState.Location.OriginalString == "//ControlCenter");
        var team = new Team { Name = "TraySquad" };
        team.Members.Add(new TeamMember { AccountName = "nobody", CharacterName = "Nobody" });
        sp.GetRequiredService<TeamStore>().AddTeam(team);
        var flow = sp.GetRequiredService<LaunchFlow>();
        Assert.True(ui.Invoke(() => tray.Choose(TrayAction.LaunchSquad, "TraySquad")));
        await Until(() => flow.Status == "Launch aborted: character 'nobody' not found");
        Assert.Equal("//Launch", ui.Invoke(() => shell.CurrentState.Location.OriginalString));
        Assert.False(ui.Invoke(() => tray.Choose(TrayAction.LaunchSquad, "NoSuchSquad")));
        sp.GetRequiredService<TeamStore>().RemoveTeam("TraySquad");
    }
}
