// Stand-in for the Bradetro bot extension the payload boots (bot, navigation, routes, travel
// map state, fleet boards, encounter rules, quest reset). Each member does the least the
// payload's wiring can observe against the stand-in game: state is held, lines are logged or
// sent as game commands, feeds hand back what the stand-in game holds.
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using VALNOTRA.API;
using VALNOTRA.Bradetro.Encounter;
using VALNOTRA.Bradetro.Nav;
using VALNOTRA.Bradetro.Pulse;
using VALNOTRA.Bradetro.Relay;
using VALNOTRA.MultiBox.Sessions;
using YS.EQ2.Client;
using YS.EQ2.Data;
using YS.Nav;
using YS.Scripting;

namespace VALNOTRA.Bradetro
{
    public sealed class BradetroStateProvider
    {
        public BradetroStateProvider(IGameDataProvider data) { Data = data; }
        public IGameDataProvider Data { get; }
    }

    public static class BradetroStateProviderFactory
    {
        public static BradetroStateProvider Create(IGameDataProvider data) => new(data);
    }

    public static class BradetroDevMode
    {
        public static bool On { get; private set; }
        public static void ApplyAtStartup() => On = Environment.GetEnvironmentVariable("YS_DEV") == "1";
    }

    public sealed class BradetroOptionStore
    {
        private readonly ConcurrentDictionary<string, string> _values = new(StringComparer.OrdinalIgnoreCase);
        public float GetFloat(string key, float dflt) =>
            _values.TryGetValue(key, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : dflt;
    }

    public sealed class BradetroCombatStatusNodes
    {
        public ConcurrentDictionary<string, Func<string>> Nodes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public void Register(string name, Func<string> json) => Nodes[name] = json;
    }

    public sealed class BradetroUplinkTells
    {
        public void HandleChatEntry(VALNOTRA.EQ2.Chat.ChatLogEntry entry) { }
    }

    public sealed class BradetroTravelWalk
    {
        public bool Running { get; set; }
        public Vector3 To { get; set; }
    }

    public sealed class BradetroSavedSpot
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Zone { get; set; } = "";
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public sealed class BradetroSavedCampSpots
    {
        public List<BradetroSavedSpot> List() => new();
    }

    public sealed class BradetroRoute
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Shape { get; set; } = "path";
        public string Zone { get; set; } = "";
        public List<Vector3> Points { get; } = new();
        public bool InZone(string shortName, string name) =>
            string.Equals(Zone, shortName, StringComparison.OrdinalIgnoreCase) || string.Equals(Zone, name, StringComparison.OrdinalIgnoreCase);
    }

    public sealed class BradetroRouteStore
    {
        public List<BradetroRoute> List() => new();
    }

    public sealed class BradetroRoutes
    {
        public BradetroRouteStore Store { get; } = new();
        /// <summary>The route being followed: no route is followed by this stand-in.</summary>
        public bool FollowView(out Vector3[] points, out int current, out string name)
        {
            points = null; current = -1; name = null;
            return false;
        }
    }

    /// <summary>The console panel: lines kept and handed to each sink.</summary>
    public sealed class BradetroConsole
    {
        private readonly List<Console.IConsoleSink> _sinks = new();
        public void AppendLine(string line) { foreach (var s in _sinks.ToArray()) s.Write(line); }
        public void AddSink(Console.IConsoleSink sink) { lock (_sinks) _sinks.Add(sink); }
    }

    public sealed class BradetroExtension
    {
        private readonly ScriptApi _api;

        public BradetroExtension(BradetroStateProvider state, ScriptRuntime scripting, ScriptApi api)
        {
            State = state;
            _api = api;
            Relay = new RelayBus();
            Sessions = new SessionRegistry(new SessionManager());
        }

        public BradetroStateProvider State { get; }
        public BradetroConsole Console { get; } = new();
        public Action<string> DiagnosticLog { get; set; }
        public Func<string[], string> WidgetDumpRun { get; set; }
        public Func<string> WidgetDumpSummaryJson { get; set; }
        public Func<string> WidgetDumpTreeJson { get; set; }
        public BradetroCombatStatusNodes CombatStatusNodes { get; } = new();
        public RelayBus Relay { get; }
        public SessionRegistry Sessions { get; }
        public FleetPrimary FleetPrimary { get; private set; }
        public BradetroNavigator Navigator { get; private set; }
        public YS.Overlay.Map.MapOverlayController MapOverlay { get; set; }
        public BradetroTravelMapPump TravelMapPump { get; set; }
        public BradetroOptionStore OptionStore { get; } = new();
        public BradetroRoutes Routes { get; } = new();
        public BradetroSavedCampSpots SavedCampSpots { get; } = new();
        public bool TravelRoutesOn { get; set; }
        public bool TravelNearbyOn { get; set; }
        public BradetroTravelWalk TravelWalk { get; } = new();
        public BradetroUplinkTells UplinkTells { get; } = new();
        /// <summary>The water-crossing helper: none in the stand-in.</summary>
        public object WaterCrossing => null;
        public Func<string> SystemHealth { get; private set; }
        public Func<string> OffsetInspector { get; private set; }

