using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using VALNOTRA.API;
using VALNOTRA.API.Paths;
using VALNOTRA.Control;
using VALNOTRA.DirectX;
using VALNOTRA.EQ2.Login;
using VALNOTRA.Input.Binding;
using YS.EQ2.Client;
using YS.EQ2.Data;
using YS.EQ2.Memory;
using YS.ExtHost;
using YS.Overlay;
using YS.Scripting;

namespace VALNOTRA.Payload
{
    /// <summary>The payload's runtime objects, set by the boot and shared by its steps.</summary>
    public static class Runtime
    {
        public static ScriptApi Api { get; internal set; }
        public static ScriptRuntime Scripting { get; internal set; }
        public static OverlayManager Overlay { get; internal set; }
        public static ExtensionHost Extensions { get; internal set; }
        public static VALNOTRA.Bradetro.BradetroExtension Bradetro { get; internal set; }
        public static VALNOTRA.Scripting.Runtime.ScriptScheduler ScriptScheduler { get; internal set; }
        public static YS.ScriptCompat.LegacyScriptCompatExtension ScriptCompat { get; internal set; }
        public static VALNOTRA.Hooks.Input.OverlayInput Input { get; internal set; }
        public static VALNOTRA.UI.UIModule UI { get; internal set; }
    }

    /// <summary>
    /// The main piece: the entry the native loader calls and the boot order. Log writer, health
    /// service, GC sampler, game surfaces, control server, `yshealth`, extension host, console.
    /// </summary>
    public partial class PayloadEntry
    {
        private static int _booted;
        private static BradetroLogSink _log;
        private static ControlServer _controlServer;
        private static IGameDataProvider _gameData;
        private static readonly BindManager _binds = new();
        private static readonly ConsoleInputBuffer _console = new();
        // MB3: background input routes presses to this client's window without it being in front.
        private static volatile bool _backgroundInput = true;
        private static readonly Stopwatch _uptime = new();
        private static readonly object _frameGate = new();
        private static readonly Queue<double> _frameMs = new();
        private static long _frames, _lastFrameTicks;
        private const int FrameWindow = 120;

        /// <summary>
        /// The managed entry the native loader calls (a hostfxr component entry point): args holds
        /// the payload folder as UTF-16, sizeBytes its length in bytes. 0 on success.
        /// </summary>
        public static int Entry(IntPtr args, int sizeBytes)
        {
            string dir = args != IntPtr.Zero && sizeBytes > 0
                ? Marshal.PtrToStringUni(args, sizeBytes / 2)
                : Path.GetDirectoryName(typeof(PayloadEntry).Assembly.Location);
            try { Boot(dir); return 0; }
            catch (Exception e) { Log("payload boot FAILED: " + e); return 1; }
        }

        internal static void Boot(string payloadDir)
        {
            if (Interlocked.Exchange(ref _booted, 1) != 0) return;
            _uptime.Start();

            // 1. Log writer: <user log dir>/VALNOTRA.Payload.<pid>.log, a stale one archived first.
            string logDir = LogDirFor(Environment.GetEnvironmentVariable("YS_LOCAL_STATE_DIR"),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)) ?? payloadDir;
            Directory.CreateDirectory(logDir);
            string logPath = Path.Combine(logDir, "VALNOTRA.Payload." + Environment.ProcessId.ToString(CultureInfo.InvariantCulture) + ".log");
            BradetroLogRollover.ArchiveIfStale(logPath, BradetroLogRollover.CurrentProcessStart());
            _log = new BradetroLogSink(() => new BradetroLogFileStream(logPath));
            Log($"==== payload boot: pid {Environment.ProcessId}, dir {payloadDir}, build {PayloadHealth.AddInBuild()} ====");

            // 2. Health service and 3. GC sampler.
            PayloadHealth.Start(payloadDir);
            PayloadHealth.AttachDxDevice(DirectXHookManager.Instance);
            BradetroGcSampler.Start(Log);

            // Game surfaces through the SDK.
            _gameData = new MemoryGameDataProvider();
            Runtime.Api = new ScriptApi();
            Runtime.Scripting = new ScriptRuntime(_gameData);
            Runtime.Overlay = new OverlayManager(DirectXHookManager.Instance);

