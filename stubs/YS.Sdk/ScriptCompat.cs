// Stand-in for the legacy script-compatibility layer (YS.ScriptCompat), the map overlay, HUD,
// UI skin, nav, quest and script scheduler surfaces the payload wires at boot. Members hold
// what they are given and act on the stand-in game only through ClientState (the scheduler runs
// script lines as console lines typed into the game).
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using VALNOTRA.API;
using VALNOTRA.Bradetro.Nav;
using VALNOTRA.Bradetro.Relay;
using VALNOTRA.MultiBox.Sessions;
using VALNOTRA.Overlay.Ultralight;
using YS.EQ2.Client;
using YS.EQ2.Data;
using YS.Nav;
using YS.Overlay.Api;
using YS.Overlay.Map;
using YS.Scripting;

namespace YS.Nav
{
    public readonly record struct Point3(float X, float Y, float Z)
    {
        public override string ToString() => FormattableString.Invariant($"{X:0.#},{Y:0.#},{Z:0.#}");
    }
}

namespace YS.Nav.Layers
{
    public sealed class FileNavMeshSource
    {
        public FileNavMeshSource(string dir) { Dir = dir; }
        public string Dir { get; }
    }
}

namespace YS.EQ2.Travel
{
    public enum DruidApproachState { Moving, Arrived, GaveUp }

    public interface IDruidTravelNav
    {
        bool Begin(float x, float y, float z, float arrivalRadius, out string error);
        DruidApproachState Poll(out string detail);
        void Cancel();
    }
}

namespace YS.EQ2.Types
{
    /// <summary>The script type of the character: its members read off the character data.</summary>
    public sealed class CharacterTypeEntry
    {
        private readonly IGameDataProvider _data;
        public CharacterTypeEntry(IGameDataProvider data) { _data = data; }
        public T GetMember<T>(EQ2CharacterData me, string member) =>
            member == "groupcount" ? (T)(object)(1 + (_data.GetGroupMembers()?.Count ?? 0)) : default;
    }

    /// <summary>The UI page type's spewchildren output sinks.</summary>
    public static class Eq2UiPageTypeEntry
    {
        public static Action<string> ConsoleSink { get; set; }
        public static Action<string> LogSink { get; set; }
    }
}

namespace YS.Overlay.Text
{
    public static class OverlayTextDiagnostics
    {
        public static long CacheHits, CacheMisses, CacheFailures;
    }
}

namespace YS.Overlay.Hud
{
    public sealed class HudSnapshot
    {
        public bool HasCharacter { get; init; }
        public string Class { get; init; }
        public int Level { get; init; }
        public string Zone { get; init; }
        public int HpMax { get; init; }
        public int HpPct { get; init; }
        public int PowerMax { get; init; }
        public int PowerPct { get; init; }
        public bool InCombat { get; init; }
        public bool Dead { get; init; }
    }

    /// <summary>The HUD overlay: holds the last route overlay JSON it was pushed.</summary>
    public sealed class HudOverlay
    {
        public string RouteOverlay { get; private set; }
        public void PushRouteOverlay(string json) => RouteOverlay = json;
    }
}

namespace YS.Overlay.Map
{
    public sealed record ScreenPoint(int X, int Y);

    public sealed class MapPositions
    {
        public Vector3? Player { get; init; }
        public float? Heading { get; init; }
        public Vector3? Target { get; init; }
        public Vector3? Waypoint { get; init; }
    }

    public sealed class MapOverlayEngine
    {
        private readonly IGameDataProvider _data;
        public MapOverlayEngine(IGameDataProvider data) { _data = data; }
        public bool SnapshotPositions { get; set; }
        public MapPositions Positions =>
            _data?.GetCharacter() is { } me ? new MapPositions { Player = new Vector3(me.X, me.Y, me.Z), Heading = me.Heading } : new MapPositions();
    }

