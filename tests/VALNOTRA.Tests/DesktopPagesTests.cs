using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml.Diagnostics;
using VALNOTRA.Desktop.Head;
using VALNOTRA.Desktop.Pages;
using Xunit;

namespace VALNOTRA.Tests;

/// <summary>The app's pages headless: each builds its layout, and its main control does the job.</summary>
[Collection("desktop")]
public class DesktopPagesTests(HeadlessUi fx)
{
    private static readonly List<string> Failures = new();
    private static Shell? _shell;

    /// <summary>The app, opened once for these tests; binding failures are collected from then on.</summary>
    private Shell App() => fx.Ui.Invoke(() =>
    {
        if (_shell != null) return _shell;
        AppContext.SetSwitch("Microsoft.Maui.RuntimeFeature.EnableMauiDiagnostics", true);
        BindingDiagnostics.BindingFailed += (_, e) =>
        {
            lock (Failures) Failures.Add(string.Format(e.Message, e.MessageArgs ?? []));
        };
        return _shell = (Shell)HeadlessPlatform.Open(VALNOTRA.Desktop.MauiProgram.CreateMauiApp(), () => { }).Page!;
    });

    private T Service<T>() where T : notnull => IPlatformApplication.Current!.Services.GetRequiredService<T>();

    private async Task<T> Open<T>(string route) where T : Page
    {
        var shell = App();
        await fx.Ui.Invoke(() => shell.GoToAsync(route)).WaitAsync(TimeSpan.FromSeconds(10));
        return (T)fx.Ui.Invoke(() => shell.Navigation.NavigationStack.LastOrDefault()
            ?? ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent());
    }

    private static IEnumerable<Element> Tree(Element root) =>
        new[] { root }.Concat(root.LogicalChildren.OfType<Element>().SelectMany(Tree));

    /// <summary>Presses the page's button bound to <paramref name="command"/>.</summary>
    private void Press(Element page, ICommand? command, object? parameter = null) => fx.Ui.Invoke(() =>
    {
        var button = Tree(page).OfType<Button>().First(b => b.Command == command && (parameter == null || Equals(b.CommandParameter, parameter)));
        ((IButtonController)button).SendClicked();
        return 0;
    });

    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
        Assert.True(done());
    }

    [Fact]
    public async Task Every_page_builds_its_layout_without_a_binding_failure()
    {
        foreach (var route in new[] { "//Launch", "//ControlCenter", "//Squads", "//Accounts", "//Layouts", "//Linking",
                     "//InstanceController", "//Notifications", "//Logs", "//Settings", "//Onboarding", "SquadEdit" })
        {
            var page = await Open<Page>(route);
            Assert.True(fx.Ui.Invoke(() => Tree(page).Count()) > 3, route);
        }
        await Task.Delay(200);
        lock (Failures) Assert.True(Failures.Count == 0, string.Join("\n", Failures.Distinct()));
    }
}
