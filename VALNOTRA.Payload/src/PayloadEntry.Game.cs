using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using VALNOTRA.API.Paths;
using VALNOTRA.Bradetro;
using VALNOTRA.Bradetro.Encounter;
using VALNOTRA.Bradetro.Ic;
using VALNOTRA.Bradetro.Nav;
using VALNOTRA.Bradetro.Pulse;
using VALNOTRA.Bradetro.Relay;
using YS.EQ2.Client;
using YS.EQ2.Data;
using YS.Overlay.Hud;

namespace VALNOTRA.Payload
{
    /// <summary>
    /// The game-side boot steps: overlay and reader gates, the Bradetro extension, script
    /// compatibility and fleet relay, `huanic`, the chat-log tail, radar, route overlay, skin UI
    /// and the panel pushes, with the fields they share.
    /// </summary>
    public partial class PayloadEntry
    {
        private const int PollIntervalMs = 2000;
        private const long CameraStaleMs = 500;

        private static readonly object _schedLock = new();
        private static readonly object _pushoverChatGate = new();
        private static bool _deferHtmlLoad, _holdOverlay, _readerGateEnabled, _pushoverChatAttached, _icMiniOpen;
        private static volatile bool _mouseIntakeAsserted;
        private static volatile int _renderW, _renderH;
        private static int _primitiveW, _primitiveH, _appliedFlowerSlot = -1, _appliedPortraitSlot = -1;
        private static YS.EQ2.Memory.ReadGate _readerGate;
        private static Func<string> _healthService, _offsetInspector;
        private static VALNOTRA.Quest.IQuestSpeech _hostSpeech;
        private static VALNOTRA.Quest.Commands.QuestContext _questCtx;
        private static object _questChatFeed;
        private static VALNOTRA.Bradetro.Pushover.PushoverService _pushover;
        private static IGameDataProvider _pushoverGame;
        private static VALNOTRA.EQ2.Chat.ChatLogEventSource _chatLog;
        private static VALNOTRA.Bradetro.Loot.CoinLootEngine _coinLootEngine;
        private static VALNOTRA.Bradetro.Engines.ChatLineConsumer _timewarpEngine, _repairDriver, _eventsEngine, _temporariesEngine;
        private static VALNOTRA.Bradetro.Engines.ConfrontFearEngine _confrontFearEngine;
        private static VALNOTRA.Bradetro.Engines.RotationTurns _rotationTurns;
        private static VALNOTRA.Bradetro.Engines.CombatPulse _combatPulse;
        private static VALNOTRA.Bradetro.Engines.CommandRouter _commandRouter;
        private static LiveIcSink _icSink;
        private static BradetroIcHost _icHost;
        private static BradetroIcRunMonitor _fleetIcMonitor;
        private static BradetroIcPanelFeed _icPanelFeed;
        private static YS.EQ2.Types.CharacterTypeEntry _bradetroIcMeType;
        private static IGameDataProvider _bradetroIcMeTypeProvider;
        private static VALNOTRA.EQ2.Radar.RadarService _radarSvc;
        private static RadarPanelFeed _radarPanelFeed;
        private static MapOverlayPanelFeed _mapOverlayPanelFeed;
        private static YS.Overlay.Map.BradetroMapPositionPump _mapPositionPump;
        private static BradetroTravelMapPump _travelMapPump;
        private static BradetroTravelMapFeed _travelMapFeed;
        private static List<BradetroTravelMapRoute> _travelZoneRoutes;
        private static string _travelZoneRoutesKey;
        private static long _travelZoneRoutesAt;
        private static VALNOTRA.EQ2.Client.CameraPoller _cameraPoller;
        private static Thread _routeOverlayThread;
        private static volatile string _routeOverlayJson;
        private static string _routeOverlaySent;
        private static readonly HudOverlay _hud = new();
        private static BradetroHudSnapshotSource<HudSnapshot> _hudSnapSource;
        private static RelayBus _squadBus;
        private static RelayService _squadRelay;
        private static BroadcastPauseClient _broadcastPause;
        private static VALNOTRA.UI.UIModule _uiModule;
        private static readonly VALNOTRA.UI.UISurface _skinSurface = new(), _panelSurface = new(), _consoleGate = new();
        private static VALNOTRA.Overlay.HitTest.IOverlayInputGate _primitiveGate;
        private static VALNOTRA.UI.UiPage _bradetroUi;
        private static VALNOTRA.UI.HtmlOverlay _bradetroUiHtml;
        private static readonly ConcurrentDictionary<string, double> _frameTimings = new();