    public sealed class MapOverlayController
    {
        public MapOverlayController(IGameDataProvider data) { Engine = new MapOverlayEngine(data); }
        public MapOverlayEngine Engine { get; }
        public bool Attached { get; set; }
        public string StatusJson() => JsonSerializer.Serialize(new { attached = Attached });
    }

    /// <summary>Snapshots the engine's positions on its own thread while wanted.</summary>
    public sealed class BradetroMapPositionPump
    {
        private readonly MapOverlayEngine _engine;
        private readonly int _ms;
        public BradetroMapPositionPump(MapOverlayEngine engine, int ms) { _engine = engine; _ms = Math.Max(20, ms); }
        public Func<bool> AlsoWanted { get; set; }
        public MapPositions Last { get; private set; }
        public void Start() => new Thread(() =>
        {
            while (true)
            {
                try { if (_engine.SnapshotPositions || AlsoWanted?.Invoke() == true) Last = _engine.Positions; } catch { }
                Thread.Sleep(_ms);
            }
        }) { IsBackground = true, Name = "MapPositionPump" }.Start();
    }
}

namespace YS.ScriptCompat.Rts
{
    public sealed class RtsSampler
    {
        public Func<string> CharacterNameSource { get; set; }
        public Func<string, string> Parse { get; private set; }
        public void AttachLive(Func<string, string> parse) => Parse = parse;
    }

    public static class RtsNavMemberWiring
    {
        public static void Wire(YS.ScriptCompat.Types.CompatTypeEntry type, RtsSampler sampler) => type.Members["Rts"] = sampler;
    }
}

namespace YS.ScriptCompat.Types
{
    public sealed class CompatTypeEntry
    {
        public CompatTypeEntry(string name) { Name = name; }
        public string Name { get; }
        public ConcurrentDictionary<string, object> Members { get; } = new();
    }
}

namespace YS.ScriptCompat.Nav
{
    public sealed class CPosBridge
    {
        public void Wire(YS.ScriptCompat.Types.CompatTypeEntry type) => type.Members["CPos"] = this;
    }

    public sealed class ActorAvoidanceSteer : IDirectLegSteer
    {
        public ActorAvoidanceSteer(IGameDataProvider data) { }
        public bool Enabled { get; set; }
    }

    public sealed class U1Nav
    {
        public bool UseBradetroWalkExecutor { get; set; }
        public Action<Action> BradetroExecPlanRunner { get; set; }
        public void Tick() { }
    }
}

namespace YS.ScriptCompat.Commands
{
    public enum EchoKind { Info, Error }

    /// <summary>The u1* command host: registers u1follow/u1tank/u1heal/u1nav/u1rts, each echoing.</summary>
    public sealed class LiveCommandHost
    {
        public LiveCommandHost(LegacyScriptCompatExtension ext, Action<string, EchoKind> echo, Func<string, int?> exec,
            Func<string, string, bool> runScript, Action<string> endScript, Func<string> zone, Func<Point3?> position)
        {
            foreach (var verb in new[] { "u1follow", "u1tank", "u1heal", "u1nav", "u1rts" })
                ext.Api?.Commands.AddCommand(verb, a => { echo(verb + ": not in the stand-in (" + string.Join(' ', a.Skip(1)) + ")", EchoKind.Error); return 1; });
        }
    }
}

namespace YS.ScriptCompat
{
    public sealed class CampRecords
    {
        public void ClearAll() { }
    }

    public sealed class SquadRelayLink
    {
        public Action<string> Log { get; set; }
    }

    public sealed class LegacyScriptCompatExtension
    {
        private readonly IGameDataProvider _data;

        public LegacyScriptCompatExtension(IGameDataProvider data, ScriptRuntime scripting, ScriptApi api) : this(scripting, api) { _data = data; }
        public LegacyScriptCompatExtension(ScriptRuntime scripting, ScriptApi api) { Api = api; }

