// Stand-in for the overlay panel feeds (radar, map, travel map, IC panel) and the game-side
// readers they sit on (radar, chat log, camera). Each feed serializes what it is handed to
// JSON for the stand-in overlay; the readers read the stand-in game's state.
using System.Numerics;
using System.Text.Json;
using VALNOTRA.EQ2.Chat;
using VALNOTRA.EQ2.Radar;
using YS.EQ2.Client;
using YS.EQ2.Data;

namespace VALNOTRA.Bradetro.Pulse
{
    /// <summary>Sends a model to an overlay page only when it changed (or after ResendUnchangedAfterMs).</summary>
    public abstract class ChangeFeed
    {
        private string _sent;
        private long _sentAt;
        public long ResendUnchangedAfterMs { get; set; } = long.MaxValue;
        protected string Push(string model, long nowMs, string fn)
        {
            if (model == null || (model == _sent && nowMs - _sentAt < ResendUnchangedAfterMs)) return null;
            _sent = model; _sentAt = nowMs;
            return fn + "(" + model + ");";
        }

        /// <summary>A closed panel forgets what it was sent: it gets the model again when it opens.</summary>
        protected string Closed() { _sent = null; return null; }
    }

    public sealed class RadarPanelFeed : ChangeFeed
    {
        private readonly Func<string> _model;
        public RadarPanelFeed(Func<string> model) { _model = model; }
        public string Latest() => _model();
        public string BuildPush(bool open, long nowMs) => open ? Push(_model(), nowMs, "radarPanel") : Closed();

        public static string BuildModel(float x, float y, float z, float heading, RadarInstance inst, IReadOnlyList<RadarEntity> entities, bool active) =>
            JsonSerializer.Serialize(new
            {
                active, me = new[] { x, y, z }, heading, radius = inst?.Radius ?? 0,
                entities = entities.Select(e => new { name = e.Name, x = e.X, y = e.Y, z = e.Z }),
            });
    }

    public sealed class MapOverlayPanelFeed : ChangeFeed
    {
        private readonly Func<string> _status;
        public MapOverlayPanelFeed(Func<string> status) { _status = status; }
        public string Latest() => _status();
        public string BuildPush(bool open, long nowMs) => open ? Push(_status(), nowMs, "mapPanel") : Closed();
    }

