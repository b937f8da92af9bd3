using VALNOTRA.Desktop.Services;
using VALNOTRA.Bradetro.Relay;

namespace VALNOTRA.Desktop.Services
{
    /// <summary>One line of the Sessions surface's activity feed — what you did, what came back,
    /// what happened on its own.</summary>
    public sealed record ActivityItem(string Time, string Text, bool Bad);

    /// <summary>The Sessions surface's session activity feed: what <i>this</i> broadcast pass did,
    /// plus the instances' own results fed in as a low-volume signal stream.</summary>
    public sealed class SessionsActivityFeed
    {
        /// <summary>The feed's capped length, newest-first.</summary>
        public const int Max = 100;

        private readonly Func<string, string, object[], string> _t;
        private readonly Func<DateTime> _now;

        /// <summary>Newest first.</summary>
        public IReadOnlyList<ActivityItem> Items => _items;

        /// <summary>
        /// <paramref name="t"/> is the view's fallback-language translate. The clock is injectable
        /// so a test pins the stamp instead of racing the real minute.
        /// </summary>
        public SessionsActivityFeed(Func<string, string, object[], string> t,
            Func<DateTime>? now = null)
        {
            _t = t;
            // The default clock is local time.
            _now = now ?? (() => DateTime.Now);
        }

        /// <summary>
        /// Add a line stamped <i>now</i> — what the panel narrates about itself (a send, a
        /// failure, "all connected"). The instances' own lines through <see cref="IngestLog"/>
        /// carry their <i>source's</i> time instead.
        /// </summary>
        public void Add(string text, bool bad = false)
            => Add(_now().ToString("HH:mm"), text, bad);

        private void Add(string time, string text, bool bad)
        {
            // Blank lines are never stored.
            if (string.IsNullOrWhiteSpace(text)) return;
            _items.Insert(0, new ActivityItem(time, text, bad));
            // Keeps the newest Max items. At 101 items, the one at index 100 is dropped.
            if (_items.Count > Max) _items.RemoveRange(Max, _items.Count - Max);
        }

        /// <summary>A line about a command this surface just sent.</summary>
        public void Sent(string command, string who)
            => Add(_t("Sessions_SentFmt", "You sent {0} to {1}.", new object[] { command, who }));

        /// <summary>A squad launch, with how long it took.</summary>
        public void Launched(string squad, TimeSpan took)
            => Add(_t("Sessions_ActLaunchedFmt", "Squad {0} launched in {1}.", new object[] { squad, Duration(took) }));

        /// <summary>How long a pass took, in the words the operator reads ("18 s", "2 min 14 s").</summary>
        public string Duration(TimeSpan d)
        {
            // Rounded to whole seconds, with negatives clamped to 0. 134.4 s reads "2 min 14 s",
            // and 59.6 s rounds to 60, which reads "1 min 0 s".
            int s = (int)Math.Max(0, Math.Round(d.TotalSeconds));
            return s >= 60
                ? _t("Sessions_DurMinFmt", "{0} min {1} s", new object[] { s / 60, s % 60 })
                : _t("Sessions_DurSecFmt", "{0} s", new object[] { s });
        }

        private string Reason(string doing) => doing switch
        {
            "paused:death"  => _t("Sessions_PauseDeath",  "someone died", Array.Empty<object>()),
            "paused:manual" => _t("Sessions_PauseManual", "waiting for you", Array.Empty<object>()),
            _               => _t("Sessions_PauseUser",   "paused by you", Array.Empty<object>()),
        };

        /// <summary>
        /// Turn successive fleet snapshots into narration. The first call only establishes the
        /// baseline: the operator already knows who is linked when they open the panel, and
        /// narrating the starting state would be noise.
        /// </summary>
        /// <param name="running">How many clients the fleet says it is running.</param>
        /// <param name="isRunning">True for a character whose client still has a process.</param>
        public void Observe(IReadOnlyList<FleetClientState> connected, int running, Func<string, bool> isRunning)
        {
            // _baselined keeps a later empty snapshot from being treated as a new baseline.
            bool first = _prev.Count == 0 && !_baselined;
            _baselined = true;

            // Names compare case-insensitively. A name seen twice keeps its last state.
            var current = new Dictionary<string, (bool dead, bool paused, bool present)>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in connected)
            {
                // Prefer the character: the operator knows these by name, and it is the same
                // addressing the commands themselves accept.
                string who = string.IsNullOrEmpty(c.Character) ? c.Session : c.Character;
                bool paused = c.Doing.StartsWith("paused", StringComparison.Ordinal);
                current[who] = (c.Dead, paused, true);

                // A name with no previous snapshot is not narrated until its next change.
                if (first || !_prev.TryGetValue(who, out var before)) continue;

                if (c.Dead && !before.dead)
                    Add(_t("Sessions_ActDiedFmt", "{0} died", new object[] { who }), bad: true);
                else if (!c.Dead && before.dead)
                    Add(_t("Sessions_ActRevivedFmt", "{0} revived", new object[] { who }));

                // Only the change into a pause is narrated, not each snapshot while paused.
                if (paused && !before.paused)
                    Add(_t("Sessions_ActPausedFmt", "Instance run paused: {0}", new object[] { Reason(c.Doing) }), bad: true);

            }
            // A missing name is reported as dropped only while its client still runs, so a closed
            // client stays silent.
            if (!first)
                foreach (var who in _prev.Keys)
                    if (!current.ContainsKey(who) && isRunning(who))
                        Add(_t("Sessions_ActDroppedFmt", "{0} dropped its link", new object[] { who }), bad: true);
            _prev.Clear();
            foreach (var kv in current) _prev[kv.Key] = kv.Value;

            // This needs at least two running clients. It is announced once each time the fleet
            // becomes fully linked. For example, running 3 with 3 present announces once until
            // that stops being true.
            bool all = running >= 2 && current.Count >= running;
            if (all && !_allLinked)
                Add(_t("Sessions_ActAllLinkedFmt", "All {0} linked", new object[] { running }));
            _allLinked = all;
        }

        /// <summary>
        /// Fold the instances' own result lines into the feed. Repeats are skipped across calls:
        /// the log tail reappears on every refresh while the lines stay in view.
        /// </summary>
        public void IngestLog(IEnumerable<string> logLines)
        {
            foreach (var line in logLines)
            {
                if (_seenLog.Contains(line)) continue;
                var item = SessionsLogic.ActivityFrom(line);
                // The seen set is cleared past 2000 lines to bound memory. Cleared lines still in
                // the tail count as new again.
                if (_seenLog.Count > 2000) _seenLog.Clear();
                _seenLog.Add(line);
                // Only bad results are fed in, stamped with their source's time.
                if (item is (var time, var text, var bad) && bad) Add(time, text, bad);
            }
        }

        private readonly List<ActivityItem> _items = new();
        private readonly Dictionary<string, (bool dead, bool paused, bool present)> _prev = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _seenLog = new();
        private bool _allLinked, _baselined;
    }
}