        public ScriptApi Api { get; }
        public YS.Nav.Layers.FileNavMeshSource NavMeshSource { get; set; }
        public YS.ScriptCompat.Rts.RtsSampler RtsSampler { get; set; }
        public SessionManager SquadRoster { get; set; }
        public SessionRegistry SquadSessionRegistry { get; set; }
        public RelayBus SquadRelayBus { get; set; }
        public SquadRelayLink SquadRelay { get; private set; }
        public string SquadSelfName => SquadRoster?.SelfName ?? "self";
        public IMovementController Mover { get; set; }
        public Func<bool> NavBusy { get; set; }
        public Func<ScreenPoint> MapOverlayMouseSource { get; set; }
        public YS.ScriptCompat.Nav.U1Nav Nav { get; private set; }
        public object CommandHost { get; set; }
        public Dictionary<string, YS.ScriptCompat.Types.CompatTypeEntry> Types { get; } = new(StringComparer.OrdinalIgnoreCase);
        public CampRecords Camp { get; } = new();
        public MapOverlayController MapOverlay { get; private set; }
        public int Resyncs { get; private set; }

        public void Initialize()
        {
            Nav = new YS.ScriptCompat.Nav.U1Nav();
            Types["u1nav"] = new YS.ScriptCompat.Types.CompatTypeEntry("u1nav");
            MapOverlay = new MapOverlayController(_data);
            if (SquadRelayBus != null) SquadRelay = new SquadRelayLink();
        }

        public void PumpSquadRelay() { }
        public void ResyncSquadRelay() => Resyncs++;
        public void RenderMapOverlay(IOverlayRenderer r) { }
    }
}

namespace VALNOTRA.Scripting.Runtime
{
    /// <summary>The script scheduler: a resolved script file runs one line a tick, each line shown
    /// in the console and typed into it as a console line (blank lines and ';', '#', '//' lines are
    /// skipped; $1.. are the arguments). What runs is kept by name until its last line or its end.</summary>
    public sealed class ScriptScheduler
    {
        private readonly Dictionary<string, Queue<string>> _running = new(StringComparer.OrdinalIgnoreCase);
        public Func<string, string> ScriptResolver { get; set; } = _ => null;
        public IReadOnlyList<string> Running { get { lock (_running) return _running.Keys.ToList(); } }

        public void RunFile(string name, string[] args)
        {
            string path = ScriptResolver?.Invoke(name) ?? throw new FileNotFoundException("script not found", name);
            var lines = File.ReadAllLines(path).Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith(';') && !l.StartsWith('#') && !l.StartsWith("//"))
                .Select(l => Enumerable.Range(0, args?.Length ?? 0).Reverse().Aggregate(l, (t, i) => t.Replace("$" + (i + 1), args[i])));
            lock (_running) _running[name] = new Queue<string>(lines);
            ClientState.ConsoleOut($"[script] {name} started ({path})");
        }

        /// <summary>False when no script of that name runs.</summary>
        public bool EndScript(string name)
        {
            lock (_running) if (!_running.Remove(name ?? "")) return false;
            ClientState.ConsoleOut($"[script] {name} ended");
            return true;
        }

        public void Tick(long nowMs)
        {
            KeyValuePair<string, Queue<string>>[] snapshot;
            lock (_running) snapshot = _running.ToArray();
            foreach (var (name, lines) in snapshot)
            {
                if (!lines.TryDequeue(out var line)) { lock (_running) _running.Remove(name); ClientState.ConsoleOut($"[script] {name} done"); continue; }
                ClientState.ConsoleOut($"[script] {name}: {line}");
                foreach (char c in line) ClientState.TypeChar(c);
                ClientState.TypeChar('\r');
            }
        }
    }
}

namespace VALNOTRA.Hooks.Input
{
    public sealed class VirtualKeyboardState
    {
        public static VirtualKeyboardState Production { get; } = new();
        public bool SuppressGameMouse { get; private set; }
        public void SetSuppressGameMouse(bool on) => SuppressGameMouse = on;
    }
}