    public sealed class BradetroTravelMapSpot
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public sealed class BradetroTravelMapRoute
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Shape { get; set; }
        public Vector3[] Points { get; set; }
    }

    public sealed class BradetroTravelMapInput
    {
        public bool InWorld { get; set; }
        public string Zone { get; set; }
        public string ZoneName { get; set; }
        public float? MeX { get; set; }
        public float? MeY { get; set; }
        public float? MeZ { get; set; }
        public float? Heading { get; set; }
        public float[] Target { get; set; }
        public float[] Next { get; set; }
        public IReadOnlyList<EQ2ActorData> Group { get; set; }
        public List<BradetroTravelMapSpot> Spots { get; set; }
        public Vector3[] RoutePoints { get; set; }
        public int RouteAt { get; set; }
        public string RouteName { get; set; }
        public string Layers { get; set; }
        public List<BradetroTravelMapRoute> ZoneRoutes { get; set; }
        public bool Walking { get; set; }
        public Vector3 WalkTo { get; set; }
        public bool NearbyOn { get; set; }
        public string NearbyRadarJson { get; set; }
    }

    /// <summary>Builds the travel map model off-thread while someone wants it.</summary>
    public sealed class BradetroTravelMapPump
    {
        private readonly Func<BradetroTravelMapInput> _input;
        private readonly Func<string, int, string> _zoneMapJs;
        private readonly int _ms;
        private long _wantedUntil;
        private string _zone, _zoneScript;
        private int _seq;

        public BradetroTravelMapPump(Func<BradetroTravelMapInput> input, Func<string, int, string> zoneMapJs, int ms)
        {
            _input = input; _zoneMapJs = zoneMapJs; _ms = Math.Max(50, ms);
        }

        public string Latest { get; private set; }
        public bool Wanted => Environment.TickCount64 < Interlocked.Read(ref _wantedUntil);
        public void Demand() => Interlocked.Exchange(ref _wantedUntil, Environment.TickCount64 + 2000);
        public string TakeZoneMapScript() => Interlocked.Exchange(ref _zoneScript, null);

        public void Start() => new Thread(() =>
        {
            while (true)
            {
                try
                {
                    if (Wanted && _input() is { } model)
                    {
                        if (model.Zone != _zone) { _zone = model.Zone; _zoneScript = _zoneMapJs(model.Zone, ++_seq); }
                        Latest = JsonSerializer.Serialize(model);
                    }
                }
                catch { }
                Thread.Sleep(_ms);
            }
        }) { IsBackground = true, Name = "TravelMapPump" }.Start();
    }

    public sealed class BradetroTravelMapFeed : ChangeFeed
    {
        private readonly Func<string> _latest;
        public BradetroTravelMapFeed(Func<string> latest) { _latest = latest; }
        public string BuildPush(bool open, long nowMs) => open ? Push(_latest(), nowMs, "travelMap") : Closed();
    }

    public static class AutoFollowResolver
    {
        /// <summary>A follow distance clamped to 1..50 metres (10 when unset).</summary>
        public static float NormalizeDistance(float metres) => float.IsNaN(metres) || metres <= 0 ? 10f : Math.Clamp(metres, 1f, 50f);
    }

    public sealed record BradetroIcMemberVitals(bool? Dead, int? HealthPct, bool? InCombat, bool? Linked, string Doing)
    {
        public static BradetroIcMemberVitals From(BradetroIcMemberVitals linked, bool? dead, int? healthPct) =>
            new(dead ?? linked?.Dead, healthPct ?? linked?.HealthPct, linked?.InCombat, linked != null, linked?.Doing);

        /// <summary>A linked session's own report of the member: none in the stand-in.</summary>
        public static BradetroIcMemberVitals Lookup(VALNOTRA.Bradetro.Relay.SessionRegistry registry, string name) => null;
    }

    public sealed record BradetroIcGroupMember(string Name, string Class, bool InZone, float? X, float? Z, bool? WaterBreathing, BradetroIcMemberVitals Vitals);
    public sealed record BradetroIcMemberPos(string Name, float X, float Y, float Z);

    public static class BradetroIcGroupFeed
    {
        public static string Json(bool live, string me, float x, float z, bool? water, BradetroIcMemberVitals vitals, List<BradetroIcGroupMember> members) =>
            JsonSerializer.Serialize(new { live, me, x, z, water, vitals, members });
    }

    public static class BradetroIcPositionFeed
    {
        public static string Json(bool live, float x, float y, float z, List<BradetroIcMemberPos> others) =>
            JsonSerializer.Serialize(new { live, me = new[] { x, y, z }, others });
    }

    /// <summary>The /ic panel push: the host's status plus group and position JSON.</summary>
    public sealed class BradetroIcPanelFeed : ChangeFeed
    {
        private readonly Func<bool, string> _model;
        public BradetroIcPanelFeed(Func<bool, string> model) { _model = model; }
        public string BuildPush(bool open, long nowMs) => open ? Push(_model(open), nowMs, "icPanel") : Closed();
    }
}

namespace VALNOTRA.EQ2.Radar
{
    public sealed class RadarInstance { public float Radius { get; set; } = 100; }

    public sealed record RadarEntity(string Name, float X, float Y, float Z);

    /// <summary>The radar over the stand-in game's actors.</summary>
    public sealed class RadarService
    {
        private readonly RadarInstance _instance = new();
        public bool IsOn { get; private set; } = true;
        public event Action Changed;
        public RadarInstance First() => IsOn ? _instance : null;
        public IEnumerable<RadarEntity> GetEntities(RadarInstance inst)
        {
            lock (ClientState.Gate) return ClientState.Actors.Select(a => new RadarEntity(a.Name, a.X, a.Y, a.Z)).ToList();
        }
        public void Set(bool on) { if (IsOn == on) return; IsOn = on; Changed?.Invoke(); }
    }
}

namespace VALNOTRA.EQ2
{
    public sealed class EQ2Extension
    {
        public VALNOTRA.EQ2.Radar.RadarService Radar { get; } = new();
    }
}

namespace VALNOTRA.EQ2.Chat
{
    public enum Eq2ChatKind { None, Say, Tell, TellToYou, Group, Raid, Guild, Other }

    /// <summary>One chat-log line: the text after the timestamp, and for chat its speaker and message.</summary>
    public sealed class ChatLogEntry
    {
        public string Text { get; init; }
        public bool IsChat { get; init; }
        public Eq2ChatKind Kind { get; init; }
        public string Speaker { get; init; }
        public string Message { get; init; }
    }

