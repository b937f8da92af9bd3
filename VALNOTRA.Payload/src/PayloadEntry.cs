/*
 * Reads game state through an IGameDataProvider and turns it into log lines, /ic panel JSON and
 * overlay gating for the payload entry. Two startup gates are set from a flag file in the payload
 * directory or from an environment variable equal to exactly "1". When the hold gate is on, a
 * background thread polls the character until it looks in-world, then clears the overlay's render
 * suppression. The /ic helpers build group and position snapshots that return {"live":false} on
 * missing data or any exception, and PushIcPanel sends the feed's script to the live UI page.
 * Static fields of the partial class hold shared state, such as the cached character type entry
 * and the mini-panel flag.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Principal;

using YS.ScriptCompat;
using VALNOTRA.API;
using YS.ExtHost;
using YS.EQ2;
using YS.EQ2.Data;
using YS.EQ2.Memory;
using YS.EQ2.Types;
using VALNOTRA.Bradetro.Encounter;
using VALNOTRA.Bradetro.Pulse;
using VALNOTRA.Bradetro.Relay;
using VALNOTRA.Bradetro.Ic;
using YS.Overlay.Text;


namespace VALNOTRA.Payload
{
    public partial class PayloadEntry
    {
        /// <summary>Best-effort live-read dump: summarise me/zone/actors/abilities/
        /// inventory/equipment through the provider API.</summary>
        private static void DumpLiveVerification(YS.EQ2.Data.IGameDataProvider p)
        {
            // The outer catch only covers failures outside the sections, such as in the header or
            // footer Log calls; each section below has its own try.
            try
            {
                Log("==== LIVE VERIFICATION (MemoryGameDataProvider) ====");

                // Each section has its own try, so a failed read is logged and the next section
                // still runs.
                try {
                    var me = p.GetCharacter();
                    if (me != null)
                        Log($"  Me: Name='{me.Name}' Class='{me.Class}' Lvl={me.Level} " +
                            $"HP={me.CurrentHealth}/{me.MaxHealth} ({me.Health}%) Pow={me.CurrentPower}/{me.MaxPower} ({me.Power}%) " +
                            $"STR={me.Strength} STA={me.Stamina} AGI={me.Agility} INT={me.Intelligence} WIS={me.Wisdom} " +
                            $"pos=({me.X:0.#},{me.Y:0.#},{me.Z:0.#}) ElemRes={me.ElementalResist}");
                    else Log("  Me: <null>");
                } catch (Exception ex) { Log("  Me read failed: " + ex.Message); }

                try {
                    var z = p.GetZone();
                    Log($"  Zone: '{z?.Name}' short='{z?.ShortName}'");
                } catch (Exception ex) { Log("  Zone read failed: " + ex.Message); }

                try {
                    var actors = p.GetAllActors();
                    // A null list is logged as 0, and the first actor's name is shown only when at
                    // least one actor exists.
                    Log($"  Actors: {(actors != null ? actors.Count : 0)}" +
                        (actors != null && actors.Count > 0 ? " (first='" + actors[0].Name + "')" : ""));
                } catch (Exception ex) { Log("  Actors read failed: " + ex.Message); }

                try {
                    var abilities = p.GetAbilities();
                    // Counts abilities with a non-empty name, so unnamed slots show as the gap
                    // between the two numbers.
                    int named = 0;
                    if (abilities != null) foreach (var a in abilities) if (!string.IsNullOrEmpty(a.Name)) named++;
                    Log($"  Abilities: {(abilities != null ? abilities.Count : 0)} ({named} named)");
                    // At most the first 6 abilities are listed, to keep the dump short.
                    if (abilities != null)
                        for (int i = 0; i < abilities.Count && i < 6; i++)
                            Log($"    ability[{i}] id={abilities[i].ID} name='{abilities[i].Name}' ready={abilities[i].IsReady}");
                    var call = p.GetAbilityByName("Call to Home");
                    Log("    GetAbilityByName(\"Call to Guild Hall\") => " +
                        (call != null ? $"id={call.ID} ready={call.IsReady}" : "<not found>"));
                } catch (Exception ex) { Log("  Abilities read failed: " + ex.Message); }

                try {
                    var inv = p.GetInventory();
                    Log($"  Inventory: {(inv != null ? inv.Count : 0)} item(s)");
                    // At most the first 8 items are listed; the equipment section uses the same
                    // cap.
                    if (inv != null)
                        for (int i = 0; i < inv.Count && i < 8; i++)
                            Log($"    inv[{i}] '{inv[i].Name}' slot={inv[i].InInventorySlot} bag={inv[i].IsBag} cap={inv[i].NumSlots}");
                } catch (Exception ex) { Log("  Inventory read failed: " + ex.Message); }

                try {
                    var eq = p.GetEquipment();
                    Log($"  Equipment: {(eq != null ? eq.Count : 0)} slot(s)");
                    if (eq != null)
                        for (int i = 0; i < eq.Count && i < 8; i++)
                            Log($"    equip[{i}] '{eq[i].Name}' slot={eq[i].InInventorySlot}");
                } catch (Exception ex) { Log("  Equipment read failed: " + ex.Message); }

                Log("==== END LIVE VERIFICATION ====");
            }
            catch (Exception e) { Log("Live verification failed: " + e.Message); }
        }

        // Running text-cache stats for the `drawtext` status line ([cache=<hits>/<misses>[/<failures>]]).
        private static string[] DrawTextStatusFields()
        {
            // Interlocked.Read gives an untorn 64-bit read of counters that other threads may be
            // updating.
            long h = System.Threading.Interlocked.Read(in OverlayTextDiagnostics.CacheHits);
            long m = System.Threading.Interlocked.Read(in OverlayTextDiagnostics.CacheMisses);
            long f = System.Threading.Interlocked.Read(in OverlayTextDiagnostics.CacheFailures);
            // Always three strings in the order hits, misses, failures.
            return new string[] { h.ToString(), m.ToString(), f.ToString() };
        }


        private static void InitHtmlLoadDeferGate(string payloadDir)
        {
            // Loading is deferred by default; only the flag file or YS_EAGER_HTML_OVERLAY set to
            // exactly "1" (ordinal match, so "true" or " 1" do not count) turns on eager loading.
            _deferHtmlLoad =
                !(File.Exists(Path.Combine(payloadDir, "eager-html-overlay.flag")) ||
                  string.Equals(Environment.GetEnvironmentVariable("YS_EAGER_HTML_OVERLAY"), "1", StringComparison.Ordinal));
        }

        private static void InitHoldOverlayGate(string payloadDir)
        {
            // Unlike the defer gate, this one is off by default and is turned on by the flag file
            // or YS_HOLD_OVERLAY=1.
            _holdOverlay =
                File.Exists(Path.Combine(payloadDir, "hold-overlay.flag")) ||
                string.Equals(Environment.GetEnvironmentVariable("YS_HOLD_OVERLAY"), "1", StringComparison.Ordinal);
            Log(_holdOverlay
                ? "HOLD-OVERLAY gate ENABLED (hold-overlay.flag / YS_HOLD_OVERLAY=1) - drawing suppressed until the first in-world frame"
                : "HOLD-OVERLAY gate OFF (no hold-overlay.flag / YS_HOLD_OVERLAY) - overlay draws normally");
        }

        private static void StartHoldOverlayWatcher(YS.EQ2.Data.IGameDataProvider p)
        {
            // A background thread, so a character that never comes in-world keeps it polling
            // without blocking process exit.
            new Thread(() =>
            {
                try
                {
                    Log("HOLD-OVERLAY gate armed - polling for an in-world character (2s interval, 2 consecutive polls)");
                    var w = Stopwatch.StartNew();
                    int consecutive = 0;
                    const int requiredPolls = 2;   // ~2 s of "in world" - filters loading-screen blips
                    while (consecutive < requiredPolls)
                    {
                        YS.EQ2.Data.EQ2CharacterData c = null;
                        // An exception from the provider counts as "not in world" for this poll
                        // instead of ending the watcher.
                        try { c = p.GetCharacter(); } catch { }
                        // Needs a non-empty name and a level above 0; a partly loaded character
                        // fails this and resets the count.
                        bool inWorld = c != null && !string.IsNullOrEmpty(c.Name) && c.Level > 0;
                        // Any failed poll resets the run, so the gate opens only after
                        // requiredPolls in-world polls in a row; for example in, out, in, in opens
                        // on the fourth poll.
                        consecutive = inWorld ? consecutive + 1 : 0;
                        Thread.Sleep(PollIntervalMs);
                    }
                    var overlay = Runtime.Overlay;
                    if (overlay == null) { Log("HOLD-OVERLAY gate: overlay unavailable - gate cannot open"); return; }
                    // Clearing the flag is the only action that opens the gate; if the overlay is
                    // null the thread logs and exits, leaving drawing suppressed.
                    overlay.RenderSuppressed = false;
                    Log($"OVERLAY GATE OPEN (t+{w.Elapsed.TotalSeconds:0.#}s) - rendering resumes on the next Present");
                }
                catch (Exception e) { Log("Hold-overlay watcher failed: " + e.Message); }
            }) { IsBackground = true, Name = "YS.HoldOverlay" }.Start();
        }


        // Group total = the client's own `groupcount` member value (type entry cached per provider);
        // -1 when the character or the member list is unavailable.
        private static int BradetroIcGroupTotal(YS.EQ2.Data.IGameDataProvider gameData)
        {
            try
            {
                var me = gameData.GetCharacter();
                // Returns -1 before the member read when either the character or the group list is
                // null.
                if (me == null || gameData.GetGroupMembers() == null) return -1;   // no group data yet
                // The type entry is built per provider and rebuilt only when a different provider
                // instance is passed, so repeated calls with the same provider reuse it.
                if (!ReferenceEquals(_bradetroIcMeTypeProvider, gameData))
                {
                    _bradetroIcMeType = new CharacterTypeEntry(gameData);
                    _bradetroIcMeTypeProvider = gameData;
                }
                return _bradetroIcMeType.GetMember<int>(me, "groupcount");
            }
            catch { return -1; }
        }

        // Group snapshot for the /ic panel: me + each named group member (class, zone presence,
        // position when located, water-breathing state, vitals).
        private static string IcGroupJson(YS.EQ2.Data.IGameDataProvider gameData, VALNOTRA.Bradetro.Relay.BradetroWaterBreathingBoard board,
                                          bool running, VALNOTRA.Bradetro.Relay.SessionRegistry registry = null)
        {
            const string notLive = "{\"live\":false}";
            if (!running || gameData == null) return notLive;
            try
            {
                var me = gameData.GetCharacter();
                if (me == null || string.IsNullOrWhiteSpace(me.Name)) return notLive;

                var members = new List<BradetroIcGroupMember>();
                foreach (var actor in gameData.GetGroupMembers() ?? Array.Empty<YS.EQ2.Data.EQ2ActorData>())
                {
                    // Only group-member records with a non-blank name are shown; other actor types
                    // are skipped.
                    if (!(actor is YS.EQ2.Data.EQ2GroupMemberData gm) || string.IsNullOrWhiteSpace(gm.Name)) continue;
                    // A position is sent only when the member's actor is resolved and in the same
                    // zone; otherwise X and Z go out as null.
                    bool located = gm.ActorResolved && gm.InZone;
                    // Death state is known only for a resolved actor, and health only when
                    // MaxHitPoints is above 0, so a member with no hit-point data sends null
                    // instead of a misleading 0%.
                    var vitals = BradetroIcMemberVitals.From(
                        BradetroIcMemberVitals.Lookup(registry, gm.Name),
                        gm.ActorResolved ? gm.IsDead : (bool?)null,
                        gm.MaxHitPoints > 0 ? gm.HealthPct : (int?)null);
                    members.Add(new BradetroIcGroupMember(gm.Name, gm.ClassName, gm.InZone,
                        located ? gm.X : (float?)null,
                        located ? gm.Z : (float?)null,
                        board?.HasOf(gm.Name), vitals));
                }

                // My own health is clamped to 0–100, so 120 becomes 100 and -5 becomes 0; the last
                // two fields are left null.
                var myVitals = new BradetroIcMemberVitals(me.IsDead, Math.Max(0, Math.Min(100, me.Health)), me.InCombat,
                                                      null, null);
                return BradetroIcGroupFeed.Json(true, me.Name, me.X, me.Z, board?.HasOf(me.Name), myVitals, members);
            }
            catch { return notLive; }
        }

        // Position snapshot for the /ic panel: my position + every other located, in-zone group member.
        private static string IcPositionJson(YS.EQ2.Data.IGameDataProvider gameData, bool running)
        {
            const string notLive = "{\"live\":false}";
            if (!running || gameData == null) return notLive;
            try
            {
                var me = gameData.GetCharacter();
                if (me == null) return notLive;

                var others = new List<BradetroIcMemberPos>();
                foreach (var actor in gameData.GetGroupMembers() ?? Array.Empty<YS.EQ2.Data.EQ2ActorData>())
                {
                    if (actor is YS.EQ2.Data.EQ2GroupMemberData gm && gm.ActorResolved && gm.InZone
                        && !string.IsNullOrWhiteSpace(gm.Name)
                        && !string.Equals(gm.Name, me.Name, StringComparison.OrdinalIgnoreCase))
                        others.Add(new BradetroIcMemberPos(gm.Name, gm.X, gm.Y, gm.Z));
                }
                return BradetroIcPositionFeed.Json(true, me.X, me.Y, me.Z, others);
            }
            catch { return notLive; }
        }

        // Push the /ic panel update to the UI page when ic.html or icmini.html is open.
        private static void PushIcPanel()
        {
            // Static fields are copied to locals first, so the null checks and the calls below use
            // the same references.
            var feed = _icPanelFeed;
            var ui = _bradetroUi;
            var html = _bradetroUiHtml;
            var bradetro = Runtime.Bradetro;
            if (feed == null || ui == null || html == null || bradetro == null || !ui.IsLive) return;

            bool icOpen = PanelActive(bradetro, "ic.html");
            bool miniOpen = PanelActive(bradetro, "icmini.html");
            // Records whether the mini panel is open for other code to read, even when nothing is
            // pushed.
            _icMiniOpen = miniOpen;

            string js;
            // The feed receives whether either panel is open and the current tick count; a throw
            // or an empty script means nothing is sent this time.
            try { js = feed.BuildPush(icOpen | miniOpen, Environment.TickCount64); }
            catch { return; }
            if (string.IsNullOrEmpty(js)) return;

            // Script errors on the page are ignored so a bad push never reaches the caller.
            try { html.ExecuteJavaScript(js); } catch { }
        }

        // IC command route: the typed router when it is up, otherwise the API command path.
        private static bool RouteIcCommand(string line)
        {
            try
            {
                if (_commandRouter != null) return _commandRouter.Run(line);
                // The API path treats a return of -1 as failure; a missing API or any exception
                // also returns false.
                return Runtime.Api != null && Runtime.Api.Commands.ExecuteCommand(line) != -1;
            }
            catch { return false; }
        }

        // Configured auto-follow distance (10 when no option store is available).
        internal static float IcConfiguredFollowDistance()
        {
            var options = Runtime.Bradetro?.OptionStore;
            // The 10 is also the fallback passed to GetFloat when the option is unset;
            // NormalizeDistance is applied only to a value read from the store.
            return options != null
                ? AutoFollowResolver.NormalizeDistance(options.GetFloat("textentry_setup_autofollowdistance", 10f))
                : 10f;
        }
    }
}