        public void Initialize()
        {
            FleetPrimary = new FleetPrimary(Relay);
            Navigator = new BradetroNavigator(State.Data);
        }

        public void WireSystemHealth(Func<string> probe) => SystemHealth = probe;
        public void WireOffsetInspector(Func<string> inspector) => OffsetInspector = inspector;
        public string RememberedTravelLayers() => "";
        public bool RouteOverlayView(out Vector3[] points, out int current, out float heading)
        {
            points = null; current = -1; heading = 0;
            return false;
        }
        public void CraftChatLine(string line) { }
        public void HarvestChatLine(string line) { }
        public void RouteChatLine(string line) { }
        public void AttachRouteChatFeed() { }
        public void OnTell(string speaker, string text) => DiagnosticLog?.Invoke($"[tell] {speaker}: {text}");

        /// <summary>Parses an encounter into the context's engine; its actions run as commands.</summary>
        public void LoadEncounter<TSink>(EncounterFile file, LiveEncounterContext context, TSink sink) =>
            context.Engine = new EncounterEngine(file, line => _api.Commands.ExecuteCommand(line) != -1 || ClientState.GameCommand(line));

        public void EncounterEvent(string name, string[] args) => EncounterEngine.Raise(name);

        /// <summary>Resets a zone's lockout for the quest service: not possible in the stand-in game.</summary>
        public (bool, string, string) ResetZoneForQuest(string zone) => (false, "refused", "zone reset is not in the stand-in game");
    }
}

namespace VALNOTRA.Bradetro.Console
{
    public interface IConsoleSink { void Write(string line); }

    public sealed class LogMirrorConsoleSink : IConsoleSink
    {
        private readonly Action<string> _log;
        public LogMirrorConsoleSink(Action<string> log) { _log = log; }
        public void Write(string line) => _log?.Invoke("[console] " + line);
    }
}

namespace VALNOTRA.Bradetro.Localization
{
    public static class LocalePreference
    {
        public static string Applied { get; private set; }
        public static void ApplyAtStartup(string preferred) => Applied = preferred ?? "en";
    }
}

namespace VALNOTRA.Bradetro.Nav
{
    /// <summary>Holds the walk key toward a point (the game's MoveTo).</summary>
    public interface IMovementController
    {
        void MoveTo(Point3 to);
        void Stop();
    }

    public sealed class SdkMover : IMovementController
    {
        public void MoveTo(Point3 to) => ClientState.MoveTo(to.X, to.Y, to.Z);
        public void Stop() => ClientState.MoveTo(float.NaN, float.NaN, float.NaN);
    }

    public interface IDirectLegSteer { bool Enabled { get; } }

    public sealed class BradetroTravel
    {
        public bool Arrived { get; set; }
        public bool Active { get; set; }
        public string Status { get; set; } = "idle";
        public string FailReason { get; set; } = "";
        public float BestDistance { get; set; } = float.MaxValue;
    }

    /// <summary>The navigator: a straight walk to the target; Travel reads arrival off the character.</summary>
    public sealed class BradetroNavigator
    {
        private readonly IGameDataProvider _data;
        private Point3 _to;
        private float _radius;
        private readonly BradetroTravel _travel = new();

        public BradetroNavigator(IGameDataProvider data) { _data = data; }

        public IMovementController Mover { get; } = new SdkMover();
        public IDirectLegSteer DirectLegSteer { get; set; }
        public bool HasActiveTravel => Travel.Active;

        public BradetroTravel Travel => _travel;

        /// <summary>Reads arrival off the character (the nav tick).</summary>
        public void Tick()
        {
            if (!_travel.Active || _data?.GetCharacter() is not { } me) return;
            float dx = me.X - _to.X, dz = me.Z - _to.Z, d = MathF.Sqrt(dx * dx + dz * dz);
            _travel.BestDistance = Math.Min(_travel.BestDistance, d);
            if (d <= Math.Max(0.5f, _radius)) { _travel.Arrived = true; _travel.Active = false; _travel.Status = "arrived"; }
        }

        public bool ApproachTo(Point3 to, float radius)
        {
            if (_data?.GetCharacter() == null) return false;
            TravelTo(to, radius);
            return true;
        }

        public void TravelTo(Point3 to, float radius)
        {
            _to = to; _radius = radius;
            _travel.Active = true; _travel.Arrived = false; _travel.Status = "moving"; _travel.FailReason = ""; _travel.BestDistance = float.MaxValue;
            Mover.MoveTo(to);
        }

        public bool MoveToStraight(Point3 to, float radius)
        {
            TravelTo(to, radius);
            var until = Environment.TickCount64 + 60000;
            while (Environment.TickCount64 < until)
            {
                Tick();
                if (Travel.Arrived) return true;
                Thread.Sleep(100);
            }
            Stop();
            return false;
        }