namespace VALNOTRA.Overlay.Ultralight
{
    public enum ULMouseEventType { MouseMoved, MouseDown, MouseUp }
    public enum ULMouseButton { None, Left, Middle, Right }
    public enum ULMenuItem { ScrollFlower, PlayerPortrait }
}

namespace VALNOTRA.Overlay.HitTest
{
    public interface IOverlayInputGate
    {
        bool Wants(int x, int y);
    }

    public sealed class CompositeInputGate : IOverlayInputGate
    {
        private readonly IOverlayInputGate[] _gates;
        public CompositeInputGate(IOverlayInputGate[] gates) { _gates = gates ?? Array.Empty<IOverlayInputGate>(); }
        public bool Wants(int x, int y) => _gates.Any(g => g?.Wants(x, y) == true);
    }
}

namespace VALNOTRA.UI
{
    public sealed class ModalConfirm
    {
        public void Present(Action onConfirm) => onConfirm?.Invoke();
    }

    /// <summary>The UI runtime: no modal presentation in the stand-in.</summary>
    public static class Runtime
    {
        public static ModalConfirm ModalConfirmPresentation { get; set; }
    }

    public sealed class UIElements
    {
        public IReadOnlyList<object> GetRoots() => Array.Empty<object>();
    }

    public sealed class UIHandlers
    {
        public bool Fire(string handler) => false;
    }

    public sealed class UILayout
    {
        public int ScreenWidth { get; set; }
        public int ScreenHeight { get; set; }
    }

    /// <summary>The skin UI module: elements, handlers, layout and slots.</summary>
    public sealed class UIModule
    {
        public UIElements Elements { get; } = new();
        public UIHandlers Handlers { get; } = new();
        public UILayout Layout { get; } = new();
        public Func<string, bool> EndScript { get; set; }
        public Action<string, Action, Action> ConfirmPresenter { get; set; }
        public bool IsOpen { get; set; }
        public int FlowerSlot { get; set; }
        public int PortraitSlot { get; set; }
        public int RootCount => Elements.GetRoots().Count;
        public bool LeftClick(int x, int y) => false;
        /// <summary>Fires a visible button's action; no button is visible in the stand-in.</summary>
        public bool FireAction(string name) => Handlers.Fire(name);
    }

    /// <summary>A mouse surface: the skin or the panel.</summary>
    public sealed class UISurface : VALNOTRA.Overlay.HitTest.IOverlayInputGate
    {
        public UIElements Registry { get; set; }
        public Func<int, int, bool> LeftClick { get; set; }
        public Func<string, bool> FireHandler { get; set; }
        public event Action<bool> CaptureChanged;
        public bool Captured { get; private set; }
        public bool Wants(int x, int y) => Captured;
        public bool HandleMouse(ULMouseEventType type, int x, int y, ULMouseButton button)
        {
            bool hit = type == ULMouseEventType.MouseDown && LeftClick?.Invoke(x, y) == true;
            if (hit != Captured) { Captured = hit; CaptureChanged?.Invoke(hit); }
            return hit;
        }
    }
}

namespace VALNOTRA.UI.Rendering
{
    public sealed class UITheme { }

    public sealed class UIRenderer
    {
        public UIRenderer(UITheme theme) { }
        public Func<string, string> ExpandText { get; set; }
        public void Draw(IOverlayRenderer r, IReadOnlyList<object> roots, VALNOTRA.UI.UILayout layout) { }
    }
}

namespace VALNOTRA.Quest
{
    public interface IQuestSpeech { void Speak(string text); }

    /// <summary>Speech: the line goes to the game console.</summary>
    public sealed class SystemSpeech : IQuestSpeech
    {
        public void Speak(string text) => ClientState.ConsoleOut("[speech] " + text);
    }

