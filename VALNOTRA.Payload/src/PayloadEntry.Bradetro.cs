/*
 * Sets up two in-process extensions at payload start: the Bradetro extension and a
 * script-compatibility extension. Each is wired to the game-data provider, the scripting and API
 * runtimes, the overlay render hook and the payload log. InitBradetro builds, initializes and
 * publishes Bradetro in Runtime.Bradetro, then attaches optional diagnostics and pumps, each
 * guarded so that a failure only logs. WireScriptCompat reads Runtime.Bradetro to share its relay
 * bus, sessions, navigator mover and map overlay, so what it shares depends on whether
 * InitBradetro has already succeeded. With a fleet pipe it also starts a relay client with
 * throttled per-frame pumps, and WireScriptCompatLiveSeams adds the command host, bridges and
 * ticks, most of which need a live memory reader.
 */
using System;
using YS.EQ2.Data;
using YS.EQ2.Memory;
using YS.EQ2.Types;
using YS.ExtHost;
using VALNOTRA.Bradetro;
using VALNOTRA.Bradetro.Ic;
using VALNOTRA.Bradetro.Localization;
using VALNOTRA.Bradetro.Nav;
using VALNOTRA.Bradetro.Pulse;
using VALNOTRA.Bradetro.Relay;
using VALNOTRA.MultiBox.Sessions;
using YS.Overlay.Hud;

namespace VALNOTRA.Payload
{
    public partial class PayloadEntry
    {
        /// <summary>
        /// Builds Bradetro around a state provider made from the given game data, initializes it
        /// and publishes it as Runtime.Bradetro; each optional step after Initialize has its own
        /// try, so one failing step does not stop the later ones.
        /// </summary>
        private static void InitBradetro(YS.EQ2.Data.IGameDataProvider bradetroGameData)
        {
            try
            {
                // Without both scripting and the API, Bradetro is skipped without any log line.
                if (Runtime.Scripting != null && Runtime.Api != null)
                {
                    // Everything below depends on this provider; if creating it throws, the outer
                    // catch logs and Bradetro is not set up.
                    var stateProvider = BradetroStateProviderFactory.Create(bradetroGameData);
                    // The console sink below captures this instance and null-checks its Console,
                    // so spewchildren lines that arrive while Console is null are dropped rather
                    // than throwing.
                    var bradetro = new BradetroExtension(stateProvider, Runtime.Scripting, Runtime.Api);
                    // Bridge EQ2 spewchildren output to the Bradetro console + the
                    // log file.
                    Eq2UiPageTypeEntry.ConsoleSink = line => bradetro.Console?.AppendLine(line);
                    // These sinks are static, so the last InitBradetro call decides where spewchildren
                    // output goes.
                    Eq2UiPageTypeEntry.LogSink = line => Log("[spewchildren] " + line);
                    // Assigned before Initialize, so the diagnostic log is already in place when
                    // Initialize runs.
                    bradetro.DiagnosticLog = Log;
                    // Hydrate the panel-form preference BEFORE the first panel renders.
                    try
                    {
                        // Runs before bradetro.Initialize() so the first panel uses the saved form.
                        // Any failure is ignored and the default form applies.
                        LocalePreference.ApplyAtStartup(null);
                    }
                    catch
                    {
                    }
                    // Same pattern as the locale step: an exception leaves the DEV toggle at its
                    // default and startup continues.
                    try
                    {
                        // Hydrate the DEV toggle BEFORE anything renders.
                        BradetroDevMode.ApplyAtStartup();
                    }
                    catch
                    {
                    }
                    // Runtime.Bradetro is assigned only after Initialize returns. If Initialize
                    // throws, the outer catch logs and Runtime.Bradetro stays unset.
                    bradetro.Initialize();
                    // Publishing here is what lets WireScriptCompat share this instance's relay
                    // bus, sessions, navigator and map overlay.
                    Runtime.Bradetro = bradetro;
                    // Mirror the console history into the plugin log.
                    try
                    {
                        // bradetro.Console is used here without a null check; any exception,
                        // including a null console, only skips the mirror.
                        bradetro.Console.AddSink(new VALNOTRA.Bradetro.Console.LogMirrorConsoleSink(Log));
                    }
                    catch
                    {
                    }
                    try
                    {
                        // The game data is needed only by the queued run delegate; the JSON verbs
                        // take no provider.
                        WireWidgetDump(bradetro, bradetroGameData);
                    }
                    catch (Exception wdEx)
                    {
                        // Non-fatal: never fails Bradetro.
                        Log("widgetdump wire failed (non-fatal): " + wdEx.Message);
                    }
                    // Register the System.Health probe as a Bradetro diagnostic seam.
                    try { if (_healthService != null) bradetro.WireSystemHealth(_healthService); }
                    catch (Exception hsEx) { Log("System Health wire-to-extension failed (non-fatal): " + hsEx.Message); }
                    // Register the Offset Inspector as a Bradetro diagnostic seam.
                    try { if (_offsetInspector != null) bradetro.WireOffsetInspector(_offsetInspector); }
                    catch (Exception oiEx) { Log("Offset Inspector wire-to-extension failed (non-fatal): " + oiEx.Message); }
                    // Wire bot lifecycle events.
                    try { WireBotLifecycle(bradetro, bradetroGameData); }
                    catch (Exception blEx) { Log("Bot lifecycle wire failed (non-fatal): " + blEx.Message); }
                    // stateProvider.GetType().Name records which concrete provider the factory
                    // chose for this game data.
                    Log("Bradetro extension initialized (state provider: " + stateProvider.GetType().Name + ")");
                    // The nav, harvest and craft pumps are wired after the "initialized" log, so a
                    // failure in one of them does not hide that Bradetro came up.
                    try { WireNavTick(bradetroGameData); }
                    catch (Exception nte) { Log("Nav tick wire failed (non-fatal): " + nte.Message); }
                    // Each pump has its own try, so a harvest wiring failure does not keep the
                    // craft pump from being wired.
                    try { WireHarvestPump(bradetroGameData); }
                    catch (Exception hpe) { Log("Harvest pump wire failed (non-fatal): " + hpe.Message); }
                    try { WireCraftPump(bradetroGameData); }
                    catch (Exception cpe) { Log("Craft pump wire failed (non-fatal): " + cpe.Message); }
                }
            }
            catch (Exception ex)
            {
                // Any failure here leaves Bradetro off but does not stop the payload.
                Log("Bradetro init failed (non-fatal): " + ex.Message);
            }
        }