        /// <summary>Runs after the extension host: the game-side steps in boot order.</summary>
        private static void BootGameSide(string payloadDir)
        {
            Runtime.Input = new VALNOTRA.Hooks.Input.OverlayInput();
            // Script names resolve under the Scripts folder (or the folder itself) of the payload
            // folder and its parents, then of the user's GarteTro folder.
            string scriptingHome = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GarteTro");
            Runtime.ScriptScheduler = new VALNOTRA.Scripting.Runtime.ScriptScheduler
            {
                ScriptResolver = name => BradetroIcHost.ResolveScript(name, BradetroIcHost.CandidateHomes(null, payloadDir, scriptingHome)),
            };
            Runtime.UI = _uiModule = new VALNOTRA.UI.UIModule();
            _bradetroUi = new VALNOTRA.UI.UiPage();
            _bradetroUiHtml = new VALNOTRA.UI.HtmlOverlay();
            InitHtmlLoadDeferGate(payloadDir);
            InitHoldOverlayGate(payloadDir);
            if (_holdOverlay)
            {
                Runtime.Overlay.RenderSuppressed = true;
                StartHoldOverlayWatcher(_gameData);
            }
            InitReaderGate(payloadDir);
            ArmReaderGateIfReady(true);
            if (_readerGateEnabled) StartReaderGateWatcher(_gameData);
            WireConfigDecryptor();
            _healthService = () => PayloadHealth.RunOnDemandSummary(false);
            InitBradetro(_gameData);
            WireScriptCompat(_gameData, payloadDir);
            WireIcHost(payloadDir);
            // The chat-log consumers (stand-ins) and the outside notification service.
            _coinLootEngine = new();
            _timewarpEngine = new(); _repairDriver = new(); _eventsEngine = new(); _temporariesEngine = new();
            _confrontFearEngine = new(); _rotationTurns = new(); _combatPulse = new();
            _questCtx = new();
            _pushover = new() { Send = text => Log("[pushover] " + text) };
            WireChatLog(_gameData);
            WireRadar(new VALNOTRA.EQ2.EQ2Extension(), _gameData);
            StartRouteOverlay(_gameData);
            WireSkinUI();
            WirePanels();
            new Thread(() => { Thread.Sleep(PollIntervalMs); DumpLiveVerification(_gameData); }) { IsBackground = true, Name = "VALNOTRA.LiveVerify" }.Start();
        }

        /// <summary>`huanic`: the IC host over the live sink, its run monitor and history.</summary>
        private static void WireIcHost(string payloadDir)
        {
            var bradetro = Runtime.Bradetro;
            if (bradetro == null) { Log("huanic: not registered (no Bradetro extension)"); return; }
            var sink = _icSink = new LiveIcSink(_gameData, line => RouteIcCommand(line) || ClientState.GameCommand(line), Log)
            {
                Mover = bradetro.Navigator?.Mover,
                Revive = () => ClientState.Revive(),
                Evaluate = s => Runtime.Scripting?.Evaluator?.ExpandString(s) ?? s,
            };
            var mon = _fleetIcMonitor = new BradetroIcRunMonitor(new BradetroIcRunHistory(Path.Combine(YsPaths.UserDataDir, "ic-history.jsonl")), Log);
            var host = _icHost = new BradetroIcHost(bradetro, new LiveEncounterContext(), sink, Log)
            {
                Monitor = mon,
                BaseDirectory = payloadDir,
                CharacterName = () => _gameData.GetCharacter()?.Name,
                ActionGate = () => _gameData.GetCharacter() != null,
                GroupWatch = new BradetroIcGroupWatch(_gameData),
                Defaults = new IcDefaultsApp(Path.Combine(YsPaths.UserDataDir, "ic-defaults.json"), sink.Command),
                Travel = new BradetroIcTravelPhase(sink, Log),
                CampCommand = line => sink.Command(line),
                Alert = (id, body) => QueueAlert(id, "", body),
            };
            host.App = new BradetroIcAppCommands(host, mon, BradetroIcFileStore.ForRuntime, Log);
            _icPanelFeed = new BradetroIcPanelFeed(open => "{\"status\":" + (host.StatusJson() ?? "null")
                + ",\"group\":" + IcGroupJson(_gameData, null, host.ZoneRunning, bradetro.Sessions)
                + ",\"pos\":" + IcPositionJson(_gameData, host.ZoneRunning)
                + ",\"groupTotal\":" + BradetroIcGroupTotal(_gameData) + ",\"mini\":" + (_icMiniOpen ? "true" : "false") + "}");
            Log(Runtime.Api.Commands.AddCommand(BradetroIcHost.CommandName, host.Command)
                ? "huanic registered (IC zone runs, dry runs, encounter pump)"
                : "huanic: the command name is taken");
        }

