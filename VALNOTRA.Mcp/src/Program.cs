/*
 * Main either hands off to bridge mode, or builds a generic host that serves the tools from
 * McpServerWiring as an MCP server over stdio. In the stdio case it releases held input when the
 * process exits, when the host stops, and after the host returns.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VALNOTRA.Mcp;

public static class Program
{
    public static async Task Main(string[] args)
    {
        // Attach host: runs the bridge mode instead of its own stdio server.
        if (BridgeMode.IsAttach(args))
        {
            await BridgeMode.RunAsync(args);
            return;
        }

        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            // Do not let the SDK write anything to stdout (it owns the JSON-RPC channel there).
            DisableDefaults = true,
        });
        builder.Logging.ClearProviders();
        McpLogging.Configure(builder.Logging);

        // This separate logger factory, with the same stderr setup, serves the tool gate because
        // the tools are built before the host exists. It is disposed when Main returns.
        using var gateLogs = LoggerFactory.Create(McpLogging.Configure);
        var wired = McpServerWiring.BuildTools(CallerInfo.LocalStdio, gateLogs, null);

        builder.Services
            .AddMcpServer(o => o.ServerInfo = new() { Name = "ys-mcp", Version = "1.0.0" })
            .WithStdioServerTransport()
            .WithTools(wired.Tools);

        // Three hooks call ReleaseHeldInput, so it can run more than once during a single
        // shutdown.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => wired.ReleaseHeldInput();

        var host = builder.Build();
        var lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
        lifetime.ApplicationStopping.Register(() => wired.ReleaseHeldInput());

        try
        {
            await host.RunAsync();
        }
        finally
        {
            wired.ReleaseHeldInput();
        }
    }
}
