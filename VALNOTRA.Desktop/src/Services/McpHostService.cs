using Microsoft.Extensions.Logging;
using VALNOTRA.Mcp;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Owns the lifetime of the in-app MCP automation pipe (<see cref="InProcessMcpHost"/>).
/// Construct once, call <see cref="ApplyFromSettings"/> after settings load and whenever the
/// toggle changes. Idempotent; start/stop never throws into the UI.
/// </summary>
public sealed class McpHostService
{
    readonly AppSettings _settings;
    readonly ILoggerFactory _loggerFactory;
    readonly IGameProcessControl _procs;
    readonly SquadOps _ops;
    /// <summary>
    /// Guards _host for Start, Stop and the two read-only properties.
    /// </summary>
    readonly object _gate = new();
    InProcessMcpHost _host;

    public McpHostService(AppSettings settings, ILoggerFactory loggerFactory,
        IGameProcessControl procs, SquadOps ops)
    {
        _settings = settings;
        _loggerFactory = loggerFactory;
        _procs = procs;
        _ops = ops;
    }

    public bool IsRunning
    {
        get { lock (_gate) return _host?.IsRunning == true; }
    }

    public string? PipeName
    {
        get { lock (_gate) return _host?.PipeName; }
    }

    /// <summary>Start/stop strictly to match the persisted toggle. Safe to call repeatedly.</summary>
    public void ApplyFromSettings()
    {
        if (_settings.AutomationServerEnabled) Start();
        else Stop();
    }

    /// <summary>Starts the server if not already running. Non-fatal on failure.</summary>
    public void Start()
    {
        lock (_gate)
        {
            // A non-null _host means already started, so a repeated Start does nothing.
            if (_host != null) return;
            try
            {
                // Endpoint record written next to the app data.
                string endpointFile = DesktopPaths.DataFile("mcp-endpoint.json");
                var backend = new DesktopServicesBackend(_ops, new InAppClientStopper(_procs));
                // Created and started inside the lock, so concurrent Start calls can never build
                // two hosts.
                _host = new InProcessMcpHost(_loggerFactory, endpointFile, backend: backend);
                _host.Start();
                GameInstanceService.Log("[mcp] in-app automation server listening on loopback pipe " + _host.PipeName);
            }
            catch (Exception e)
            {
                // _host was already assigned when Start threw. Clearing it lets the next Start try
                // again.
                _host = null;
                GameInstanceService.Log("[mcp] in-app automation server start failed (non-fatal): " + e.Message);
            }
        }
    }

    /// <summary>Stops the server if running. Safe when not started.</summary>
    public void Stop()
    {
        InProcessMcpHost host;
        // _host is taken and cleared under the lock, but stopped outside it, so a slow shutdown
        // does not block IsRunning or Start. A Start during that window may open a new host while
        // the old one is still closing.
        lock (_gate)
        {
            host = _host;
            _host = null;
        }
        if (host == null) return;
        // StopAsync runs on a pool thread so blocking here does not deadlock a UI-thread caller.
        // The caller still waits until the stop finishes, and the log line is written even if the
        // stop failed.
        try { Task.Run(() => host.StopAsync()).GetAwaiter().GetResult(); } catch { /* best effort */ }
        GameInstanceService.Log("[mcp] in-app automation server stopped");
    }
}
