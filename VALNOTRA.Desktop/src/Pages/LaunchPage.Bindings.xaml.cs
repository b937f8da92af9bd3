/*
 * Declares the compiled bindings that the launch page's views attach to. Each one is a static
 * lambda from LaunchViewModel to a single property or command. Binding.Create turns each lambda
 * into a typed binding, so it resolves only when the target's BindingContext is a LaunchViewModel.
 * The fields are static readonly, so they are created once and shared by every LaunchPage
 * instance. Bindings given no mode use the target property's default mode. roster_filter and
 * launch_note are TwoWay, so edits in the view are written back to CharacterFilter and LaunchNote.
 */
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;
using Microsoft.Maui.Controls;

namespace VALNOTRA.Desktop.Pages;

/// <summary>
/// Launch page. It shows local Squads next to the remote-link Squads, and one filter box over
/// the local and remote characters. It also shows launch progress, the launch note and the
/// running sessions. All data lives in <see cref="LaunchViewModel"/>.
/// </summary>
public partial class LaunchPage : ContentPage
{
    // ---------- bindings ----------

    private static readonly BindingBase remoteLinkAvailable = Binding.Create(static (LaunchViewModel vm) => vm.IsRemoteLinkAvailable);

    /// <summary>
    /// Commands are bound as plain values: the view receives the command object itself, and it
    /// executes that object's methods.
    /// </summary>
    private static readonly BindingBase OpenRemoteLinkCmd = Binding.Create(static (LaunchViewModel vm) => vm.OpenRemoteLinkCmd);

    private static readonly BindingBase NewSquadCmd = Binding.Create(static (LaunchViewModel vm) => vm.NewSquadCmd);

    // ---- Squads tab ----

    private static readonly BindingBase hasNoSquads = Binding.Create(static (LaunchViewModel vm) => vm.HasNoSquads);

    /// <summary>
    /// NewSquadCmdRaw reads the same NewSquadCmd as the field above, so both give the view one
    /// command object.
    /// </summary>
    private static readonly BindingBase NewSquadCmdRaw = Binding.Create(static (LaunchViewModel vm) => vm.NewSquadCmd);

    private static readonly BindingBase squads = Binding.Create(static (LaunchViewModel vm) => vm.Squads);

    private static readonly BindingBase hasSquads = Binding.Create(static (LaunchViewModel vm) => vm.HasSquads);

    /// <summary>
    /// hasSquadsB reads the same HasSquads property as hasSquads, so the two always carry the same
    /// value.
    /// </summary>
    private static readonly BindingBase hasSquadsB = Binding.Create(static (LaunchViewModel vm) => vm.HasSquads);

    /// <summary>
    /// The null-conditional makes this yield null while Remote is null, so the target gets null
    /// instead of the lambda throwing.
    /// </summary>
    private static readonly BindingBase remoteSquads = Binding.Create(static (LaunchViewModel vm) => vm.Remote?.RemoteSquads);

    /// <summary>
    /// Binds the Remote view model object itself rather than one of its members.
    /// </summary>
    private static readonly BindingBase remoteVm = Binding.Create(static (LaunchViewModel vm) => vm.Remote);

    private static readonly BindingBase AddCharacterCmd = Binding.Create(static (LaunchViewModel vm) => vm.AddCharacterCmd);

    // ---- Characters tab (one search box over both sides) ----

    private static readonly BindingBase roster_filter = Binding.Create(static (LaunchViewModel vm) => vm.CharacterFilter, BindingMode.TwoWay);

    private static readonly BindingBase hasCharacters = Binding.Create(static (LaunchViewModel vm) => vm.HasCharacters);

    private static readonly BindingBase hasNoCharacters = Binding.Create(static (LaunchViewModel vm) => vm.HasNoCharacters);

    private static readonly BindingBase characters = Binding.Create(static (LaunchViewModel vm) => vm.Characters);

    /// <summary>
    /// Has the same null guard as remoteSquads: with no Remote, the remote character list source is
    /// null.
    /// </summary>
    private static readonly BindingBase remoteCharacters = Binding.Create(static (LaunchViewModel vm) => vm.Remote?.RemoteCharacters);

    /// <summary>
    /// remoteVm2 reads the same Remote object as remoteVm.
    /// </summary>
    private static readonly BindingBase remoteVm2 = Binding.Create(static (LaunchViewModel vm) => vm.Remote);

    // ---- launch progress ----

    private static readonly BindingBase isLaunching = Binding.Create(static (LaunchViewModel vm) => vm.IsLaunching);

    private static readonly BindingBase launchStatus = Binding.Create(static (LaunchViewModel vm) => vm.LaunchStatus);

    private static readonly BindingBase CancelLaunchCmd = Binding.Create(static (LaunchViewModel vm) => vm.CancelLaunchCmd);

    private static readonly BindingBase launchRows = Binding.Create(static (LaunchViewModel vm) => vm.LaunchRows);

    /// <summary>
    /// TwoWay, so text entered in the bound view is written back to LaunchNote.
    /// </summary>
    private static readonly BindingBase launch_note = Binding.Create(static (LaunchViewModel vm) => vm.LaunchNote, BindingMode.TwoWay);

    private static readonly BindingBase hasLaunchNote = Binding.Create(static (LaunchViewModel vm) => vm.HasLaunchNote);

    // ---- running sessions ----

    private static readonly BindingBase runningSummary = Binding.Create(static (LaunchViewModel vm) => vm.RunningSummary);

    private static readonly BindingBase hasRunning = Binding.Create(static (LaunchViewModel vm) => vm.HasRunning);

    private static readonly BindingBase OpenSessionsCmd = Binding.Create(static (LaunchViewModel vm) => vm.OpenSessionsCmd);

    private static readonly BindingBase CloseAllCmd = Binding.Create(static (LaunchViewModel vm) => vm.CloseAllCmd);

    /// <summary>
    /// hasRunningB, and hasRunningC below, read the same HasRunning property as hasRunning.
    /// </summary>
    private static readonly BindingBase hasRunningB = Binding.Create(static (LaunchViewModel vm) => vm.HasRunning);

    private static readonly BindingBase hasNoRunning = Binding.Create(static (LaunchViewModel vm) => vm.HasNoRunning);

    private static readonly BindingBase hasRunningC = Binding.Create(static (LaunchViewModel vm) => vm.HasRunning);

    private static readonly BindingBase running = Binding.Create(static (LaunchViewModel vm) => vm.Running);

    /// <summary>
    /// Binds the view model's Status value.
    /// </summary>
    private static readonly BindingBase status = Binding.Create(static (LaunchViewModel vm) => vm.Status);
}