        // Widget/children probe rendering goes through the queued dump; the
        // metadata verbs stay direct.
        private static void WireWidgetDump(BradetroExtension bradetro, YS.EQ2.Data.IGameDataProvider bradetroGameData)
        {
            // The run delegate captures the game data, so every dump request is queued against the
            // same provider.
            bradetro.WidgetDumpRun = args => QueueWidgetDump(bradetroGameData, args);
            bradetro.WidgetDumpSummaryJson = WidgetDumpSummaryJson;
            bradetro.WidgetDumpTreeJson = WidgetDumpTreeJson;
            // The same summary function also backs a "widgetdump" combat-status node, so the verb
            // and the node report identical JSON.
            bradetro.CombatStatusNodes.Register("widgetdump", WidgetDumpSummaryJson);
        }

        /// <summary>
        /// Installs the legacy script-compatibility extension in-process: nav mesh
        /// source, RTS sampler, fleet relay client, shared mover, map mouse source
        /// and the live seams.
        ///
        /// NoInlining keeps the extension type graph JIT-resolved only when this runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WireScriptCompat(YS.EQ2.Data.IGameDataProvider gameData, string payloadDir)
        {
            // The constructor depends only on whether game data is present; both receive
            // Runtime.Scripting and Runtime.Api as they stand, and this method does not check them
            // for null.
            YS.ScriptCompat.LegacyScriptCompatExtension add = gameData != null
                ? new YS.ScriptCompat.LegacyScriptCompatExtension(gameData, Runtime.Scripting, Runtime.Api)
                : new YS.ScriptCompat.LegacyScriptCompatExtension(Runtime.Scripting, Runtime.Api);

            try
            {
                // The resolved path is used even when the probe reports it absent; the log line
                // then marks it MISSING, and the walk stays not-ready as its text states.
                VALNOTRA.API.Paths.YsNavMeshProbe navProbe = VALNOTRA.API.Paths.YsPaths.ResolveU1NavDir();
                string navDir = navProbe.ResolvedPath;
                add.NavMeshSource = new YS.Nav.Layers.FileNavMeshSource(navDir);
                Log($"ADD nav mesh source: '{navDir}' [{navProbe.Source}] ({(navProbe.Present ? "present" : "MISSING - u1nav walk stays not-ready until meshes are supplied")})");
            }
            catch (Exception ex)
            {
                // Non-fatal: u1nav without a mesh source says not-ready at runtime.
                Log("ADD nav mesh source wiring failed (non-fatal): " + ex.Message);
            }

            // RTS sampler, wired live to the data parser; the character name comes
            // from the game-data provider.
            try
            {
                // The name source swallows exceptions and returns null, so a failed game-data read
                // never escapes into the sampler.
                var sampler = new YS.ScriptCompat.Rts.RtsSampler
                {
                    CharacterNameSource = () => { try { return gameData?.GetCharacter()?.Name; } catch { return null; } },
                };
                // The sampler evaluates data expressions through the scripting runtime's parser;
                // with no scripting runtime or no Objects, the delegate yields null.
                sampler.AttachLive(expr => Runtime.Scripting?.Objects?.DataParse(expr));
                add.RtsSampler = sampler;
            }
            catch (Exception ex)
            {
                Log("ADD RTS sampler wiring failed (non-fatal): " + ex.Message);
            }

            // Fleet relay over the named pipe from YS_FLEET_RELAY_PIPE.
            string fleetPipeRaw = Environment.GetEnvironmentVariable("YS_FLEET_RELAY_PIPE");
            // Resolve returns the pipe name to use and reports where it came from in
            // fleetPipeSource; a null, empty or whitespace result turns the relay off and leads to
            // the self-only log at the end.
            string fleetPipe = RelayPipeConfig.Resolve(fleetPipeRaw, out string fleetPipeSource);
            NamedPipeRelayClient relayClient = null;
            if (!string.IsNullOrWhiteSpace(fleetPipe))
            {
                // Runtime.Bradetro is set only if InitBradetro succeeded. When it is, the relay shares
                // Bradetro's bus; otherwise the relay gets a private bus that Bradetro never sees.
                RelayBus bus = Runtime.Bradetro?.Relay ?? new RelayBus();
                // _squadBus keeps whichever bus was chosen, shared or private.
                _squadBus = bus;
                if (Runtime.Bradetro != null)
                {
                    try
                    {
                        SessionManager fleetManager = Runtime.Bradetro.Sessions.Manager;
                        // The key is "is" followed by this process id, e.g. process 4242 gives
                        // "is4242", so each process registers under its own key.
                        string selfKey = "is" + Environment.ProcessId.ToString();
                        if (!fleetManager.IsKnown(selfKey))
                        {
                            // Added only if absent, so wiring twice in one process does not
                            // register the same key twice.
                            fleetManager.AddSession(selfKey, 0, true, true);
                        }
                        fleetManager.SetSelf(selfKey);
                        // After SetSelf points at the real key, any session named "self" is
                        // removed; a throw from that removal is ignored.
                        try { fleetManager.RemoveSession("self"); } catch { }
                        // Roster and registry are set only when Bradetro exists and the steps
                        // above succeed; otherwise the extension runs without them.
                        add.SquadRoster = fleetManager;
                        add.SquadSessionRegistry = Runtime.Bradetro.Sessions;
                    }
                    catch (Exception selfIdEx)
                    {
                        Log("fleet self-id set failed (non-fatal): " + selfIdEx.Message);
                    }
                }
                add.SquadRelayBus = bus;
                // "." is the local machine in named-pipe terms; the transport is cast, and if it
                // is not a NamedPipeRelayClient, relayClient stays null, so the tuning and
                // Connected hooks below are skipped.
                _squadRelay = RelayService.CreateClient(bus, fleetPipe, ".");
                relayClient = _squadRelay.Transport as NamedPipeRelayClient;
                if (Runtime.Bradetro?.Sessions != null)
                {
                    // IsHost from the created relay tells the session registry whether this
                    // process is the relay host.
                    Runtime.Bradetro.Sessions.SelfIsRelayHost = _squadRelay.IsHost;
                }
                if (relayClient != null)
                {
                    relayClient.Breadcrumb = msg => Log(msg);
                    // The reconnect delay starts at 500 ms with a 5 s maximum, and each connect
                    // attempt waits at most 100 ms, so dialing a host that is not up yet costs
                    // little per try.
                    relayClient.ReconnectDelay = System.TimeSpan.FromMilliseconds(500);
                    relayClient.MaxReconnectDelay = System.TimeSpan.FromSeconds(5);
                    relayClient.ConnectAttemptTimeout = System.TimeSpan.FromMilliseconds(100);
                    relayClient.StateLog = state => Log(state);
                }
                // Pipe name and last error ride the fleet status doc.
                BradetroFleetStatus.RelayConnected = () => relayClient?.IsConnected;
                // The state name is lower-cased; for example, a state named Connected on pipe P
                // with no error gives "connected pipe 'P'", and a last error is appended in
                // parentheses.
                BradetroFleetStatus.RelayDetail = () =>
                    relayClient is null
                        ? null
                        : $"{relayClient.State.ToString().ToLowerInvariant()} pipe '{relayClient.PipeName}'" + (relayClient.LastError is null ? "" : $" (last error: {relayClient.LastError})");
                bus.Breadcrumb = msg => Log(msg);
            }
            try
            {
                // The navigator's mover is shared: one hold-W owner; the route
                // navigator stands down while Bradetro travel is active.
                VALNOTRA.Bradetro.Nav.IMovementController sharedMover = Runtime.Bradetro?.Navigator?.Mover;
                // With no Bradetro, navigator or mover, Mover and NavBusy stay unset on the
                // extension.
                if (sharedMover != null)
                {
                    add.Mover = sharedMover;
                    // Null-safe: with no Bradetro or navigator this reports not busy.
                    add.NavBusy = () => Runtime.Bradetro?.Navigator?.HasActiveTravel == true;
                    Log("ADD U1Nav mover: SHARED Bradetro navigator mover (single hold-W owner; yields while Bradetro travel active)");
                }
                else
                {
                    Log("ADD U1Nav mover: no shared Bradetro mover available - U1Nav uses its own mover (no competing mover present)");
                }
            }
            catch (Exception movEx)
            {
                Log("ADD shared-mover wiring failed (non-fatal): " + movEx.Message);
            }

            try
            {
                // Mouse-over source for the map overlay's hover popup.
                add.MapOverlayMouseSource = () =>
                {
                    // With no input service or no overlay cursor, the hover source yields null.
                    if (Runtime.Input != null && Runtime.Input.TryGetOverlayCursor(out int mx, out int my))
                        return new YS.Overlay.Map.ScreenPoint(mx, my);
                    return null;
                };
            }
            catch (Exception mouseEx)
            {
                Log("ADD map mouse-source wiring failed (non-fatal): " + mouseEx.Message);
            }

            // Initialize runs after the sources above are assigned; it is not guarded, so if it
            // throws the exception leaves this method and Runtime.ScriptCompat is not set.
            add.Initialize();
            Runtime.ScriptCompat = add;

            // The walk executor swap needs the variable to be exactly "1" (ordinal compare); any
            // other value or an unset variable keeps the default executor.
            if (add.Nav != null && string.Equals(Environment.GetEnvironmentVariable("YS_U1NAV_BRADETRO_WALK"), "1", StringComparison.Ordinal))
            {
                add.Nav.UseBradetroWalkExecutor = true;
                // Each plan is started on the thread pool and its task discarded, so the caller is
                // not blocked and exceptions from the work are not observed here.
                add.Nav.BradetroExecPlanRunner = work => { _ = System.Threading.Tasks.Task.Run(work); };
                Log("ADD U1Nav walk executor: BRADETRO navigator engine (YS_U1NAV_BRADETRO_WALK=1; #565 convergence gate ON)");
            }

            // Runs after Initialize, so the seams see whatever Types, Nav, Camp and MapOverlay
            // hold at that point.
            WireScriptCompatLiveSeams(add, gameData);

            // This block ends with a return, so the self-only log at the bottom is reached only
            // when no relay branch ran.
            if (_squadRelay != null)
            {
                // Re-sync the moment the host connects, so a host that comes up
                // after this instance does not leave the row stale.
                if (relayClient != null)
                {
                    // The Connected handler is attached before Start, so a connection made as soon
                    // as Start runs still triggers a resync.
                    relayClient.Connected += () => { try { add.ResyncSquadRelay(); } catch { } };
                }
                _squadRelay.Start();
                if (add.SquadRelay != null)
                {
                    // SquadRelay is read after Start; its log is routed only when it exists.
                    add.SquadRelay.Log = msg => Log(msg);
                }
                FleetClientReporter fleetReporter = null;
                FleetEffectPublisher fleetEffects = null;
                try
                {
                    // The reporter and effect publisher are built only when Bradetro exposes a
                    // FleetPrimary; otherwise both stay null and the render pump skips them
                    // through its null checks.
                    FleetPrimary primary = Runtime.Bradetro?.FleetPrimary;
                    if (primary != null)
                    {
                        fleetReporter = new FleetClientReporter(
                            Runtime.Bradetro.Relay,
                            primary,
                            () => Runtime.Bradetro?.Sessions?.SelfName,
                            () => { try { return gameData?.GetCharacter()?.Name; } catch { return null; } },
                            () => relayClient?.LastError,
                            null,
                            () =>
                            {
                                HudSnapshot snap = _hudSnapSource?.Get();
                                FleetVitals vitals = new FleetVitals();
                                // A null monitor gives an empty string; if reading it throws,
                                // Doing keeps its default.
                                try { vitals.Doing = _fleetIcMonitor?.RunWord ?? ""; } catch { }
                                // Without a snapshot or a character, only Doing is filled.
                                if (snap == null || !snap.HasCharacter) return vitals;
                                vitals.Class = snap.Class ?? "";
                                vitals.Level = snap.Level;
                                vitals.Zone = snap.Zone ?? "";
                                // Health is -1 only when both HpMax and HpPct are zero or below;
                                // otherwise HpPct is clamped to 0..100, e.g. 130 gives 100, and
                                // HpMax 0 with HpPct 40 still gives 40.
                                vitals.HealthPercent = snap.HpMax <= 0 && snap.HpPct <= 0 ? -1 : Math.Max(0, Math.Min(100, snap.HpPct));
                                // Power is -1 whenever PowerMax is zero or below, whatever
                                // PowerPct says.
                                vitals.PowerPercent = snap.PowerMax > 0 ? Math.Max(0, Math.Min(100, snap.PowerPct)) : -1;
                                vitals.InCombat = snap.InCombat;
                                vitals.Dead = snap.Dead;
                                return vitals;
                            });
                        fleetReporter.Start();
                        try
                        {
                            // Both shared boards start on Bradetro's relay before the publisher is
                            // built; CureClaimBoard's Self is assigned before its Start.
                            FleetEffectBoard.Shared.Start(Runtime.Bradetro.Relay);
                            CureClaimBoard.Shared.Self = () => { try { return gameData?.GetCharacter()?.Name; } catch { return null; } };
                            CureClaimBoard.Shared.Start(Runtime.Bradetro.Relay);
                            fleetEffects = new FleetEffectPublisher(
                                Runtime.Bradetro.Relay,
                                () => { try { return gameData?.GetCharacter()?.Name; } catch { return null; } },
                                () =>
                                {
                                    var effects = new System.Collections.Generic.List<FleetEffect>();
                                    // The info provider is optional; when the game data does not
                                    // implement it, every effect gets Uses -1.
                                    IEQ2EffectInfoProvider infoProvider = gameData as IEQ2EffectInfoProvider;
                                    foreach (EQ2EffectData effect in gameData?.GetBeneficialEffects() ?? Array.Empty<EQ2EffectData>())
                                    {
                                        // Null or unnamed effects are skipped.
                                        if (effect == null || string.IsNullOrEmpty(effect.Name)) continue;
                                        int uses = -1;
                                        try
                                        {
                                            EQ2EffectInfoData info = infoProvider != null ? infoProvider.GetEffectInfo(effect.ID) : null;
                                            // Uses stays -1 unless info reports a positive count;
                                            // a failed lookup also leaves -1.
                                            if (info != null && info.UsesRemaining > 0) uses = info.UsesRemaining;
                                        }
                                        catch { }
                                        // A duration of zero or less is sent as -1 seconds; e.g. 0
                                        // gives -1, while 12.5 stays 12.5.
                                        effects.Add(new FleetEffect { Name = effect.Name, Seconds = effect.Duration > 0f ? effect.Duration : -1f, Uses = uses });
                                    }
                                    return effects;
                                },
                                null);
                        }
                        catch (Exception feEx)
                        {
                            Log("fleet effect board wire failed (non-fatal): " + feEx.Message);
                        }
                        if (relayClient != null)
                        {
                            // This handler runs alongside the resync handler above, so each
                            // connect both resyncs and notifies the reporter.
                            relayClient.Connected += () => { try { fleetReporter.NoteConnected(); } catch { } };
                        }
                    }
                }
                catch (Exception fpEx)
                {
                    Log("fleet primary channel wire failed (non-fatal): " + fpEx.Message);
                }
                // Called whether or not the fleet primary wiring above succeeded.
                WireBroadcastPause();
                // The frame and fault counters are locals captured by the render closure, so they
                // persist across frames for this one registration.
                int fleetPumpFrame = 0;
                // One diagnostic per fault run, not per throw: every 256th
                // occurrence still logs.
                long fleetPumpFaults = 0;
                if (Runtime.Overlay != null)
                {
                    Runtime.Overlay.OnRender += _ =>
                    {
                        // Pumps run on one frame in 64: the counter's low six bits must be zero
                        // before it increments, e.g. frames 0, 64 and 128.
                        if ((fleetPumpFrame++ & 63) != 0) return;
                        try
                        {
                            add.PumpSquadRelay();
                            fleetReporter?.Pump();
                            fleetEffects?.Pump();
                        }
                        catch (Exception ex)
                        {
                            long fc = ++fleetPumpFaults;
                            // Logs the 1st fault and then each multiple of 256, e.g. counts 1, 256
                            // and 512; the count never resets.
                            if (fc != 1 && (fc & 255) != 0) return;
                            try
                            {
                                Log($"[fleet] squad relay pump threw (total={fc}): {ex.GetType().Name}: {ex.Message}");
                            }
                            catch { }
                        }
                    };
                }
                // Returning here skips the self-only log below.
                Log($"ADD extension initialized (fleet relay: client -> pipe '{fleetPipe}' [{fleetPipeSource}], self='{add.SquadSelfName}'; dials in the background until a host answers)");
                return;
            }
            // Reached when no pipe name was resolved; the raw variable is logged as read.
            Log($"ADD extension initialized (fleet relay: off; self-only - YS_FLEET_RELAY_PIPE='{fleetPipeRaw}' turns it off; unset it to dial 'YSFleetRelay')");
        }