            // 4. Control server: owner-only ACL on Windows, current-user-only socket elsewhere.
            _controlServer = ControlServer.ForCurrentProcess(HandleControl);
            _controlServer.PipeFactory = OperatingSystem.IsWindows()
                ? ControlPipeSecurity.Factory(ControlPipeSecurity.Build(ControlPipeSecurity.CurrentUser()))
                : name => new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            _controlServer.SecretLoginHandler = HandleLogin2;
            _controlServer.Start();
            PayloadHealth.RecordControlPipe(true);
            Log("control server listening on " + _controlServer.PipeName);

            // 5. In-game verbs and extensions.
            RegisterHealthCommand();
            InitExtensionHost(payloadDir);
            BootGameSide(payloadDir);

            // 6. Console: typed characters feed the input line; submitted lines run on the frame.
            ClientState.KeyChar += OnConsoleChar;
            Runtime.Overlay.OnRender += _ => OnFrame();
        }

        internal static void Log(string message)
        {
            string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "] " + message;
            _log?.Enqueue(line, BradetroLogSink.IsCritical(message));
            // Mirrored to the game's console, where the player reads replies.
            try { ClientState.ConsoleOut(message); } catch { }
        }

        /// <summary>The user log folder: &lt;state override&gt;/logs, else &lt;LocalAppData&gt;/GarteTro/logs;
        /// null when neither is known (the rule of the desktop's LogPaths.UserLogDirFor).</summary>
        internal static string LogDirFor(string stateOverride, string localAppData)
        {
            if (!string.IsNullOrWhiteSpace(stateOverride)) return Path.Combine(stateOverride.Trim(), "logs");
            if (!string.IsNullOrEmpty(localAppData)) return Path.Combine(localAppData, "GarteTro", "logs");
            return null;
        }

        private static void OnConsoleChar(char ch)
        {
            var kind = ch switch
            {
                '\r' or '\n' => ConsoleKeyKind.Enter,
                '\b' => ConsoleKeyKind.Backspace,
                '\t' => ConsoleKeyKind.Tab,
                '\x1b' => ConsoleKeyKind.Escape,
                _ => ConsoleKeyKind.Char,
            };
            _console.HandleKey(kind, ch);
        }

        // Runs on the game's render thread once a frame.
        private static void OnFrame()
        {
            long now = Stopwatch.GetTimestamp();
            lock (_frameGate)
            {
                if (_lastFrameTicks != 0)
                {
                    _frameMs.Enqueue((now - _lastFrameTicks) * 1000.0 / Stopwatch.Frequency);
                    if (_frameMs.Count > FrameWindow) _frameMs.Dequeue();
                }
                _lastFrameTicks = now;
                _frames++;
            }
            _console.Drain(line => RunConsoleLine(line));
        }

        /// <summary>A payload command first; a line no command claims goes to the game.</summary>
        private static int RunConsoleLine(string line)
        {
            int r = Runtime.Api.Commands.ExecuteCommand(line);
            if (r == -1 && ClientState.GameCommand(line)) r = 0;
            return r;
        }

