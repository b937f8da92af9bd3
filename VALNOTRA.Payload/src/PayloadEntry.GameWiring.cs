using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using VALNOTRA.API.Commands;
using VALNOTRA.UI.Rendering;
using VALNOTRA.Payload.Secure;
using VALNOTRA.EQ2;
using VALNOTRA.EQ2.Chat;
using VALNOTRA.EQ2.Client;
using YS.EQ2.Data;
using YS.EQ2.Memory;
using VALNOTRA.EQ2.Radar;
using VALNOTRA.Bradetro;
using VALNOTRA.Bradetro.Ic;
using VALNOTRA.Bradetro.Loot;
using VALNOTRA.Bradetro.Pulse;
using VALNOTRA.Scripting.Runtime;
using VALNOTRA.Hooks.Input;
using YS.Nav;
using YS.Overlay.Api;
using YS.Overlay.Hud;
using VALNOTRA.Overlay.HitTest;
using YS.Overlay.Map;
using VALNOTRA.Overlay.Ultralight;
using VALNOTRA.UI;
using YS.ScriptCompat;
using VALNOTRA.Quest;
using VALNOTRA.Quest.Commands;
using VALNOTRA.Quest.Commands.Event;

namespace VALNOTRA.Payload;

public partial class PayloadEntry
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static IQuestSpeech HostSpeech() => _hostSpeech ??= new SystemSpeech();

    /// <summary>
    /// Attach tell notifications to the chat-log tailer once BOTH the tailer
    /// (started after the reader resolves) and the Pushover service exist -
    /// either side may finish initializing first.
    /// </summary>
    private static void TryAttachPushoverChat()
    {
        // The lock makes check-and-set atomic. The tailer thread and the service's own init may
        // both call this, and the hook is still attached at most once.
        lock (_pushoverChatGate)
        {
            var tail = _chatLog; var svc = _pushover;
            if (_pushoverChatAttached || tail == null || svc == null) return;
            // The flag is set before AttachChat runs, so if AttachChat throws, the flag stays set
            // and later calls do not retry.
            _pushoverChatAttached = true;

            // Bind at the predicate's invocation site:
            // the provider is stored on the static field by WireChatLog
            // before the tailer starts, and the AttachChat call (here)
            // already runs outside the ~13-deep reader chain a staged
            // property evaluation used to sit under.
            var game = _pushoverGame;
            // The predicate is true only when the sender is a current group or raid member,
            // compared case-insensitively. Null member lists count as empty. An empty sender or no
            // provider gives false.
            VALNOTRA.Bradetro.Pushover.PushoverEventWiring.AttachChat(tail, svc, from =>
            {
                if (game == null || string.IsNullOrEmpty(from)) return false;
                foreach (var m in game.GetGroupMembers() ?? Array.Empty<EQ2ActorData>())
                    if (string.Equals(m?.Name, from, StringComparison.OrdinalIgnoreCase))
                        return true;
                foreach (var m in game.GetRaidMembers() ?? Array.Empty<EQ2ActorData>())
                    if (string.Equals(m?.Name, from, StringComparison.OrdinalIgnoreCase))
                        return true;
                return false;
            });
            Log("Pushover: tell notifications attached to the chat-log tail");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AttachQuestChatFeed()
    {
        var tail = _chatLog; var ctx = _questCtx;
        // A feed is created at most once. With no tail or no quest context it returns, and a later
        // call can still attach.
        if (tail == null || ctx == null || _questChatFeed != null) return;
        _questChatFeed = new VALNOTRA.Quest.Commands.Event.ChatLogQuestFeed(tail, 512);

        ctx.ChatFeed = (VALNOTRA.Quest.Commands.Event.IQuestChatFeed)_questChatFeed;
        Log("Quest chat feed: EventWaitForChat now backed by the /log chat tail");
    }

    private static void WireChatLog(YS.EQ2.Data.IGameDataProvider provider)
    {
        _pushoverGame = provider;
        // The wait and setup run on a background thread, so a slow world-enter never blocks the
        // caller and the thread never holds the process open at exit.
        var t = new Thread(() =>
        {
            try
            {
                // Wait for the character (fresh client case: the log appears at
                // world-enter). 240 * 500 ms keeps the wait bounded.
                string? path = null;
                // The wait is bounded at 240 tries of 500 ms, about 120 s, before giving up.
                for (int i = 0; i < 240 && path == null; i++)
                {
                    try
                    {
                        // A read that throws before the client is ready counts as a miss, and the
                        // loop retries.
                        var ch = provider.GetCharacter();
                        if (ch != null && !string.IsNullOrEmpty(ch.Name))
                            path = VALNOTRA.EQ2.Chat.Eq2LogLocator.FindActiveLog(ch.Name);
                    }
                    catch { }
                    // There is no sleep after the try that finds the log, so the tailer starts at
                    // once.
                    if (path == null) Thread.Sleep(500);
                }
                if (path == null)
                {
                    Log("ChatLog: no active eq2log_<char>.txt found - enable in-game logging (/log) to capture chat/system text");
                    return;
                }

                var tailer = new Eq2LogTailer(path, false, 150);
                // An unhandled Error event on
                // the tailer would otherwise (fail-fast) kill the whole game
                // process, so every tailer error is only logged.
                tailer.Error += ex => Log("ChatLog tailer error: " + ex.Message);
                // _chatLog is published before any handler is added. No entry flows until
                // tailer.Start below, so every handler is in place for the first line.
                var src = _chatLog = new ChatLogEventSource(tailer, Runtime.Api.Events, true);
                // Coin readouts: a HOST forwarding hook beside Publish; the
                // LootCoinReader predicate is the canonical test for coin lines.
                var coinReader = new VALNOTRA.Bradetro.Loot.LootCoinReader(() => _coinLootEngine);
                // The engine is read through a lambda on every line, so an engine created after
                // wiring is still picked up.
                src.EntryForwarded += e => coinReader.OnLine(e?.Text);
                // Fame (display points line) and server local/group adjust
                // lines. The predicates run INSIDE OnSystemLine on the tailer
                // thread; the engine methods are try-wrapped. Non-chat only.
                src.EntryForwarded += e =>
                {
                    // An exception in one subscriber of a multicast event would skip every later
                    // subscriber, so each consumer swallows its own errors and the rest still see
                    // the line.
                    try { if (e != null && !e.IsChat) _coinLootEngine?.OnSystemLine(e.Text); } catch { }
                };
                // The Timewarp engine reads the chat tail.
                src.EntryForwarded += e =>
                {
                    try { _timewarpEngine?.OnChatLine(e?.Text); } catch { }
                };
                // Repair Mender: the chat tail tells the driver when its
                // delegated scan has resolved. Inert unless the driver is armed.
                src.EntryForwarded += e =>
                {
                    try { _repairDriver?.OnChatLine(e?.Text); } catch { }
                };
                src.EntryForwarded += e =>
                {
                    try
                    {
                        // Crafting and harvest results arrive as system text, so chat entries are
                        // skipped.
                        if (e != null && !e.IsChat) Runtime.Bradetro?.CraftChatLine(e.Text);
                    }
                    catch { }
                };
                src.EntryForwarded += e =>
                {
                    try { if (e != null && !e.IsChat) Runtime.Bradetro?.HarvestChatLine(e.Text); } catch { }
                };
                src.EntryForwarded += e =>
                {
                    try
                    {
                        // Only tells addressed to the player reach OnTell, with the speaker passed
                        // separately.
                        if (e != null && e.IsChat && e.Kind == VALNOTRA.EQ2.Chat.Eq2ChatKind.TellToYou)
                            Runtime.Bradetro?.OnTell(e.Speaker, e.Text);
                    }
                    catch { }
                };
                // Feed the Events producers the chat tail.
                src.EntryForwarded += e =>
                {
                    try { _eventsEngine?.OnChatLine(e?.Text); } catch { }
                };
                src.EntryForwarded += e =>
                {
                    try { Runtime.Bradetro?.UplinkTells?.HandleChatEntry(e); } catch { }
                };
                src.EntryForwarded += e =>
                {
                    try { _confrontFearEngine?.OnChatRequest(e); } catch { }
                };
                // Combat_Production turn keywords (group/raid chat only,
                // the turnsayoff/turnsayon/turnstart/roles mechanism).
                src.EntryForwarded += e =>
                {
                    try
                    {
                        // Other chat kinds still reach OnChat, with the group/raid flag false.
                        if (e != null && e.IsChat)
                            _rotationTurns?.OnChat(
                                e.Kind == VALNOTRA.EQ2.Chat.Eq2ChatKind.Group ||
                                e.Kind == VALNOTRA.EQ2.Chat.Eq2ChatKind.Raid,
                                e.Speaker, e.Message);
                    }
                    catch { }
                };
                src.EntryForwarded += e =>
                {
                    try { _temporariesEngine?.OnChatLine(e?.Text); } catch { }
                };
                src.EntryForwarded += e =>
                {
                    try { if (e != null && !e.IsChat) _combatPulse?.CastOutcomes?.OnChatLine(e.Text); } catch { }
                };
                // The IC sink gets the system lines.
                src.EntryForwarded += e =>
                {
                    try { if (e != null && !e.IsChat) _icSink?.NoteChatLine(e.Text); } catch { }
                };

                // Journey routing: server travel lines re-plot the route.
                src.EntryForwarded += e =>
                {
                    try { if (e != null && !e.IsChat) Runtime.Bradetro?.RouteChatLine(e.Text); } catch { }
                };
                // The route feed is attached before the tailer starts.
                try { Runtime.Bradetro?.AttachRouteChatFeed(); } catch { }
                if (_icSink != null) _icSink.ChatFeedWired = true;

                // Start runs only after every subscriber is registered, so no line reaches the
                // source before all its consumers are attached.
                tailer.Start();
                // TryAttachPushoverChat may already have run from the service side. It returns
                // early until both the tail and the service exist, and again once attached.
                try { TryAttachPushoverChat(); }
                catch (Exception pex) { Log("Pushover chat attach failed (non-fatal): " + pex.Message); }
                try { AttachQuestChatFeed(); }
                catch (Exception qex) { Log("Quest chat feed attach failed (non-fatal): " + qex.Message); }
                Log("ChatLog: tailing " + path + " -> EQ2_onIncomingText / EQ2_onIncomingChatText");
            }
            catch (Exception ex)
            {
                Log("ChatLog wire failed (non-fatal): " + ex.Message);
            }
        }) { IsBackground = true, Name = "VALNOTRA-ChatLog" };
        t.Start();
    }

    /// <summary>
    /// Start the Radar-panel feed (see _radarPanelFeed): the model is built from
    /// the first radar instance and the character's position. The entity list
    /// is re-read every 4th poll and reused between; it is dropped when the
    /// radar is switched off.
    /// </summary>
    private static void WireRadar(VALNOTRA.EQ2.EQ2Extension eq2, YS.EQ2.Data.IGameDataProvider provider)
    {
        var svc = eq2?.Radar;
        if (svc == null || provider == null) return;
        _radarSvc = svc;
        long polls = 0; List<RadarEntity>? entCache = null;
        _radarPanelFeed = new VALNOTRA.Bradetro.Pulse.RadarPanelFeed(() =>
        {
            try
            {
                // polls only advances when a cache already exists, because the null check
                // short-circuits the increment. After a fresh read, the next poll sees polls=0 and
                // reads again. Then three polls reuse the copy, one reads, and so on.
                var inst = svc.First();
                var ch = provider.GetCharacter();
                // With no radar instance or no character, an empty inactive model is returned.
                // null comes only from a read that throws.
                if (inst == null || ch == null)
                    return VALNOTRA.Bradetro.Pulse.RadarPanelFeed.BuildModel(
                        0, 0, 0, 0, null, Array.Empty<RadarEntity>(), false);
                // Entity-source decimation: the radar COLLECTION is only
                // re-read every 4th poll and the cached snapshot is reused between.
                if (entCache == null || (polls++ & 3) == 0)
                    entCache = new List<RadarEntity>(svc.GetEntities(inst));
                return VALNOTRA.Bradetro.Pulse.RadarPanelFeed.BuildModel(
                    ch.X, ch.Y, ch.Z, ch.Heading, inst, entCache, true);
            }
            catch { return null; }
        });
        // Dropping the snapshot when the radar turns off makes the first poll after it comes back
        // read fresh entities.
        svc.Changed += () => { if (!svc.IsOn) entCache = null; };
    }

    /// <summary>
    /// Read the reader-gate switch: the reader-gate.flag file in the payload
    /// directory or YS_READER_GATE=1 enables the gate.
    /// </summary>
    private static void InitReaderGate(string payloadDir)
    {
        // Either switch alone enables the gate. The variable must be exactly "1" (ordinal), so
        // "true" or " 1" leave the gate off.
        _readerGateEnabled = File.Exists(Path.Combine(payloadDir, "reader-gate.flag"))
                             || string.Equals(Environment.GetEnvironmentVariable("YS_READER_GATE"), "1",
                                 StringComparison.Ordinal);
        if (_readerGateEnabled)
        {
            // _readerGate exists only when the gate is enabled. ArmReaderGateIfReady checks both.
            _readerGate = new ReadGate { Log = Log };
            Log("READER GATE ENABLED (reader-gate.flag / YS_READER_GATE=1) - all reader paths degenerate " +
                "until the probe opens the gate (two consecutive passes)");
        }
        else
        {
            Log("READER GATE OFF (no reader-gate.flag / YS_READER_GATE) - reads ungated (today's behavior)");
        }
    }

    /// <summary>
    /// Arm the gate once the core reader has resolved. The gate starts Closed;
    /// open evidence is produced later by the readiness probe.
    /// </summary>
    private static void ArmReaderGateIfReady(bool coreResolved)
    {
        // This is a no-op while the gate is disabled or the core is unresolved, so it can be
        // called on every resolve attempt. Arm's result only drives the log line.
        if (!_readerGateEnabled || _readerGate == null || !coreResolved)
            return;
        if (_readerGate.Arm())
            Log($"READER GATE armed (state={_readerGate.State}) - stays Closed until the probe passes twice");
    }

    /// <summary>
    /// The readiness probe: a pass HELD for two consecutive polls opens the gate.
    /// Polls run every 2 s. Fail-closed: any failure on a poll resets the
    /// streak to zero.
    /// </summary>
    private static void StartReaderGateWatcher(YS.EQ2.Data.IGameDataProvider p)
    {
        var t = new Thread(() =>
        {
            try
            {
                Log("READER GATE watcher started - polling the readiness probe (2s interval, 2 consecutive passes)");
                var sw = Stopwatch.StartNew();
                int consecutive = 0;
                // The loop has no other exit. On a client that never passes twice in a row, this
                // thread keeps polling for the life of the process.
                while (consecutive < 2)
                {
                    bool pass = false;
                    // For any other provider type the cast throws, and the catch counts that as a
                    // failed pass.
                    try { pass = ((YS.EQ2.Memory.MemoryGameDataProvider)p).ProbeReadiness(); }
                    catch { pass = false; }
                    // For example, pass, fail, pass, pass gives a streak of 1, 0, 1, 2, so the
                    // gate opens after the fourth poll.
                    consecutive = pass ? consecutive + 1 : 0;
                    // The sleep also follows the final pass, so the gate opens one interval after
                    // the second consecutive pass.
                    Thread.Sleep(PollIntervalMs);
                }
                if (_readerGate!.OpenGate())
                    Log($"READER GATE OPEN (t+{sw.Elapsed.TotalSeconds:0.#}s) - full reader unlocked; stays open for this boot");
            }
            catch (Exception ex)
            {
                Log("Reader-gate watcher failed: " + ex.Message);
            }
        }) { IsBackground = true, Name = "VALNOTRA.ReaderGate" };
        t.Start();
    }

    /// <summary>
    /// Start the route-guidance overlay pipeline: the shared
    /// <see cref="VALNOTRA.EQ2.Client.CameraPoller"/>, and an off-thread projection loop over
    /// <see cref="BradetroExtension.RouteOverlayView"/> that swaps the cached JSON
    /// the render tick hands to the HUD.
    /// </summary>
    private static void StartRouteOverlay(YS.EQ2.Data.IGameDataProvider provider)
    {
        // A non-null poller doubles as the started flag. Only the memory-backed provider supplies
        // the scene-camera reads the poller needs.
        if (_cameraPoller != null || provider is not YS.EQ2.Memory.MemoryGameDataProvider mem)
            return;
        // The viewport size comes from _renderW/_renderH, which RouteOverlayRenderTick updates
        // every frame.
        _cameraPoller = new VALNOTRA.EQ2.Client.CameraPoller(
            () => mem.SceneCameraEnabled,
            mem.ReadSceneCamera,
            () => (_renderW, _renderH));
        _cameraPoller.Start();
        _routeOverlayThread = new Thread(() =>
        {
            while (true)
            {
                // The loop polls every 250 ms while the camera gate is inactive and every 33 ms
                // (about 30 Hz) while it is active.
                int sleepMs = 250;
                try
                {
                    string? json = null;
                    if (VALNOTRA.EQ2.Client.CameraGate.Active)
                    {
                        sleepMs = 33;
                        var s = _cameraPoller.Latest;
                        var bradetro = Runtime.Bradetro;
                        // A camera sample older than CameraStaleMs gives no overlay rather than a
                        // projection from an old camera.
                        if (s != null && bradetro != null && Environment.TickCount64 - s.AtMs <= CameraStaleMs
                            && bradetro.RouteOverlayView(out var pts, out var cur, out var head))
                        {
                            json = VALNOTRA.EQ2.Client.CameraRouteProjector
                                .Project(s.Camera, pts, cur, head)?.ToJson();
                        }
                    }
                    // null is written whenever there is nothing to draw, so the next render tick
                    // clears the HUD overlay.
                    _routeOverlayJson = json;
                }
                catch { _routeOverlayJson = null; }
                try { Thread.Sleep(sleepMs); } catch { }
            }
        }) { IsBackground = true, Name = "VALNOTRA-RouteOverlay" };
        _routeOverlayThread.Start();
    }

    private static void RouteOverlayRenderTick(YS.Overlay.Api.IOverlayRenderer r)
    {
        _renderW = r.ViewportWidth;
        _renderH = r.ViewportHeight;
        var json = _routeOverlayJson;
        // A reference check is enough because each projection produces a new string. The same
        // instance means nothing new was published, and null to null is skipped too.
        if (ReferenceEquals(json, _routeOverlaySent)) return;
        // The sent marker is updated before the push, so a push that throws is not retried for the
        // same JSON.
        _routeOverlaySent = json;
        try { _hud?.PushRouteOverlay(json); } catch { }
    }

    /// <summary>
    /// Hook the config-decrypt seam: encrypted config entries are decrypted by
    /// <see cref="VALNOTRA.Payload.Secure.PayloadCrypto"/>. Registration failure is non-fatal.
    /// </summary>
    private static void WireConfigDecryptor()
    {
        // If the assignment throws, the decryptor stays unset and boot continues.
        try { YS.EQ2.Memory.SecureConfig.Decryptor = VALNOTRA.Payload.Secure.PayloadCrypto.Decrypt; }
        catch { /* non-fatal */ }
    }

    /// <summary>
    /// Start the off-thread travel-map model pump (once). The pump builds the
    /// Travel window model (position, zone, group, saved spots, routes, walk
    /// target, nearby radar); the feed hands its latest model to
    /// <see cref="PushTravelMap"/>, which owns the push.
    /// </summary>
    private static void WireTravelMap(YS.ScriptCompat.LegacyScriptCompatExtension compat,
        YS.EQ2.Data.IGameDataProvider gameData)
    {
        // The travel map is wired once. Without a map overlay or game data, nothing is wired.
        if (_travelMapPump != null || compat?.MapOverlay == null || gameData == null) return;
        var eng = compat.MapOverlay.Engine;
        VALNOTRA.Bradetro.Ic.BradetroIcZoneMaps? zoneMaps = null;
        Func<VALNOTRA.Bradetro.Pulse.BradetroTravelMapInput> buildInput = () =>
        {
            var bradetro = Runtime.Bradetro;
            // Positions come from the map overlay engine.
            var p = eng.Positions;
            var z0 = gameData.GetZone();
            // zk is the trimmed lower-case short name. It is empty with no zone, and then spots
            // and zone routes are left unset.
            string zk = (z0?.ShortName ?? "").Trim().ToLowerInvariant();
            var ch = gameData.GetCharacter();
            var input = new VALNOTRA.Bradetro.Pulse.BradetroTravelMapInput
            {
                InWorld = ch != null,
                // Zone ShortName, NOT Name: the map bitmaps are
                // shortname-keyed.
                Zone = z0?.ShortName ?? "",
                ZoneName = z0?.Name ?? "",
                MeX = p.Player is { } pp ? pp.X : null,
                MeY = p.Player is { } pp2 ? pp2.Y : null,
                MeZ = p.Player is { } pp3 ? pp3.Z : null,
                Heading = p.Heading,
                Target = p.Target is { } pt ? new float[] { pt.X, pt.Y, pt.Z } : null,
                Next = p.Waypoint is { } pw ? new float[] { pw.X, pw.Y, pw.Z } : null,
                Group = gameData.GetGroupMembers(),
            };
            // Saved spots whose zone key matches this zone, rendered as the
            // "spot" layer.
            try
            {
                var spotStore = bradetro?.SavedCampSpots;
                if (spotStore != null && zk.Length > 0)
                    input.Spots = spotStore.List()
                        .Where(s => s != null && string.Equals((s.Zone ?? "").Trim(), zk,
                            StringComparison.OrdinalIgnoreCase))
                        .Select(s => new VALNOTRA.Bradetro.Pulse.BradetroTravelMapSpot
                        {
                            Id = s.Id, Name = s.Name, X = s.X, Y = s.Y, Z = s.Z
                        }).ToList();
            }
            catch { }
            // Follow-route stream: the route being followed, if any.
            try
            {
                if (bradetro?.Routes is { } rs &&
                    rs.FollowView(out var fp, out int fc, out var fn))
                {
                    input.RoutePoints = fp; input.RouteAt = fc; input.RouteName = fn;
                }
            }
            catch { }
            // Zone overlay switches remembered for the Travel window.
            try
            {
                input.Layers = bradetro?.RememberedTravelLayers() ?? "";
            }
            catch { }
            // Zone routes: every route matching this zone with more than one
            // point, drawn as foot paths on the 2-D map. The list is cached per
            // zone and rebuilt on a zone change or after 2 s. Off while
            // TravelRoutesOn is false.
            try
            {
                bool routesOn = bradetro?.TravelRoutesOn == true;
                if (routesOn && bradetro?.Routes is { } rsvc && zk.Length > 0)
                {
                    long rnow = Environment.TickCount64;
                    // The route list is rebuilt on a zone change or once more than 2000 ms have
                    // passed. At the 250 ms pump rate that is about every ninth model in the same
                    // zone.
                    if (_travelZoneRoutesKey != zk || rnow - _travelZoneRoutesAt > 2000)
                    {
                        _travelZoneRoutesKey = zk;
                        _travelZoneRoutesAt = rnow;
                        var zn = z0?.Name ?? "";
                        _travelZoneRoutes = rsvc.Store.List()
                            .Where(r => r != null && r.Points != null && r.Points.Count > 1
                                        && r.InZone(zk, zn))
                            .Select(r => new VALNOTRA.Bradetro.Pulse.BradetroTravelMapRoute
                            {
                                Id = r.Id, Name = r.Name, Shape = r.Shape,
                                Points = r.Points.Select(p => new System.Numerics.Vector3(p.X, p.Y, p.Z))
                                               .ToArray()
                            }).ToList();
                    }
                    // Every model built within the window shares the same cached list. While
                    // TravelRoutesOn is false, ZoneRoutes is left unset.
                    input.ZoneRoutes = _travelZoneRoutes;
                }
            }
            catch { }
            // Walk-here marker: the destination the walker is currently servicing.
            try
            {
                var travelWalk = bradetro?.TravelWalk;
                if (travelWalk != null && travelWalk.Running)
                {
                    input.Walking = true;
                    input.WalkTo = travelWalk.To;
                }
            }
            catch { }
            // Nearby-spawns overlay: the radar panel model, built only while On.
            bool anyOn = bradetro?.TravelNearbyOn == true;
            input.NearbyOn = anyOn;
            if (anyOn)
                try
                {
                    // This path takes its own fresh entity copy for each model, independent of the
                    // radar panel's decimated cache.
                    var svc = _radarSvc;
                    var inst = svc?.First();
                    if (inst != null && ch != null)
                        input.NearbyRadarJson =
                            VALNOTRA.Bradetro.Pulse.RadarPanelFeed.BuildModel(ch.X, ch.Y, ch.Z,
                                ch.Heading, inst,
                                new List<RadarEntity>(svc!.GetEntities(inst)),
                                true);
                }
                catch { }
            return input;
        };
        // Zone-map script builder (pump thread): one zone-map instance per pump.
        Func<string, int, string?> buildZoneMapJs = null!;
        buildZoneMapJs = (z, seq) =>
        {
            // The zone-map instance is created lazily on the pump thread at first use and kept for
            // this pump.
            zoneMaps ??= VALNOTRA.Bradetro.Ic.BradetroIcZoneMaps.ForRuntime();
            zoneMaps.Log ??= Log;
            return zoneMaps.Json(seq, z);
        };
        // A local is captured so the feed reads this pump, not the field.
        var newPump = new VALNOTRA.Bradetro.Pulse.BradetroTravelMapPump(buildInput, buildZoneMapJs, 250);
        _travelMapFeed = new VALNOTRA.Bradetro.Pulse.BradetroTravelMapFeed(() => newPump.Latest)
        {
            ResendUnchangedAfterMs = 5000
        };
        // The feed is assigned before the pump field. PushTravelMap needs both, so it never sees a
        // pump without its feed.
        _travelMapPump = newPump;
        // The Bradetro extension and the direct pump binding share the same instance.
        if (Runtime.Bradetro != null)
            Runtime.Bradetro.TravelMapPump = newPump;
        // The Travel window is a further consumer of the shared position pump;
        // wired before the pump starts.
        if (_mapPositionPump != null)
            _mapPositionPump.AlsoWanted = () => newPump.Wanted;
        // The pump starts only after every consumer is bound.
        newPump.Start();
        Log("Bradetro Travel map feed wired (off-thread model ~4 Hz while the window is open)");
    }

    /// <summary>
    /// Push the Travel map model. On open: demand the pump, re-bind it on the
    /// Bradetro extension if missing and run any pending zone-map script. Then push
    /// the feed's wire form when there is one.
    /// </summary>
    private static void PushTravelMap(bool open)
    {
        var feed = _travelMapFeed;
        var pump = _travelMapPump;
        var overlay = _bradetroUiHtml;
        // Nothing is pushed until the travel map is wired and the overlay exists.
        if (feed == null || pump == null || overlay == null) return;
        if (open)
        {
            pump.Demand();   // keep the pump alive while the window is open
            if (Runtime.Bradetro != null && Runtime.Bradetro.TravelMapPump == null)
                Runtime.Bradetro.TravelMapPump = pump;
            // Any pending zone-map script runs before this call's model push.
            var mapJs0 = pump.TakeZoneMapScript();
            if (mapJs0 != null)
            {
                try { overlay.ExecuteJavaScript(mapJs0); } catch { }
            }
        }
        string? wire;
        // A BuildPush that throws skips this push only.
        try { wire = feed.BuildPush(open, Environment.TickCount64); } catch { return; }

        // An empty wire means there is nothing to send this time.
        if (string.IsNullOrEmpty(wire)) return;
        try { overlay.ExecuteJavaScript(wire); } catch { /* overlay stops; nothing else to do */ }
    }

    /// <summary>
    /// The gate is built on first access from the console gate and the skin surface, in that order.
    /// </summary>
    private static VALNOTRA.Overlay.HitTest.IOverlayInputGate PrimitiveGate =>
        _primitiveGate ??= new VALNOTRA.Overlay.HitTest.CompositeInputGate(
            new VALNOTRA.Overlay.HitTest.IOverlayInputGate[] { _consoleGate, _skinSurface });

    /// <summary>
    /// Skin overlay mouse sink: the skin surface gets the event first; a
    /// MouseDown it handled stops there, everything else also reaches the
    /// panel surface.
    /// </summary>
    private static void PrimitiveMouseSink(VALNOTRA.Overlay.Ultralight.ULMouseEventType type, int px, int py,
        VALNOTRA.Overlay.Ultralight.ULMouseButton button)
    {
        bool skin = false;
        try { skin = _skinSurface.HandleMouse(type, px, py, button); } catch { }
        // Only a handled MouseDown stops here. A handled move or MouseUp still reaches the panel
        // surface, and a skin surface that throws counts as unhandled.
        if (skin && type == VALNOTRA.Overlay.Ultralight.ULMouseEventType.MouseDown) return;
        _panelSurface.HandleMouse(type, px, py, button);
    }

    /// <summary>
    /// Skin UI boot wiring: bind the skin surface to the module's live registry,
    /// click and handler paths, the end-script hook and the confirmation
    /// presenter; register the ysuiconfirm test command; plug the real
    /// renderer onto the skin overlay's OnRender.
    /// </summary>
    private static void WireSkinUI()
    {
        var module = _uiModule;
        if (module == null) { Log("LGUI skin overlay: no UI module - skipping"); return; }

        _skinSurface.Registry = module.Elements;
        _skinSurface.LeftClick = module.LeftClick;
        _skinSurface.FireHandler = module.Handlers.Fire;
        module.EndScript = name =>
        {
            // EndScript runs on the thread pool under _schedLock with errors swallowed. true means
            // the end was queued, not that it finished. No scheduler or an empty name gives false.
            var s = Runtime.ScriptScheduler;
            if (s == null || string.IsNullOrEmpty(name)) return false;
            // Live, never a queued macro - a scheduler error must never
            // surface inside a console/click path.
            ThreadPool.QueueUserWorkItem(_ => { try { lock (_schedLock) s.EndScript(name); } catch { } });
            return true;
        };

        // ConfirmPresenter: RequestConfirm -> modal session -> confirm bar.
        module.ConfirmPresenter = (_, onConfirm, _) =>
        {
            // Only the confirm callback is used. With no modal presentation, nothing is shown and
            // onConfirm never runs.
            VALNOTRA.UI.Runtime.ModalConfirmPresentation?.Present(() =>
            {
                Log("LGUI prompt_confirm: LIVE (scheduler.confirm(false) - script resumes at Success)");
                onConfirm();
            });
        };

        // Preset test driver: a typed ysuiconfirm command performs a real skin
        // click on prompt_confirm through the module's handler chain.
        try
        {
            // A failed registration is swallowed, and the rest of the wiring continues.
            Runtime.Api?.Commands?.AddCommand("ysuiconfirm", new CommandTarget(a =>
            {
                if (module.FireAction("prompt_confirm")) Log("ysuiconfirm: prompt_confirm fired");
                else Log("ysuiconfirm: ignored (button not visible)");
            }));
        }
        catch { }

        // While a skin surface is captured, the game's own mouse input is suppressed.
        _skinSurface.CaptureChanged += on =>
        {
            try { VirtualKeyboardState.Production.SetSuppressGameMouse(on); } catch { }
        };
        AttachPrimitiveSurface();

        var renderer = new UIRenderer(null);   // default theme
        // Text expansion falls back to the raw string when there is no evaluator or it throws.
        renderer.ExpandText = s =>
        {
            try { return Runtime.Scripting?.Evaluator?.ExpandString(s) ?? s; }
            catch { return s; }
        };

        // These locals are captured by the render closure and persist across frames. lastRootCount
        // starts at -1, so the first frame always logs the root count.
        long frame = 0; int faults = 0; int lastRootCount = -1;
        Runtime.Overlay.OnRender += r =>
        {
            try
            {
                // Re-assert the mouse intake when flagged, or when the viewport
                // no longer matches the size it was laid out for.
                if (_mouseIntakeAsserted) { _mouseIntakeAsserted = false; EnsureMouseParity(); }
                else
                {
                    var w = r.ViewportWidth; var hgt = r.ViewportHeight;
                    // Mouse parity is redone when the viewport differs from the last primitive
                    // layout or the module's layout width lags behind it.
                    if (w != _primitiveW || hgt != _primitiveH || module.Layout.ScreenWidth != w)
                        EnsureMouseParity();
                }
                frame++;
                // Relayout against the live viewport - anchored elements track
                // resize; content-driven ones re-measure.
                module.Layout.ScreenWidth = r.ViewportWidth;
                module.Layout.ScreenHeight = r.ViewportHeight;
                // Log each change of the UI root count.
                try { int n = Runtime.UI?.RootCount ?? 0; if (n != lastRootCount)
                { lastRootCount = n; Log($"LGUI skin: root count = {n}"); } } catch { }
                renderer.Draw(r, module.Elements.GetRoots(), module.Layout);
                r.Flush(); r.DrainGpu();
                // Mirror the manager's open state from the overlay scene.
                module.IsOpen = r.GetSceneVisible("flower.scene");
                // While the manager is open the flower slot is 1 and the portrait
                // slot 0; otherwise the module's own slots apply.
                int wantFlower = module.IsOpen ? 1 : module.FlowerSlot;
                int wantPortrait = module.IsOpen ? 0 : module.PortraitSlot;
                // SetMenuItem is called only on a change. The applied slots are cached between
                // frames.
                if (wantFlower != _appliedFlowerSlot)
                { r.SetMenuItem(VALNOTRA.Overlay.Ultralight.ULMenuItem.ScrollFlower, wantFlower); _appliedFlowerSlot = wantFlower; }
                if (wantPortrait != _appliedPortraitSlot)
                { r.SetMenuItem(VALNOTRA.Overlay.Ultralight.ULMenuItem.PlayerPortrait, wantPortrait); _appliedPortraitSlot = wantPortrait; }
            }
            catch (Exception ex)
            {
                // Only the first three failures are logged, so a fault that repeats every frame
                // cannot flood the log. faults keeps counting past three.
                if (faults++ < 3) Log("LGUI skin render failed: " + ex.Message);
            }
        };
        Log("LGUI-1 skin overlay wired (UIRenderer paint + UISkinInputSurface hit-test via the primitive gate)");
    }
}