        // The live seams, split out of WireScriptCompat so that method's stack
        // frame stays small. NoInlining keeps these closures out of that frame.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void WireScriptCompatLiveSeams(YS.ScriptCompat.LegacyScriptCompatExtension add, YS.EQ2.Data.IGameDataProvider gameData)
        {
            // live is true only for the memory-backed provider; the nav tick, map position pump,
            // travel map and actor avoidance below all require it.
            bool live = gameData is YS.EQ2.Memory.MemoryGameDataProvider;

            // Native command host (u1follow/u1tank/u1heal/u1nav walk/u1rts) against
            // THIS process's state; vendor script files run on the shared
            // ScriptScheduler.
            try
            {
                // Arguments in order: echo to the log with an error prefix, run a command line
                // through the API, start a script, end a script, zone name (short name preferred),
                // and character position (null on failure).
                add.CommandHost = new YS.ScriptCompat.Commands.LiveCommandHost(
                    add,
                    (text, kind) => Log((kind == YS.ScriptCompat.Commands.EchoKind.Error ? "[u1] ERROR " : "[u1] ") + text),
                    line => Runtime.Api?.Commands.ExecuteCommand(line),
                    (name, parameters) =>
                    {
                        var sched = Runtime.ScriptScheduler;
                        // Returns false without starting anything when there is no scheduler or
                        // its resolver does not find the name; otherwise it queues the start and
                        // returns true before the script runs.
                        if (sched == null || sched.ScriptResolver?.Invoke(name) == null) return false;
                        // Parameters are split on spaces and tabs with empty entries dropped, e.g.
                        // "a  b\tc" gives a, b, c; null gives no arguments.
                        string[] argv = (parameters ?? "").Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                        {
                            // RunFile and EndScript both take _schedLock, so scheduler calls from
                            // these pool threads do not overlap.
                            try { lock (PayloadEntry._schedLock) sched.RunFile(name, argv); }
                            catch (Exception ex) { Log("[u1] start '" + name + "' failed: " + ex.Message); }
                        });
                        return true;
                    },
                    name =>
                    {
                        // Deferred like RunFile: the end must not synchronously touch
                        // scheduler state on the caller's thread.
                        var sched = Runtime.ScriptScheduler;
                        // Without a scheduler, the end request is dropped.
                        if (sched == null) return;
                        System.Threading.ThreadPool.QueueUserWorkItem(_ => { try { lock (PayloadEntry._schedLock) sched.EndScript(name); } catch { } });
                    },
                    () => { try { var z = gameData?.GetZone(); return string.IsNullOrEmpty(z?.ShortName) ? z?.Name : z.ShortName; } catch { return null; } },
                    () => { try { var c = gameData?.GetCharacter(); return c != null ? new YS.Nav.Point3(c.X, c.Y, c.Z) : (YS.Nav.Point3?)null; } catch { return null; } });
                Log("ADD command host attached (u1follow/u1tank/u1heal/u1nav walk/u1rts live; vendor scripts resolve via the script path)");
            }
            catch (Exception chEx)
            {
                Log("ADD command host wiring failed (non-fatal): " + chEx.Message);
            }

