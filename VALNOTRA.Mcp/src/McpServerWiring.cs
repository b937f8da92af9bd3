using ModelContextProtocol.Server;
using VALNOTRA.Control;

namespace VALNOTRA.Mcp;

/// <summary>
/// Assembles the live MCP tool list from this executable's own build components: the observe
/// tools, the game tools (key, wait_for, chat_tail, ui_text), the QA tools, the UI and mouse
/// tools and the desktop settings tools.
/// </summary>
public static class McpServerWiring {
    /// <summary>
    /// ReleaseHeldInput lets go of keys held by both the game tools and the mouse tools.
    /// </summary>
    public sealed record Wired(IReadOnlyList<McpServerTool> Tools, Action ReleaseHeldInput);

    /// <summary>Build the complete tool set (the shapes live in YsMcpTools + ToolCatalog).
    /// Besides the tools it hands back a release-on-shutdown hook for the host's exit
    /// guarantee.</summary>
    public static Wired BuildTools(CallerInfo caller, Microsoft.Extensions.Logging.ILoggerFactory gateLogs, ILaunchBackend? backend = null) {
        IToolPolicy policy = new InternalToolPolicy(caller);
        var gate = new ToolGate(policy, caller, gateLogs.CreateLogger("VALNOTRA.Mcp"));
        var setup = QaConfig.FromEnvironment();
        var store = new QaSessionStore(setup.StateDir);
        // One directory is shared by every tool, so all of them resolve the same marked clients
        // and the same ownership.
        var directory = new ClientDirectory(OperatingSystem.IsWindows() ? new SystemGameWindowSource() : new TableGameWindowSource(), new SessionClients(store));
        // One control transport is shared by the observe, game, UI and mouse tools.
        var transport = new PipeControlTransport();
        var logs = new LogLocator();
        var tools = new YsMcpTools(directory, transport, logs, OperatingSystem.IsWindows() ? new PrintWindowCapture() : new StandInWindowCapture());
        var game = new GameTools(directory, transport, logs, OperatingSystem.IsWindows() ? new SystemWindowFacts() : new ProcWindowFacts());
        var qa = new QaTools(setup, store, directory, backend);
        var ui = new UiTools(directory, transport);
        var mouse = new MouseTools(directory, transport);
        var desktop = new DesktopTools(store, new DesktopAutomation());
        return new Wired(
            ToolCatalog.Build(tools, gate, policy, caller, game, qa, ui, mouse, desktop),
            () => { game.ReleaseAll(); mouse.ReleaseAll(); });              // reaped sessions must not leave a key down either
    }

    /// <summary>Server options advertising the given tools.</summary>
    public static ModelContextProtocol.Server.McpServerOptions Options(IReadOnlyList<ModelContextProtocol.Server.McpServerTool> tools) {
        var options = new ModelContextProtocol.Server.McpServerOptions {
            ServerInfo = new ModelContextProtocol.Protocol.Implementation { Name = "ys-mcp", Version = "1.0.0" },
        };
        // A fresh options object may have no tool collection yet; one is created and stored on the
        // options before the tools are added.
        var collection = options.ToolCollection ?? (options.ToolCollection = new ModelContextProtocol.Server.McpServerPrimitiveCollection<ModelContextProtocol.Server.McpServerTool>());
        foreach (var t in tools) collection.Add(t);
        return options;
    }
}
