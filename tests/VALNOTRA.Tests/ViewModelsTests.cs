using VALNOTRA.Desktop.Diagnostics.Logs;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;
using Xunit;

namespace VALNOTRA.Tests;

/// <summary>Scripted answers for the dialogs a view model asks for.</summary>
internal sealed class ScriptedDialogs : IDialogService
{
    public readonly Queue<Dictionary<string, string>?> Forms = new();
    public bool Confirm = true;
    public readonly List<string> Alerts = [];

    public Task AlertAsync(string title, string message, AlertLevel level = AlertLevel.Info)
    { Alerts.Add(message); return Task.CompletedTask; }
    public Task<bool> ConfirmAsync(string title, string message, string accept = "OK", string cancel = "Cancel")
        => Task.FromResult(Confirm);
    public Task<FormResult?> ShowFormAsync(FormRequest request)
    {
        var values = Forms.Dequeue();
        if (values is null) return Task.FromResult<FormResult?>(null);
        var r = new FormResult();
        foreach (var f in request.Fields) r.Values[f.Key] = f.Value;
        foreach (var (k, v) in values)
            if (v.Contains('|')) r.Lists[k] = [.. v.Split('|', StringSplitOptions.RemoveEmptyEntries)];
            else r.Values[k] = v;
        return Task.FromResult<FormResult?>(request.Validate?.Invoke(r) is null ? r : null);
    }
}

public sealed class ViewModelsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ys-vm-").FullName;
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }
    private string P(string name) => Path.Combine(_dir, name);

    internal static async Task Until(Func<bool> ok)
    {
        for (var i = 0; i < 500 && !ok(); i++) await Task.Delay(20);
        Assert.True(ok());
    }

    [Fact]
    public async Task Layouts_BuildFromPresetAndSave()
    {
        var store = new LayoutStore(P("layouts.json"));
        var screens = new List<ScreenInfo> { new(1, 0, 0, 1920, 1080, true), new(2, 1920, 0, 1280, 1024, false) };
        var vm = new LayoutsViewModel(store, new TeamStore(P("teams.json")), new ScriptedDialogs(), screens: () => screens);

        vm.PresetSlotsText = "4";
        vm.NewDraftCmd!.Execute(null);
        Assert.Equal("New layout", vm.SelectedLayout!.Name);
        await vm.GridCmd!.ExecuteAsync(null);                 // 4 on a wide screen: 2 x 2
        Assert.Equal([0, 0.5, 0, 0.5], vm.SelectedLayout.Slots.Select(s => s.X));
        Assert.Equal(4, vm.SlotChips.Count);
        vm.EditName = "Quad";
        vm.SaveCmd!.Execute(null);
        Assert.False(vm.IsDirty);
        Assert.Equal("Quad", Assert.Single(vm.LayoutRows).Name);

        var saved = new LayoutStore(P("layouts.json")).FindLayout("Quad")!;
        Assert.Equal(4, saved.Slots.Count);
        Assert.Equal(0.5, saved.Slots[3].Y);

        // Two screens spans both monitors: two windows per screen, fractions of the whole desktop.
        await vm.TwoScreensCmd!.ExecuteAsync(null);
        Assert.Equal(0, vm.SelectedLayout.Screen);
        var px = vm.SelectedLayout.ToWindowLayout(ScreenCatalog.WorkAreaFor(screens, 0));
        Assert.Equal(1920, px.Slots[2].Bounds.X);
    }

    [Fact]
    public async Task Logs_FilterByLevelAndSearch()
    {
        var log = P("desktop.log");
        var now = DateTime.Now;
        string Line(int ago, string lv, string msg) => $"{now.AddMinutes(-ago):yyyy-MM-dd HH:mm:ss.fff} {lv} [launch] {msg}";
        File.WriteAllLines(log, [Line(3, "INFO", "started"), Line(2, "WARN", "slow login"), Line(1, "ERROR", "inject failed"), Line(1, "ERROR", "pipe closed")]);
        var vm = new LogsViewModel(new LogStore(P("userlogs"), log), new LogPidNames(_ => null, k => k), InlineUiDispatcher.Instance, now: () => now);

        vm.SelectedLevelIndex = 1;                            // everything
        await vm.Activate(poll: false);
        await Until(() => vm.Rows.Count == 4);
        vm.SelectedLevelIndex = 2;                            // errors only
        await Until(() => vm.Rows.Count == 2);
        vm.Search = "inject";
        await Until(() => vm.Rows.Count == 1);
        Assert.Equal("inject failed", vm.Rows[0].Message);
        vm.Deactivate();
    }

    [Fact]
    public async Task Onboarding_FindGame_AddCharacter_Finish()
    {
        var exe = P("EverQuest2.exe");
        File.WriteAllText(exe, "");
        var config = new GlobalConfig { GameExePath = "" };
        var saved = 0;
        var accounts = new AccountStore(P("accounts.json"));
        var teams = new TeamStore(P("teams.json"));
        var dialogs = new ScriptedDialogs();
        var chars = new CharactersViewModel(accounts, dialogs, teams);
        var checks = new SetupChecks(config, accounts, teams, new PayloadFlagsService(), new PayloadStagingService(),
            DotNetRuntimeProbe.System);
        var state = new OnboardingStateStore(P("onboarding.json"));
        var went = new List<string>();
        var vm = new OnboardingViewModel(checks, state, config, () => saved++, dialogs,
            r => { went.Add(r); return Task.CompletedTask; }, chars);

        Assert.False(vm.Steps[0].IsDone);
        dialogs.Forms.Enqueue(new() { ["exe"] = exe });
        await vm.EditLaunchCmd.ExecuteAsync(null);
        Assert.Equal((exe, 1), (config.GameExePath, saved));
        Assert.True(vm.Steps[0].IsDone);

        await vm.NextCmd.ExecuteAsync(null);
        Assert.True(vm.ShowCharacter && chars.IsEditing);
        await vm.NextCmd.ExecuteAsync(null);                  // empty form: stays, says why
        Assert.Equal(1, vm.CurrentIndex);
        (chars.EditName, chars.EditAccountName, chars.EditPassword) = ("Aria", "acct1", "pw");
        await vm.NextCmd.ExecuteAsync(null);
        Assert.True(vm.ShowSquad);
        Assert.NotNull(new AccountStore(P("accounts.json")).FindByAccountName("acct1"));

        await vm.NextCmd.ExecuteAsync(null);                  // finish (confirmed past what is still blocked here)
        Assert.Equal(OnboardingOutcome.Completed, state.Load()!.Outcome);
        Assert.Single(went);
        Assert.Equal(0, vm.CurrentIndex);
    }
}
