using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Control;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Notifications
{
    /// <summary>
    /// Routes a single event to every configured channel and remembers what was sent.
    /// 
    /// All three producers — the session health monitor, the relaunch path, and the
    /// clients' own alert messages — go through <see cref="RaiseAsync"/>.
    /// 
    /// The hub resolves the alert's effective settings first, so an alert that was
    /// switched off is recorded in the history but never sent.
    /// </summary>
    public sealed class NotificationHub
    {
        private readonly NotificationSettingsStore _store;
        private readonly AlertBroadcaster _broadcaster;
        private readonly Func<DateTime> _clock;
        private readonly Action<string> _log;
        private readonly Func<string, string> _text;
        private readonly TimeSpan _dedupWindow;
        /// <summary>
        /// Key is id, character and body joined by newlines, and the value is when it was first
        /// sent. The title is not part of the key, so the same body under another title still
        /// counts as a duplicate.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recent = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        /// <summary>
        /// Holds sanitised unknown ids that were already logged, so each one is logged only once
        /// for the life of the hub.
        /// </summary>
        private readonly HashSet<string> _unknownLogged = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Guards _recent and _unknownLogged, because RaiseAsync runs from un-awaited tasks that
        /// can overlap.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>Asks a session for its current report. (client pid, character name, the alert's body).</summary>
        public event Action<int, string, string> RunReportRequested;
        /// <summary>Asks for a "report a problem" draft from a session. (client pid, character name).</summary>
        public event Action<int, string> ReportProblemRequested;

        public NotificationHub(NotificationSettingsStore store, NotificationHistoryStore history,
            AlertBroadcaster broadcaster, Func<DateTime> clock = null, Action<string> log = null,
            Func<string, string> text = null, TimeSpan? dedupWindow = null)
        {
            _store = store;
            History = history;
            _broadcaster = broadcaster;
            _clock = clock ?? (() => DateTime.UtcNow);
            _log = log ?? (_ => { });
            _text = text;
            // The suppression text prints whole minutes, so a 90-second window reads "1 min".
            _dedupWindow = dedupWindow ?? TimeSpan.FromMinutes(2);
            Settings = store.Load();

            // The history scrubs with this hub's Scrub, so it always uses the secrets in the
            // current Settings.
            History.Scrub = Scrub;
        }

        public NotificationSettings Settings { get; private set; }
        public NotificationHistoryStore History { get; }
        public AlertBroadcaster Broadcaster => _broadcaster;

        public void SaveSettings() => _store.Save(Settings);

        /// <summary>
        /// Carries an upgrade user's old character.ini [PUSHOVER] over into the shared settings.
        /// It does not happen on its own. Call this with the profile folder; once the migration
        /// has been done it returns an empty result.
        /// </summary>
        public PushoverMigration.Result MigratePushover(string profilesDir, Func<string, string> unprotect = null)
        {
            // Once migrated this returns early and does not save.
            if (Settings.PushoverMigrated) return new PushoverMigration.Result(false, "", 0);
            var r = PushoverMigration.Run(Settings, profilesDir, unprotect, _log);
            // Saves after every run so that whatever Run changed in Settings is persisted.
            SaveSettings();
            return r;
        }

        /// <summary>
        /// Removes every stored secret value from outgoing text. Relayed text is what the game
        /// reports, and nothing stops a character name or a message from containing one of these.
        /// </summary>
        public string Scrub(string s)
        {
            // A null input becomes "" and an empty one is returned as is.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            // Longest first, so a secret that contains a shorter one is replaced whole. With "abc"
            // and "abcdef", doing "abc" first would leave "<secret>def".
            foreach (var secret in Settings.Secrets().OrderByDescending(x => x.Length))
                s = s.Replace(secret, "<secret>", StringComparison.Ordinal);
            return s;
        }

        /// <summary>
        /// The values that must never leave the machine. Computed from the saved settings.
        /// </summary>
        public IReadOnlyList<string> Secrets() => Settings.Secrets();

        private string T(string key, string en) => LocFormat.Text(_text, key, en);

        /// <summary>Builds the message that will really be sent. Carries no channel-specific text.</summary>
        public AlertMessage BuildMessage(AlertDefinition d, string character, string title, string body, AlertPriority priority) =>
            new AlertMessage(
                Id: d.Id,
                App: d.App,
                Title: string.IsNullOrWhiteSpace(title) ? T(d.TitleKey, d.TitleEn) : title.Trim(),
                Body: (body ?? "").Trim(),
                Priority: priority,
                Tags: new[] { d.App.ToString().ToLowerInvariant() },
                Character: character ?? "",
                EventType: d.Id);

        /// <summary>Raises an alert identified by id. Audited: the outcome is recorded even when nothing is sent.
        /// An id that is not in the registry is dropped and logged once.</summary>
        public async Task<NotificationHistoryEntry> RaiseAsync(string id, string character, string body, string title = null, string repeatOf = null)
        {
            var d = AlertRegistry.Find(id);
            if (d is null)
            {
                // Keeps at most 64 letters, digits, '-', '.' or '_', so the logged id cannot carry
                // line breaks. Ids that reduce to the same text are logged together once.
                var safe = new string((id ?? "").Take(64).Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_').ToArray());
                // Add is false when this id was already logged. Only the set access is locked, and
                // logging happens outside the lock.
                lock (_gate) if (!_unknownLogged.Add(safe)) return null;
                _log("notifications: dropped an alert with an id that is not in the registry: " + safe);
                return null;
            }
            var e = Settings.Effective(d);
            var msg = BuildMessage(d, character, title, body, e.Priority);

            // The row is built before any decision, so even a suppressed alert is recorded.
            var row = new NotificationHistoryEntry
            {
                AtUtc = _clock(), AlertId = d.Id, App = d.App, Character = msg.Character,
                Title = msg.Title, Body = msg.Body, Priority = e.Priority, RepeatOf = repeatOf,
            };

            string suppress = null;
            // Order matters. A resend (repeatOf set) skips the off switch and the duplicate check,
            // but it still needs a service. IsDuplicate records the key, so it runs only for
            // alerts that are on. A first send that then finds no service still starts the window.
            if (!e.On && repeatOf is null) suppress = "alert is off";
            else if (repeatOf is null && IsDuplicate(msg)) suppress = "duplicate of an alert sent in the last " + (int)_dedupWindow.TotalMinutes + " min";
            else if (!AlertBroadcaster.Services.Any(s => Settings.IsEnabled(s) && Settings.IsConfigured(s))) suppress = "no service is on and set up";
            if (suppress != null)
            {
                row.Suppressed = suppress;
                History.Add(row);
                return row;
            }

            var results = await _broadcaster.BroadcastAsync(msg, Settings, e.Services, false).ConfigureAwait(false);
            row.Results = results.ToList();
            // When every service skipped, the row is marked suppressed with each service's reason.
            if (results.All(r => r.Outcome == DeliveryOutcome.Skipped))
                row.Suppressed = string.Join("; ", results.Select(r => r.Service + ": " + r.Detail));
            History.Add(row);
            return row;
        }

        /// <summary>Sends a past alert again.</summary>
        public Task<NotificationHistoryEntry> SendAgainAsync(string entryId)
        {
            var old = History.Find(entryId);
            // An unknown entry id yields null, not an exception.
            if (old is null) return Task.FromResult<NotificationHistoryEntry>(null);
            // Reuses the stored, already resolved title and body, and passes repeatOf so the
            // resend bypasses the off switch and duplicate check.
            return RaiseAsync(old.AlertId, old.Character, old.Body, old.Title, repeatOf: old.EntryId);
        }

        /// <summary>Sends one fixed message to one service. Used by the settings window's test button.</summary>
        public async Task<DeliveryResult> SendTestAsync(NotifyService service)
        {
            // Built directly rather than through RaiseAsync, so a test is never deduplicated or
            // written to history.
            var msg = new AlertMessage("system.test", AlertApp.System,
                T("Notify_Test_Title", "GarteTro test"),
                T("Notify_Test_Body", "If you can read this, notifications work."),
                AlertPriority.Normal, new[] { "test" }, "", "test");
            var all = await _broadcaster.BroadcastAsync(msg, Settings, new HashSet<NotifyService> { service }, ignoreEnabled: true).ConfigureAwait(false);
            // Relies on BroadcastAsync returning a result for the requested service.
            return all.First(x => x.Service == service);
        }

        private bool IsDuplicate(AlertMessage m)
        {
            var key = m.Id + "\n" + m.Character + "\n" + m.Body;
            var now = _clock();
            lock (_gate)
            {
                // Entries exactly one window old are dropped. With 2 minutes, a repeat at 1:59 is
                // suppressed and one at 2:00 is sent.
                foreach (var k in _recent.Where(kv => now - kv.Value >= _dedupWindow).Select(kv => kv.Key).ToList())
                    _recent.Remove(k);
                if (_recent.ContainsKey(key)) return true;
                // Only a send records the time, so suppressed repeats do not extend the window. An
                // alert repeating every minute goes out every 2 minutes.
                _recent[key] = now;
                return false;
            }
        }

        // -------------------------------------------------- producers

        /// <summary>Connect the live feeds. Both are optional and independent.</summary>
        public void Attach(SessionRoster roster, SessionHealthMonitor monitor)
        {
            // Each call adds handlers. Attaching the same source twice delivers each event twice.
            if (roster is not null) roster.ClientAlertsReceived += OnClientAlerts;
            if (monitor is not null) monitor.Alert += OnHealthAlert;
        }

        // These calls are async and un-awaited by design: a notification must never
        // hold up the caller. Safe catches and logs every failure so a delivery
        // failure cannot surface as an unobserved exception.

        internal void OnClientAlerts(int pid, string character, IReadOnlyList<ClientAlert> alerts)
        {
            foreach (var a in alerts)
            {
                // Two alert ids the client sends are requests, not notifications:
                //  - the run report id raises RunReportRequested.
                //  - the report-a-problem id raises ReportProblemRequested.
                if (a.Id == "bradetro.instances.report_run")
                {
                    // A throwing subscriber is ignored so the rest of the batch is still handled.
                    try { RunReportRequested?.Invoke(pid, character, a.Body); } catch { }
                    continue;
                }
                if (a.Id == "bradetro.overlay.report_problem")
                {
                    try { ReportProblemRequested?.Invoke(pid, character); } catch { }
                    continue;
                }
                _ = Safe(() => RaiseAsync(a.Id, character, a.Body, a.Title));
            }
        }

        private void OnHealthAlert(SessionHealthAlert alert)
        {
            foreach (var e in alert.Events)
            {
                // Only these two kinds notify, and every other kind is skipped.
                string id = e.Kind switch
                {
                    SessionHealthKind.Lost => "system.client_lost",
                    SessionHealthKind.BecameStale => "system.client_not_responding",
                    _ => null,
                };
                if (id is null) continue;
                // The foreach variable is fresh per iteration, so each lambda raises its own
                // event.
                _ = Safe(() => RaiseAsync(id, e.SessionName, e.Describe(_text)));
            }
        }

        public void OnRelaunch(string character, bool ok, string detail) =>
            _ = Safe(() => RaiseAsync(ok ? "system.client_relaunched" : "system.relaunch_failed", character, detail));

        private async Task Safe(Func<Task> f)
        {
            // Only the exception type is logged, never its message.
            try { await f().ConfigureAwait(false); }
            catch (Exception ex) { _log("notifications: routing failed: " + ex.GetType().Name); }
        }

        // -------------------------------------------------- static helpers

        /// <summary>Values the active profile holds. Empty until assigned.</summary>
        public static Func<IReadOnlyList<string>> CurrentSecrets { get; set; } = () => Array.Empty<string>();
    }
}