    public static class Eq2LogLocator
    {
        /// <summary>The newest &lt;install&gt;/logs/&lt;server&gt;/eq2log_&lt;name&gt;.txt, or null.</summary>
        public static string FindActiveLog(string character)
        {
            var logs = Path.Combine(AppContext.BaseDirectory, "logs");
            if (!Directory.Exists(logs)) return null;
            return Directory.EnumerateFiles(logs, "eq2log_" + character + ".txt", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        }
    }

    /// <summary>Follows a log file from its end (or start) and raises each new line.</summary>
    public sealed class Eq2LogTailer
    {
        private readonly string _path;
        private readonly bool _fromStart;
        private readonly int _pollMs;

        public Eq2LogTailer(string path, bool fromStart, int pollMs) { _path = path; _fromStart = fromStart; _pollMs = pollMs; }

        public event Action<string> Line;
        public event Action<Exception> Error;

        public void Start() => new Thread(() =>
        {
            long pos = _fromStart ? 0 : new FileInfo(_path).Length;
            var partial = "";
            while (true)
            {
                try
                {
                    using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    if (fs.Length < pos) pos = 0;
                    fs.Seek(pos, SeekOrigin.Begin);
                    using var r = new StreamReader(fs);
                    var text = partial + r.ReadToEnd();
                    pos = fs.Length;
                    var lines = text.Split('\n');
                    partial = lines[^1];
                    foreach (var l in lines[..^1]) Line?.Invoke(l.TrimEnd('\r'));
                }
                catch (Exception e) { Error?.Invoke(e); }
                Thread.Sleep(_pollMs);
            }
        }) { IsBackground = true, Name = "Eq2LogTailer" }.Start();
    }

    /// <summary>Turns tailed lines into entries and forwards each one.</summary>
    public sealed class ChatLogEventSource
    {
        public ChatLogEventSource(Eq2LogTailer tailer, VALNOTRA.API.Events.ScriptEvents events, bool publish)
        {
            tailer.Line += raw => EntryForwarded?.Invoke(Parse(raw));
        }

        public event Action<ChatLogEntry> EntryForwarded;

        // "(1700000000)[Tue ...] text": the text after the bracketed stamp; `X says, "..."` and
        // `X tells you, "..."` are chat.
        private static ChatLogEntry Parse(string raw)
        {
            int b = raw.IndexOf("] ", StringComparison.Ordinal);
            var text = b >= 0 ? raw[(b + 2)..] : raw;
            foreach (var (marker, kind) in new[] { (" tells you, \"", Eq2ChatKind.TellToYou), (" says to the group, \"", Eq2ChatKind.Group), (" says to the raid party, \"", Eq2ChatKind.Raid), (" says, \"", Eq2ChatKind.Say) })
            {
                int m = text.IndexOf(marker, StringComparison.Ordinal);
                if (m > 0) return new ChatLogEntry { Text = text, IsChat = true, Kind = kind, Speaker = text[..m], Message = text[(m + marker.Length)..].TrimEnd('"') };
            }
            return new ChatLogEntry { Text = text };
        }
    }
}

namespace VALNOTRA.EQ2.Client
{
    public sealed class CameraSample
    {
        public long AtMs { get; init; }
        public SceneCamera Camera { get; init; }
    }

    /// <summary>Polls the scene camera while it is enabled.</summary>
    public sealed class CameraPoller
    {
        private readonly Func<bool> _enabled;
        private readonly Func<SceneCamera> _read;
        public CameraPoller(Func<bool> enabled, Func<SceneCamera> read, Func<(int, int)> viewport) { _enabled = enabled; _read = read; }
        public CameraSample Latest { get; private set; }
        public void Start() => new Thread(() =>
        {
            while (true)
            {
                try { if (_enabled() && _read() is { } cam) { Latest = new CameraSample { AtMs = Environment.TickCount64, Camera = cam }; CameraGate.Active = true; } }
                catch { }
                Thread.Sleep(100);
            }
        }) { IsBackground = true, Name = "CameraPoller" }.Start();
    }

    public static class CameraGate
    {
        public static volatile bool Active;
    }

    public sealed class ProjectedRoute
    {
        public Vector2[] Points { get; init; }
        public string ToJson() => JsonSerializer.Serialize(Points.Select(p => new[] { p.X, p.Y }));
    }

    public static class CameraRouteProjector
    {
        /// <summary>No projection without a camera model (the stand-in game has none).</summary>
        public static ProjectedRoute Project(SceneCamera camera, Vector3[] points, int current, float heading) => null;
    }
}