            // u1nav bridges: CPos* always, Rts* when a sampler exists.
            try
            {
                // Bridges are wired only if a "u1nav" type is registered; Rts members need the
                // sampler, which is missing if its wiring failed earlier.
                if (add.Types.TryGetValue("u1nav", out YS.ScriptCompat.Types.CompatTypeEntry navType))
                {
                    new YS.ScriptCompat.Nav.CPosBridge().Wire(navType);
                    if (add.RtsSampler != null) YS.ScriptCompat.Rts.RtsNavMemberWiring.Wire(navType, add.RtsSampler);
                    Log("ADD u1nav bridges wired (CPos*" + (add.RtsSampler != null ? ", Rts*" : "") + ")");
                }
            }
            catch (Exception bridgeEx)
            {
                Log("ADD u1nav bridge wiring failed (non-fatal): " + bridgeEx.Message);
            }

            // Camp wipe on zoning, so post-zone recall never acts on a stale
            // old-zone record.
            try
            {
                VALNOTRA.API.Events.ScriptEvents events = Runtime.Api?.Events;
                if (events != null)
                {
                    // The event is registered before the target is attached; each finished zoning
                    // clears all camp records, and errors there are ignored.
                    events.RegisterEvent("EQ2_FinishedZoning");
                    events.AttachEventTarget("EQ2_FinishedZoning", (_, _) => { try { add.Camp?.ClearAll(); } catch { } });
                }
            }
            catch (Exception zeEx)
            {
                Log("ADD camp zoning wipe wiring failed (non-fatal): " + zeEx.Message);
            }