        // The panel pushes and the route overlay ride the Present hook, a few times a second.
        private static void WirePanels()
        {
            int frame = 0;
            _hudSnapSource = new BradetroHudSnapshotSource<HudSnapshot>(() =>
            {
                var me = _gameData.GetCharacter();
                if (me == null) return new HudSnapshot();
                return new HudSnapshot
                {
                    HasCharacter = true, Class = me.Class, Level = me.Level, Zone = _gameData.GetZone()?.Name,
                    HpMax = me.MaxHealth, HpPct = me.Health, PowerMax = me.MaxPower, PowerPct = me.Power,
                    InCombat = me.InCombat, Dead = me.IsDead,
                }; 
            }, () => Environment.TickCount64);
            Runtime.Overlay.OnRender += r =>
            {
                RouteOverlayRenderTick(r);
                if ((frame++ & 7) != 0) return;
                // A panel's window is loaded into the HTML overlay when the panel first opens.
                foreach (var page in _bradetroUi.OpenPages) _bradetroUiHtml.LoadWindow(page);
                PushIcPanel();
                PushTravelMap(Runtime.Bradetro != null && PanelActive(Runtime.Bradetro, "travel.html"));
                PushPanel(() => _radarPanelFeed?.BuildPush(PanelActive(Runtime.Bradetro, "radar.html"), Environment.TickCount64));
                PushPanel(() => _mapOverlayPanelFeed?.BuildPush(PanelActive(Runtime.Bradetro, "map.html"), Environment.TickCount64));
            };
        }

        // The radar and map overlay panels: their feed's push, when there is one, to the HTML overlay.
        private static void PushPanel(Func<string> build)
        {
            string js;
            try { js = build(); } catch { return; }
            if (string.IsNullOrEmpty(js)) return;
            try { _bradetroUiHtml.ExecuteJavaScript(js); } catch { }
        }

        private static bool PanelActive(BradetroExtension bradetro, string page) => _bradetroUi?.IsOpen(page) == true;

        /// <summary>The shared fleet pause state on the relay bus, logged as it changes.</summary>
        private static void WireBroadcastPause()
        {
            var bus = Runtime.Bradetro?.Relay ?? _squadBus;
            if (bus == null || _broadcastPause != null) return;
            _broadcastPause = new BroadcastPauseClient(bus);
            _broadcastPause.Changed += paused => Log("[fleet] broadcast " + (paused ? "PAUSED" : "resumed"));
            _broadcastPause.Start();
            Runtime.Api.Commands.AddCommand("ysbcpause", _ =>
            {
                Log("[fleet] broadcast pause " + (_broadcastPause.Paused ? "on" : "off") + "; toggle " + (_broadcastPause.RequestToggle() ? "asked" : "failed"));
                return 0;
            });
        }

        // The navigator reads its travel state off the character at ~10 Hz on the Present hook.
        private static void WireNavTick(IGameDataProvider gameData)
        {
            long next = 0;
            var clock = Stopwatch.StartNew();
            Runtime.Overlay.OnRender += _ =>
            {
                if (HarvestPumpThrottle.ShouldPump(clock.ElapsedMilliseconds, ref next, 100))
                    Runtime.Bradetro?.Navigator?.Tick();
            };
        }

        // The script scheduler ticks while in world (there is no harvest engine of its own here).
        private static void WireHarvestPump(IGameDataProvider gameData)
        {
            long next = 0;
            var clock = Stopwatch.StartNew();
            Runtime.Overlay.OnRender += _ =>
            {
                long now = clock.ElapsedMilliseconds;
                if (HarvestPumpThrottle.ShouldPump(now, ref next, 250))
                    WorldGatedPumps.TickScheduler(Runtime.ScriptScheduler, now, () => gameData.GetCharacter() != null, _schedLock);
            };
        }

        private static void WireCraftPump(IGameDataProvider gameData) => Log("Craft pump: no craft engine in this build");

        private static void WireBotLifecycle(BradetroExtension bradetro, IGameDataProvider gameData)
        {
            var events = Runtime.Api.Events;
            events.RegisterEvent("EQ2_FinishedZoning");
            events.AttachEventTarget("EQ2_FinishedZoning", (_, _) => bradetro.Navigator?.Stop());
        }

        private static string QueueWidgetDump(IGameDataProvider gameData, string[] args)
        {
            ThreadPool.QueueUserWorkItem(_ => Log("[widgetdump] " + WidgetDumpTreeJson()));
            return "queued";
        }

        private static string WidgetDumpSummaryJson() => JsonSerializer.Serialize(new { roots = Runtime.UI?.RootCount ?? 0 });

        private static string WidgetDumpTreeJson() => JsonSerializer.Serialize(Runtime.UI?.Elements.GetRoots() ?? Array.Empty<object>());

        private static void FrameTimed(string name, Action work)
        {
            long t0 = Stopwatch.GetTimestamp();
            try { work(); }
            finally { _frameTimings[name] = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency; }
        }

        private static void EnsureMouseParity()
        {
            _primitiveW = _renderW;
            _primitiveH = _renderH;
            if (_uiModule != null) { _uiModule.Layout.ScreenWidth = _renderW; _uiModule.Layout.ScreenHeight = _renderH; }
        }

        private static void AttachPrimitiveSurface()
        {
            Runtime.Input.Gate = PrimitiveGate;
            Runtime.Input.MouseSink = PrimitiveMouseSink;
            _mouseIntakeAsserted = true;
        }
    }
}
