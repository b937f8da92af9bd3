using VALNOTRA.Bradetro.Diagnostics;
using VALNOTRA.Desktop.Diagnostics.Crash;
using VALNOTRA.Desktop.Diagnostics.Install;
using VALNOTRA.Desktop.Notifications;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Diagnostics;

/// <summary>
/// The diagnostics and notification parts nothing else creates, built over their default stores
/// and folders, so the composition root only registers them and calls their Start
/// (<see cref="Report.AutoReportService.Start"/>, <see cref="InstallCheckInClient.Start"/>).
/// </summary>
public static class DiagnosticsWiring
{
    /// <summary>Hooks the process-wide crash handlers (once per process).</summary>
    public static DesktopCrashCapture InstallCrashCapture(string version, Action<string>? note = null) =>
        DesktopCrashCapture.Install(new DesktopCrashCapture(null, version) { Note = note });

    /// <summary>The exit recorder over this OS's exit probe, attached to the roster and health monitor.</summary>
    public static ClientExitRecorder AttachClientExitRecorder(SessionRoster roster, SessionHealthMonitor monitor,
        string version, Action<string>? note = null)
    {
        var recorder = new ClientExitRecorder(ProcessExitProbe.Create(), YsCrashStore.DefaultDir,
            ClientExitRecorder.DefaultPayloadLogDir(), version) { Note = note! };
        recorder.Attach(roster, monitor);
        return recorder;
    }

    /// <summary>This install's identity: install.json in the data folder plus this machine's facts.</summary>
    public static InstallIdentity CreateInstallIdentity(AppFacts app) =>
        new(new InstallIdentityStore(), MachineFacts.Read(), app);

    /// <summary>
    /// The hub with the Pushover, ntfy and Discord senders over one client, its settings and history in
    /// the data folder, fed by the roster's client alerts and the monitor's health alerts. Its secrets
    /// become <see cref="NotificationHub.CurrentSecrets"/>, so bundles scrub them.
    /// </summary>
    public static NotificationHub CreateNotificationHub(HttpClient http, SessionRoster? roster, SessionHealthMonitor? monitor,
        Action<string>? log = null, Func<string, string>? text = null)
    {
        var hub = new NotificationHub(new NotificationSettingsStore(), new NotificationHistoryStore(NotificationHistoryStore.DefaultPath),
            new AlertBroadcaster([new PushoverSender(http), new NtfySender(http), new DiscordSender(http)]), log: log!, text: text!);
        NotificationHub.CurrentSecrets = hub.Secrets;
        hub.Attach(roster!, monitor!);
        return hub;
    }
}