    public interface IQuestNavigator
    {
        void MoveTo(Point3 destination);
        void Stop();
        bool IsMoving { get; }
        Point3 CurrentLocation { get; }
    }

    public interface IQuestZoneReset
    {
        bool Reset(string zone, out string code, out string text);
    }
}

namespace VALNOTRA.Quest.Commands
{
    public sealed class QuestContext
    {
        public VALNOTRA.Quest.Commands.Event.IQuestChatFeed ChatFeed { get; set; }
    }
}

namespace VALNOTRA.Quest.Commands.Event
{
    public interface IQuestChatFeed
    {
        IReadOnlyList<string> Recent();
    }

    /// <summary>The last chat lines of the tail, for EventWaitForChat.</summary>
    public sealed class ChatLogQuestFeed : IQuestChatFeed
    {
        private readonly ConcurrentQueue<string> _lines = new();
        private readonly int _capacity;
        public ChatLogQuestFeed(VALNOTRA.EQ2.Chat.ChatLogEventSource tail, int capacity)
        {
            _capacity = Math.Max(1, capacity);
            tail.EntryForwarded += e =>
            {
                if (e?.Text == null) return;
                _lines.Enqueue(e.Text);
                while (_lines.Count > _capacity) _lines.TryDequeue(out _);
            };
        }
        public IReadOnlyList<string> Recent() => _lines.ToArray();
    }
}

namespace VALNOTRA.Bradetro.Pushover
{
    public sealed class PushoverService
    {
        public Action<string> Send { get; set; }
    }

    public static class PushoverEventWiring
    {
        /// <summary>Tells from group or raid members are sent as notifications.</summary>
        public static void AttachChat(VALNOTRA.EQ2.Chat.ChatLogEventSource tail, PushoverService svc, Func<string, bool> fromGroup) =>
            tail.EntryForwarded += e =>
            {
                if (e is { IsChat: true, Kind: VALNOTRA.EQ2.Chat.Eq2ChatKind.TellToYou } && fromGroup(e.Speaker))
                    svc.Send?.Invoke(e.Speaker + ": " + e.Message);
            };
    }
}

namespace VALNOTRA.Bradetro.Loot
{
    public sealed class CoinLootEngine
    {
        public long Lines { get; private set; }
        public void OnSystemLine(string line) => Lines++;
    }

    /// <summary>Hands coin lines ("You loot N gold ...") to the coin loot engine.</summary>
    public sealed class LootCoinReader
    {
        private readonly Func<CoinLootEngine> _engine;
        public LootCoinReader(Func<CoinLootEngine> engine) { _engine = engine; }
        public static bool IsCoinLine(string line) => line != null && line.StartsWith("You loot ", StringComparison.Ordinal)
            && (line.Contains(" platinum") || line.Contains(" gold") || line.Contains(" silver") || line.Contains(" copper"));
        public void OnLine(string line) { if (IsCoinLine(line)) _engine()?.OnSystemLine(line); }
    }
}

namespace VALNOTRA.API.Commands
{
    /// <summary>A command handler that takes the words and returns nothing.</summary>
    public sealed class CommandTarget
    {
        public CommandTarget(Action<string[]> run) { Run = run; }
        public Action<string[]> Run { get; }
    }
}

namespace VALNOTRA.Hooks.Input
{
    /// <summary>The overlay's mouse intake: the gate that claims points and the sink that gets events.</summary>
    public sealed class OverlayInput
    {
        public VALNOTRA.Overlay.HitTest.IOverlayInputGate Gate { get; set; }
        public Action<VALNOTRA.Overlay.Ultralight.ULMouseEventType, int, int, VALNOTRA.Overlay.Ultralight.ULMouseButton> MouseSink { get; set; }
        /// <summary>The cursor over the overlay: the stand-in game reports none.</summary>
        public bool TryGetOverlayCursor(out int x, out int y) { x = y = 0; return false; }
    }
}

