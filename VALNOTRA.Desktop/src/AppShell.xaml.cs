using VALNOTRA.Desktop.Pages;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop;

public partial class AppShell : Shell
{
    Microsoft.Maui.Controls.ShellItem _tabItem = null!;
    Page _tabPage = null!;
    public AppShell()
    {
        InitializeComponent();
        ShellPageCache.KeepPages(this, IPlatformApplication.Current?.Services);
        Routing.RegisterRoute("SquadEdit", typeof(SquadEditPage));
        Loaded += OnFirstLoaded;
        // Sets the rail highlight before any navigation; an empty route clears it.
        ShowCurrentTab();
        Navigated += (_, e) =>
        {
            DesktopLog.Default.Info("nav", $"{e.Source}: {e.Previous?.Location} -> {e.Current?.Location}");
            OnTabChanged();
            ShowCurrentTab();
        };
    }

    void ShowCurrentTab() => Rail.Current = CurrentItem?.CurrentItem?.CurrentItem?.Route ?? "";

    // Leaving a tab lets the page it showed reset itself.
    void OnTabChanged()
    {
        var tab = CurrentItem;
        if (ReferenceEquals(tab, _tabItem)) return;
        // Compares by reference, so staying on the same tab changes nothing; the first navigation
        // always counts as a change because _tabItem starts null.
        var leaving = _tabPage; _tabItem = tab!; _tabPage = (tab?.CurrentItem?.CurrentItem as IShellContentController)?.Page!;
        if (leaving is ITabPage api && !ReferenceEquals(leaving, _tabPage))
        {
            // A page that throws while resetting is only logged, so navigation goes on.
            try { api.OnTabLeft(); } catch (Exception ex) { DesktopLog.Default.Info("nav", "tab reset failed: " + ex.Message); }
        }
    }

    async void OnFirstLoaded(object sender, EventArgs e)
    {
        // Left out: these lines name Version.Doctor, YS.Std.Resource.* and R8.CoreDefaults, which
        // nothing in the program defines.
        // string doc = Version.Doctor();
        // if (doc != "") DesktopLog.Default.Info("wiz", doc);
        // Not awaited, so the upgrade check never delays the first load.
        // _ = YS.Std.Resource.Upgrade.AutoApplyAsync(YS.Std.Resource.Layout.Current(), VALNOTRA.Desktop.R8.CoreDefaults.BuildEndpoints, Silent: true);
    }
}