        private static ControlResponse HandleControl(ControlRequest req)
        {
            switch (req.Opcode)
            {
                case ControlOpcodes.Ping: return ControlResponse.Okay("pong");
                case ControlOpcodes.Status: return StatusReply();
                case ControlOpcodes.Perf: return PerfReply();
                case ControlOpcodes.Health: return HandleControlHealth(req);
                case ControlOpcodes.Exec:
                {
                    string line = string.Join(" ", req.Args).Trim();
                    if (line.Length == 0) return ControlResponse.Fail("EXEC: command required");
                    int r = RunConsoleLine(line);
                    return r == -1 ? ControlResponse.Fail("unknown command: " + line) : ControlResponse.Okay(r.ToString(CultureInfo.InvariantCulture));
                }
                case ControlOpcodes.Eval:
                    return ControlResponse.Okay(Runtime.Scripting.Evaluator.ExpandString(string.Join(" ", req.Args)));
                case ControlOpcodes.Alerts: return AlertsReply(req.Arg(0) == "1");
                case ControlOpcodes.Press:
                {
                    string key = req.Arg(0) ?? "", mode = req.Arg(1) ?? "tap";
                    if (key.Length == 0) return ControlResponse.Fail("PRESS: key required");
                    return ClientState.PressKey(key, mode) ? ControlResponse.Okay("pressed", key, mode) : ControlResponse.Fail("PRESS: not delivered");
                }
                case ControlOpcodes.BackgroundInput:
                {
                    string sub = (req.Arg(0) ?? "status").ToLowerInvariant();
                    if (sub == "on" || sub == "off") _backgroundInput = sub == "on";
                    else if (sub != "status") return ControlResponse.Fail("MB3: on, off or status");
                    return ControlResponse.Okay("armed=" + (_backgroundInput ? "1" : "0"), "keyguard=0");
                }
                case ControlOpcodes.UiJs:
                {
                    if (!AutomationToolsSetting.IsOn(YsPaths.UserDataDir)) return ControlResponse.Fail(AutomationToolsSetting.RefusalError);
                    // The script runs in the named window of the HTML overlay ("*" the whole page).
                    string answer = _bradetroUiHtml?.ExecuteJavaScript(req.Arg(0) ?? "", req.Arg(1) ?? "");
                    return answer != null ? ControlResponse.Okay(answer) : ControlResponse.Fail("UIJS: no UI window '" + (req.Arg(0) ?? "") + "' is loaded");
                }
                case ControlOpcodes.QaMouse:
                {
                    if (!AutomationToolsSetting.IsOn(YsPaths.UserDataDir)) return ControlResponse.Fail(AutomationToolsSetting.RefusalError);
                    var fields = ClientState.Mouse(req.Arg(0) ?? "", req.Args.Skip(1).ToArray());
                    return fields != null ? ControlResponse.Okay(fields) : ControlResponse.Fail("QAMOUSE: not delivered");
                }
                case ControlOpcodes.MoveTo:
                {
                    if (string.Equals(req.Arg(0), "stop", StringComparison.OrdinalIgnoreCase))
                    {
                        ClientState.MoveTo(float.NaN, float.NaN, float.NaN);
                        return ControlResponse.Okay("stopped");
                    }
                    float[] p = req.Args.Take(3).Select(a => float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : float.NaN).ToArray();
                    if (p.Length < 3 || p.Any(float.IsNaN)) return ControlResponse.Fail("MOVETO: x y z or stop");
                    ClientState.MoveTo(p[0], p[1], p[2]);
                    return ControlResponse.Okay("moving", req.Args[0], req.Args[1], req.Args[2]);
                }
                case ControlOpcodes.Revive:
                    return ClientState.Revive() ? ControlResponse.Okay("revived") : ControlResponse.Fail("REVIVE: not dead");
                case ControlOpcodes.EndScript: return EndScriptReply(req.Arg(0) ?? "");
                case ControlOpcodes.RunScript: return RunScriptReply(req.Arg(0) ?? "", req.Args.Skip(1).ToArray());
                // As the default bind enablecombatlog does.
                case ControlOpcodes.EnableCombatLog:
                    return RunConsoleLine("eq2execute /log") == -1 ? ControlResponse.Fail("ENABLE_COMBAT_LOG: not delivered") : ControlResponse.Okay("enabled");
                // Aimed at the target session(s) through the game's relay, not run here.
                case ControlOpcodes.Relay:
                {
                    string target = (req.Arg(0) ?? "").Trim(), command = string.Join(" ", req.Args.Skip(1)).Trim();
                    if (target.Length == 0 || command.Length == 0) return ControlResponse.Fail("RELAY: target and command required");
                    return RunConsoleLine("relay " + target + " " + command) == -1 ? ControlResponse.Fail("RELAY: not delivered") : ControlResponse.Okay("relayed", target);
                }
                default:
                    return BindControlHandler.Handle(_binds, req) ?? ControlResponse.Fail("unknown opcode: " + req.Opcode);
            }
        }

        // Positional name, zone, health, maxHealth, power, maxPower, level, actors; then the
        // schema=1 block of key=value fields read by name.
        private static ControlResponse StatusReply()
        {
            var me = _gameData.GetCharacter();
            var zone = _gameData.GetZone();
            int actors = _gameData.GetAllActors()?.Count ?? 0;
            string I(int v) => v.ToString(CultureInfo.InvariantCulture);
            string[] pos =
            {
                me?.Name ?? "", zone?.Name ?? "", I(me?.CurrentHealth ?? 0), I(me?.MaxHealth ?? 0),
                I(me?.CurrentPower ?? 0), I(me?.MaxPower ?? 0), I(me?.Level ?? 0), I(actors),
            };
            string[] keys = { "name", "zone", "health", "maxHealth", "power", "maxPower", "level", "actors" };
            var fields = new List<string>(pos) { "schema=1" };
            for (int i = 0; i < keys.Length; i++) fields.Add(keys[i] + "=" + pos[i]);
            fields.Add("vitals=" + (me != null ? "ok" : "unknown"));
            double avg;
            lock (_frameGate) avg = _frameMs.Count > 0 ? _frameMs.Average() : 0;
            fields.Add("pulseMs=" + I((int)Math.Round(avg)));
            lock (_alerts) fields.Add("alerts=" + I(_alerts.Count));
            return ControlResponse.Okay(fields.ToArray());
        }