            // Map overlay: Bradetro's panel/verbs and the ${MegaMap} TLO drive the
            // SAME controller.
            try
            {
                if (add.MapOverlay != null)
                {
                    // Bradetro receives the same controller instance, and the panel feed reads its
                    // StatusJson on demand.
                    if (Runtime.Bradetro != null) Runtime.Bradetro.MapOverlay = add.MapOverlay;
                    YS.Overlay.Map.MapOverlayController mapCtl = add.MapOverlay;
                    PayloadEntry._mapOverlayPanelFeed = new VALNOTRA.Bradetro.Pulse.MapOverlayPanelFeed(() => mapCtl.StatusJson());
                    Log("Map overlay wired to Bradetro (`bradetro map` panel + verbs; TLO ${MegaMap} shares the controller)");
                }
            }
            catch (Exception mapWireEx)
            {
                Log("Map overlay Bradetro wiring failed (non-fatal): " + mapWireEx.Message);
            }

            // Everything below needs the render hook; without it the method ends here, keeping the
            // command host, bridges, zoning and map wiring above.
            if (Runtime.Overlay == null)
            {
                Log("ADD pumps: no overlay/Present hook - U1Nav tick + map overlay render not wired");
                return;
            }
            try
            {
                // U1Nav runs its walk on a throttled tick inside the Present hook,
                // only with a live memory reader.
                if (live && add.Nav != null)
                {
                    // ~10 Hz is plenty for travel.
                    long navTickMs = 100;
                    // The stopwatch and next-tick value live in the closure; ShouldPump decides
                    // from elapsed time, the next-tick value and the 100 ms interval, so ticking
                    // follows time rather than frame rate.
                    var navTickClock = System.Diagnostics.Stopwatch.StartNew();
                    long navNextTickMs = 0;
                    Runtime.Overlay.OnRender += _ =>
                    {
                        try
                        {
                            if (HarvestPumpThrottle.ShouldPump(navTickClock.ElapsedMilliseconds, ref navNextTickMs, navTickMs))
                            {
                                // Exceptions from Tick are swallowed, so a nav fault never breaks
                                // the render hook.
                                add.Nav.Tick();
                            }
                        }
                        catch { }
                    };
                    Log("ADD U1Nav tick wired to Present hook (~10 Hz; live reader)");
                }
                else
                {
                    Log("ADD U1Nav tick: not wired (no live memory reader - mock/headless)");
                }
            }
            catch (Exception navTickEx)
            {
                Log("ADD U1Nav tick wiring failed (non-fatal): " + navTickEx.Message);
            }
            try
            {
                // Map positions are snapshotted off the Present hook on their own
                // ~10 Hz pump, live reader only.
                if (live && add.MapOverlay != null && PayloadEntry._mapPositionPump == null)
                {
                    // The null check on _mapPositionPump keeps a second pump from starting if this
                    // runs again; the pump gets a 100 ms period, and the engine is switched to
                    // snapshot positions.
                    YS.Overlay.Map.MapOverlayEngine eng = add.MapOverlay.Engine;
                    PayloadEntry._mapPositionPump = new YS.Overlay.Map.BradetroMapPositionPump(eng, 100);
                    eng.SnapshotPositions = true;
                    PayloadEntry._mapPositionPump.Start();
                    Log("Map overlay positions: off-Present snapshot pump started (~10 Hz while attached)");
                }
                // Bradetro Travel map feed, wired once the memory reader exists.
                if (live)
                {
                    try
                    {
                        // Has its own try, so a travel-map failure does not stop the map render
                        // registration below.
                        WireTravelMap(add, gameData);
                    }
                    catch (Exception ttEx)
                    {
                        Log("Bradetro Travel map feed wiring failed (non-fatal): " + ttEx.Message);
                    }
                }
                // Render is registered whenever an overlay exists, even without a live reader;
                // FrameTimed wraps it under the "mapoverlay.render" label, and failures are
                // swallowed.
                Runtime.Overlay.OnRender += r =>
                {
                    try
                    {
                        FrameTimed("mapoverlay.render", () => add.RenderMapOverlay(r));
                    }
                    catch { }
                };
                Log("Map overlay render wired to Present hook (draws after ${MegaMap}:Attach / bradetro map attach)");
            }
            catch (Exception mapEx)
            {
                Log("Map overlay render wiring failed (non-fatal): " + mapEx.Message);
            }

            try
            {
                // Direct-leg actor avoidance for the navigator, live reader only.
                VALNOTRA.Bradetro.Nav.BradetroNavigator navCtl = Runtime.Bradetro?.Navigator;
                if (live && navCtl != null)
                {
                    // Avoidance is on unless YS_NAV_AVOID is exactly "0"; an unset variable or any
                    // other value enables it.
                    bool avoidOn = System.Environment.GetEnvironmentVariable("YS_NAV_AVOID") != "0";
                    navCtl.DirectLegSteer = new YS.ScriptCompat.Nav.ActorAvoidanceSteer(gameData) { Enabled = avoidOn };
                    Log($"ADD direct-leg actor avoidance wired (ObstacleAvoidance <- GetAllActors; direct leg only; enabled={avoidOn}, YS_NAV_AVOID=0 to disable)");
                }
                else
                {
                    Log("ADD direct-leg actor avoidance: not wired (no live reader / navigator)");
                }
            }
            catch (Exception avEx)
            {
                Log("ADD direct-leg actor avoidance wiring failed (non-fatal): " + avEx.Message);
            }
        }
    }
}
