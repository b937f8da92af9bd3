/*
 * Adapts launch-backend calls to the installed app's squad operations and client stopper. Each
 * launch runs its async operation to completion through Run, then wraps the OpResult as a
 * QaRunResult. Close hands its targets to the stopper, Restage always throws, and StatusHarness
 * reports no manager and no payloads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VALNOTRA.Mcp;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The <see cref="ILaunchBackend"/> for an INSTALLED app: launches go through <see cref="SquadOps"/>
/// and closes through <see cref="IClientStopper"/>. The blocking <c>.GetAwaiter().GetResult()</c>
/// bridge runs the operation on a pool thread, escaping the caller's sync context.
/// </summary>
public sealed class DesktopServicesBackend : ILaunchBackend
{
    private readonly SquadOps _ops;
    private readonly IClientStopper _stopper;

    public DesktopServicesBackend(SquadOps ops, IClientStopper stopper)
    {
        _ops = ops;
        _stopper = stopper;
    }

    /// <summary>
    /// Task.Run starts the operation on a pool thread, so blocking here cannot deadlock on a
    /// captured sync context; GetResult rethrows a failure as its original exception.
    /// </summary>
    private static OpResult Run(Func<Task<OpResult>> op) => Task.Run(op).GetAwaiter().GetResult();

    public bool RecordsOwnLaunches => false;

    public bool LaunchBlocksUntilInWorld => true;

    public QaRunResult LaunchTeam(QaSessionInfo session, string team, string teamsFile, string relayPipe, int soloGraceMs)
    {
        var r = Run(() => _ops.LaunchSquadAsync(team));
        // A success gives exit code 0 and a failure 1, with r.Text as the only output line.
        return new QaRunResult("launch_team", r.Ok ? 0 : 1, false, 0, new[] { r.Text }, null, null);
    }

    public QaRunResult LaunchCharacter(QaSessionInfo session, string name, string label, int soloGraceMs, Func<DateTimeOffset> clock)
    {
        var r = Run(() => _ops.RelaunchAsync(name));
        return new QaRunResult("launch_character", r.Ok ? 0 : 1, false, 0, new[] { r.Text }, null, null);
    }

    /// <summary>
    /// The stopper's result is mapped to a CloseOutcome by FromStop.
    /// </summary>
    public CloseOutcome Close(IReadOnlyList<OwnedClient> targets) => CloseOutcome.FromStop(_stopper.Stop(targets));

    public QaRunResult Restage(QaSessionInfo session, bool qaTools) => throw new ToolError(
        "refused: restage replaces the repo's staged payload, and the installed Desktop app has no repo to stage. " +
        "Update or reinstall the app to change its payload, or use a dev build to restage.");

    public (HarnessInfo? Manager, IReadOnlyList<HarnessInfo> Payloads) StatusHarness() => (null, Array.Empty<HarnessInfo>());
}
