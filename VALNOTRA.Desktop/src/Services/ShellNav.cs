/*
 * Navigates the Shell by route name resolved through ShellRoutes; unknown names are traced but
 * still resolved. For settings-section routes that the plan marks as in place, the section is
 * switched directly on the current SettingsViewModel without navigating. Otherwise the section is
 * parked in SettingsViewModel.PendingSection before GoToAsync.
 */
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Services;

/// <summary>Shell 导航：路由名先经 ShellRoutes 解析；设置页分区路由在已处于设置页时原地切换分区。</summary>
internal static class ShellNav
{
    public static async Task GoAsync(string route)
    {
        if (!ShellRoutes.IsKnown(route))
            System.Diagnostics.Trace.WriteLine("[ShellNav] unknown route name: " + route);
        var target = ShellRoutes.Resolve(route);
        var shell = Shell.Current;
        if (shell == null) return;
        var section = target.SettingsSection;
        if (section != null
            && ShellRoutes.Plan(shell.CurrentState?.Location?.OriginalString, route) == ShellRoutes.NavPlan.ShowSectionInPlace)
        {
            // 已在设置页：不再导航，直接切到目标分区
            if (shell.CurrentPage?.BindingContext is SettingsViewModel settings)
            {
                SettingsViewModel.PendingSection = section;
                settings.ShowPendingSection();
                return;
            }
        }
        if (section != null) SettingsViewModel.PendingSection = section;
        try
        {
            await shell.GoToAsync(target.Route);
        }
        catch
        {
            // Cleared so that a failed navigation leaves no section pending, then the error is
            // rethrown.
            if (section != null) SettingsViewModel.PendingSection = null;
            throw;
        }
    }
}