namespace VALNOTRA.Bradetro.Engines
{
    /// <summary>Stands in for the per-line chat engines (timewarp, repair, events, temporaries,
    /// cast outcomes): each counts the lines it was handed.</summary>
    public sealed class ChatLineConsumer
    {
        public long Lines { get; private set; }
        public void OnChatLine(string line) { if (line != null) Lines++; }
    }

    public sealed class CombatPulse
    {
        public ChatLineConsumer CastOutcomes { get; } = new();
    }

    public sealed class ConfrontFearEngine
    {
        public void OnChatRequest(VALNOTRA.EQ2.Chat.ChatLogEntry entry) { }
    }

    public sealed class RotationTurns
    {
        public void OnChat(bool groupOrRaid, string speaker, string message) { }
    }

    /// <summary>The typed IC command router: none in the stand-in (the API command path is used).</summary>
    public sealed class CommandRouter
    {
        public bool Run(string line) => false;
    }
}

namespace VALNOTRA.UI
{
    /// <summary>The Bradetro UI page host: which panels are open. A click on a panel's button in
    /// the in-game UI (the stand-in game's console line `ui open|close &lt;page&gt;`) reaches every
    /// page host the game shows.</summary>
    public sealed class UiPage
    {
        private static readonly List<UiPage> Shown = new();
        private readonly ConcurrentDictionary<string, bool> _open = new(StringComparer.OrdinalIgnoreCase);
        public UiPage() { lock (Shown) Shown.Add(this); }
        public bool IsLive { get; set; } = true;
        public bool IsOpen(string page) => _open.TryGetValue(page, out var o) && o;
        public IReadOnlyList<string> OpenPages => _open.Where(p => p.Value).Select(p => p.Key).ToList();
        public void Set(string page, bool open) => _open[page] = open;
        public static void Click(string page, bool open) { lock (Shown) foreach (var p in Shown) p.Set(page, open); }
    }

    /// <summary>The HTML overlay on the game's renderer, which has no page engine here: it keeps
    /// the windows loaded into it, logs each script it is handed, and answers a script run in a
    /// window plainly with what that window was handed.</summary>
    public sealed class HtmlOverlay
    {
        private sealed class Window { public int Handed; public string Last; }
        private readonly object _gate = new();
        private readonly Dictionary<string, Window> _windows = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>The renderer's log: the game console.</summary>
        public static Action<string> Log { get; set; } = line => ClientState.ConsoleOut("[renderer] " + line);
        public string LastScript { get; private set; }
        public long Scripts { get; private set; }

        public void LoadWindow(string name)
        {
            lock (_gate) if (!_windows.TryAdd(name, new Window())) return;
            Log("loaded window " + name);
        }

        /// <summary>A script for the page: every loaded window sees it.</summary>
        public void ExecuteJavaScript(string js)
        {
            lock (_gate)
            {
                LastScript = js; Scripts++;
                foreach (var w in _windows.Values) { w.Handed++; w.Last = js; }
            }
            Log("page <- " + Head(js));
        }

        /// <summary>Runs a script in a loaded window ("*" the whole page); the answer as JSON, or
        /// null when no such window is loaded.</summary>
        public string ExecuteJavaScript(string window, string script)
        {
            string answer;
            lock (_gate)
            {
                if (window == "*")
                    answer = JsonSerializer.Serialize(new { ran = script, windows = _windows.Select(w => new { name = w.Key, handed = w.Value.Handed }) });
                else if (_windows.TryGetValue(window, out var w))
                    answer = JsonSerializer.Serialize(new { window, ran = script, handed = w.Handed, last = Head(w.Last) });
                else return null;
            }
            Log(window + " ran " + Head(script) + " -> " + Head(answer));
            return answer;
        }

        private static string Head(string s) => s == null || s.Length <= 200 ? s : s[..200] + "... (" + s.Length + " chars)";
    }
}