        // Client alerts for the desktop (id, title, body), queued by the payload's own events:
        // STATUS counts them, ALERTS hands them out, and "ALERTS 1" first drops the batch handed out last.
        private static readonly List<string[]> _alerts = new();
        private static int _alertsSent;

        internal static void QueueAlert(string id, string title, string body)
        {
            lock (_alerts) _alerts.Add(new[] { id, title ?? "", body ?? "" });
        }

        private static ControlResponse AlertsReply(bool ack)
        {
            lock (_alerts)
            {
                if (ack) _alerts.RemoveRange(0, _alertsSent);
                _alertsSent = _alerts.Count;
                return ControlResponse.Okay(_alerts.SelectMany(a => a).ToArray());
            }
        }

        // RUNSCRIPT: started on the script scheduler as the ADD command host starts one (off this
        // thread, under _schedLock); refused when the name does not resolve.
        private static ControlResponse RunScriptReply(string name, string[] argv)
        {
            var sched = Runtime.ScriptScheduler;
            if (sched == null || sched.ScriptResolver?.Invoke(name) == null) return ControlResponse.Fail("RUNSCRIPT: no script '" + name + "'");
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { lock (_schedLock) sched.RunFile(name, argv); }
                catch (Exception ex) { Log("[script] start '" + name + "' failed: " + ex.Message); }
            });
            return ControlResponse.Okay("script-scheduled", name);
        }

        // ENDSCRIPT name|all: "ended", how many, then their names.
        private static ControlResponse EndScriptReply(string name)
        {
            var sched = Runtime.ScriptScheduler;
            if (sched == null) return ControlResponse.Fail("ENDSCRIPT: no script scheduler");
            List<string> ended;
            lock (_schedLock)
                ended = (string.Equals(name, "all", StringComparison.OrdinalIgnoreCase) ? sched.Running.ToList() : new List<string> { name })
                    .Where(sched.EndScript).ToList();
            return ControlResponse.Okay(new[] { "ended", ended.Count.ToString(CultureInfo.InvariantCulture) }.Concat(ended).ToArray());
        }

        // Frame figures over the last FrameWindow frames; "warming-up" until that many are seen.
        private static ControlResponse PerfReply()
        {
            double[] ms; long frames, last;
            lock (_frameGate) { ms = _frameMs.ToArray(); frames = _frames; last = _lastFrameTicks; }
            string D(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
            var fields = new List<string>();
            if (ms.Length < FrameWindow) fields.Add("warming-up");
            if (ms.Length > 0)
            {
                Array.Sort(ms);
                double avg = ms.Average();
                fields.Add("fps=" + D(avg > 0 ? 1000 / avg : 0));
                fields.Add("ft_avg=" + D(avg));
                fields.Add("ft_p95=" + D(ms[(int)Math.Min(ms.Length - 1, Math.Ceiling(ms.Length * 0.95) - 1)]));
                fields.Add("ft_max=" + D(ms[^1]));
            }
            if (last != 0) fields.Add("stale=" + D((Stopwatch.GetTimestamp() - last) * 1000.0 / Stopwatch.Frequency));
            fields.Add("frames=" + frames.ToString(CultureInfo.InvariantCulture));
            fields.Add("uptime=" + D(_uptime.Elapsed.TotalMilliseconds));
            return ControlResponse.Okay(fields.ToArray());
        }

        // LOGIN2: the secret block goes straight into the game's login fields, then is wiped.
        private static ControlResponse HandleLogin2(ControlRequest req, ControlSecretSource source)
        {
            if (!Login2Receiver.TryRead(source, out var account, out var password))
                return ControlResponse.Fail("LOGIN2: bad secret block");
            using (account)
            using (password)
                return ClientState.Login(account.Chars, password.Chars)
                    ? ControlResponse.Okay("login")
                    : ControlResponse.Fail("LOGIN2: login refused");
        }

        // `/ys control` answers with the pipe this session's server is bound to, read off the server.
        internal static string ControlPipeNameForHealth() { return _controlServer?.PipeName ?? ""; }

        // `/ys control health` (+ optional `json`) -> the on-demand health summary.
        private static VALNOTRA.Control.ControlResponse HandleControlHealth(VALNOTRA.Control.ControlRequest req)
        {
            try
            {
                bool json = req.Args != null && req.Args.Length > 0
                            && string.Equals(req.Args[0], "json", StringComparison.OrdinalIgnoreCase);
                return VALNOTRA.Control.ControlResponse.Okay(new[] { PayloadHealth.RunOnDemandSummary(json) });
            }
            catch (Exception e) { return VALNOTRA.Control.ControlResponse.Fail("health run failed: " + e.Message); }
        }

        // The in-game verb: `yshealth` logs the health summary, `yshealth json` the parseable line.
        // The run is off the host pump (Task.Run).
        private static void RegisterHealthCommand()
        {
            try
            {
                Runtime.Api.Commands.AddCommand("yshealth", cmdArgs =>
                {
                    // Argument 1 is checked, so index 0 holds the verb. The control path reads
                    // Args[0] instead.
                    bool json = cmdArgs != null && cmdArgs.Length > 1
                                && string.Equals(cmdArgs[1], "json", StringComparison.OrdinalIgnoreCase);
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        try
                        {
                            // The summary can span lines. It is split on '\n' and a trailing '\r'
                            // is trimmed so CRLF output logs cleanly.
                            foreach (string line in PayloadHealth.RunOnDemandSummary(json)
                                                     .Split('\n'))
                                Log(line.TrimEnd('\r'));
                        }
                        catch (Exception e) { Log("health run failed: " + e.Message); }
                    });
                    // This returns at once; the summary is logged later from the task.
                    return 1;
                });
                // `/ys control` logs the pipe name; `/ys control health [json]` the summary, as
                // the HEALTH opcode answers it (its args after "health"), also off the host pump.
                Runtime.Api.Commands.AddCommand("ys", cmdArgs =>
                {
                    if (cmdArgs.Length < 2 || !string.Equals(cmdArgs[1], "control", StringComparison.OrdinalIgnoreCase)
                        || (cmdArgs.Length > 2 && !string.Equals(cmdArgs[2], "health", StringComparison.OrdinalIgnoreCase)))
                    {
                        Log("usage: /ys control [health [json]]");
                        return 0;
                    }
                    if (cmdArgs.Length == 2) { Log("control pipe: " + ControlPipeNameForHealth()); return 1; }
                    var req = new ControlRequest(ControlOpcodes.Health, cmdArgs.Skip(3).ToArray());
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        var r = HandleControlHealth(req);
                        foreach (string line in (r.Ok ? r.Field(0) ?? "" : r.Error).Split('\n'))
                            Log(line.TrimEnd('\r'));
                    });
                    return 1;
                });
            }
            catch { }
        }

        private static void InitExtensionHost(string payloadDir)
        {
            // Extension host (YS.ExtHost). Non-fatal: any failure leaves
            // in-process scripts working. The host rides the SAME API object as
            // the script runtime, so extensions see its commands/events.
            try
            {
                if (Runtime.Api != null)
                {
                    // The host name uses the same "is" + process id form as the fleet session key.
                    var extHost = new ExtensionHost(
                        "is" + Environment.ProcessId,
                        Runtime.Api.Commands,
                        Runtime.Api.Events,
                        m => Log("[ext] " + m));
                    string extDir = System.IO.Path.Combine(payloadDir, "Extensions");
                    var discovered = ExtensionHost.Discover(extDir, "*.dll");
                    // Runtime.Extensions is set only after LoadAll returns; if discovery or
                    // loading throws, it stays unset.
                    var loaded = extHost.LoadAll(discovered);
                    Runtime.Extensions = extHost;
                    Log($"Extension host up (API v{extHost.HostApiVersion}); loaded {loaded.Count} extension(s) from {extDir}");
                    foreach (var le in loaded)
                        Log($"  extension '{le.Info.Name}' v{le.Info.Version} -> {le.Info.DomainName}");
                }
            }
            catch (Exception ex)
            {
                Log("Extension host init failed (non-fatal): " + ex.Message);
            }
        }

    }
}