        public void Stop()
        {
            if (_travel.Active) { _travel.Active = false; _travel.Status = "stopped"; }
            Mover.Stop();
        }
    }
}

namespace VALNOTRA.Bradetro.Relay
{
    /// <summary>The fleet sessions as this client knows them.</summary>
    public sealed class SessionRegistry
    {
        public SessionRegistry(SessionManager manager) { Manager = manager; }
        public SessionManager Manager { get; }
        public string SelfName => Manager.SelfName;
        public bool SelfIsRelayHost { get; set; }
    }

    public sealed class BradetroWaterBreathingBoard
    {
        public bool? HasOf(string name) => null;
    }

    public sealed class FleetEffect
    {
        public string Name { get; set; } = "";
        public float Seconds { get; set; }
        public int Uses { get; set; }
    }

    /// <summary>Publishes this client's beneficial effects: the stand-in keeps the last list.</summary>
    public sealed class FleetEffectPublisher
    {
        private readonly Func<List<FleetEffect>> _effects;
        public FleetEffectPublisher(RelayBus bus, Func<string> character, Func<List<FleetEffect>> effects, object options) { _effects = effects; }
        public IReadOnlyList<FleetEffect> Last { get; private set; } = Array.Empty<FleetEffect>();
        public void Pump() => Last = _effects?.Invoke() ?? new List<FleetEffect>();
    }

    public sealed class FleetEffectBoard
    {
        public static FleetEffectBoard Shared { get; } = new();
        public RelayBus Bus { get; private set; }
        public void Start(RelayBus bus) => Bus = bus;
    }

    public sealed class CureClaimBoard
    {
        public static CureClaimBoard Shared { get; } = new();
        public Func<string> Self { get; set; }
        public RelayBus Bus { get; private set; }
        public void Start(RelayBus bus) => Bus = bus;
    }

    public static class BradetroFleetStatus
    {
        public static Func<bool?> RelayConnected { get; set; }
        public static Func<string> RelayDetail { get; set; }
    }
}

namespace VALNOTRA.Bradetro.Encounter
{
    public sealed class EncounterValidation
    {
        public List<string> Errors { get; } = new();
        public List<string> Warnings { get; } = new();
        public bool Ok => Errors.Count == 0;
    }

    /// <summary>One rule: when the named event is raised, its lines run.</summary>
    public sealed record EncounterRule(string Name, string On, IReadOnlyList<string> Do);

    public sealed class EncounterFile
    {
        public string Label { get; init; }
        public List<EncounterRule> Rules { get; } = new();
        public EncounterValidation Validation { get; } = new();
    }

    /// <summary>Reads {"rules":[{"name","on","do":[lines]}]}.</summary>
    public static class EncounterParser
    {
        public static EncounterFile Parse(string json, string label)
        {
            var file = new EncounterFile { Label = label };
            try
            {
                using var d = JsonDocument.Parse(json ?? "");
                if (!d.RootElement.TryGetProperty("rules", out var rules) || rules.ValueKind != JsonValueKind.Array)
                { file.Validation.Errors.Add("no rules list"); return file; }
                foreach (var r in rules.EnumerateArray())
                {
                    string S(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                    var lines = r.TryGetProperty("do", out var dl) && dl.ValueKind == JsonValueKind.Array
                        ? dl.EnumerateArray().Select(x => x.GetString()).Where(x => !string.IsNullOrWhiteSpace(x)).ToList() : new List<string>();
                    if (S("on") == null) { file.Validation.Errors.Add($"rule '{S("name")}': no event (on)"); continue; }
                    if (lines.Count == 0) file.Validation.Warnings.Add($"rule '{S("name")}': no actions");
                    file.Rules.Add(new EncounterRule(S("name") ?? S("on"), S("on"), lines));
                }
            }
            catch (JsonException e) { file.Validation.Errors.Add("invalid JSON: " + e.Message); }
            return file;
        }
    }

    public sealed class EncounterPumpResult
    {
        public int RulesFired => Fired.Count;
        public List<string> Fired { get; } = new();
        public int ActionsEmitted { get; set; }
    }

    public sealed class EncounterEngine
    {
        private static readonly ConcurrentQueue<string> Events = new();
        private readonly EncounterFile _file;
        private readonly Func<string, bool> _run;

        public EncounterEngine(EncounterFile file, Func<string, bool> run) { _file = file; _run = run; }

        public static void Raise(string name) { if (!string.IsNullOrWhiteSpace(name)) Events.Enqueue(name); }

        public EncounterPumpResult Pump()
        {
            var result = new EncounterPumpResult();
            while (Events.TryDequeue(out var ev))
                foreach (var rule in _file.Rules.Where(r => string.Equals(r.On, ev, StringComparison.OrdinalIgnoreCase)))
                {
                    result.Fired.Add(rule.Name);
                    foreach (var line in rule.Do) if (_run(line)) result.ActionsEmitted++;
                }
            return result;
        }

        public void Reset() => Events.Clear();
    }

    public sealed class LiveEncounterContext
    {
        public EncounterEngine Engine { get; set; }
    }
}
