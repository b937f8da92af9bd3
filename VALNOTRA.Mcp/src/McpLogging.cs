/*
 * Configure adds a console provider whose stderr threshold is Trace, which is the lowest level, so
 * messages at every level go to stderr. It then calls ApplyFilters, which is public so a builder
 * that already has its providers can take only the level rules.
 */
using Microsoft.Extensions.Logging;

namespace VALNOTRA.Mcp;

/// <summary>All logging goes to stderr; stdout carries the JSON-RPC channel.</summary>
public static class McpLogging
{
    public static void Configure(ILoggingBuilder b)
    {
        b.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
        ApplyFilters(b);
    }

    public static void ApplyFilters(ILoggingBuilder b)
    {
        b.SetMinimumLevel(LogLevel.Information);
        b.AddFilter("ModelContextProtocol", LogLevel.Warning);
        b.AddFilter("Microsoft", LogLevel.Warning);
        // Category filters override the Information minimum for their prefixes, so SDK and
        // framework logs below Warning are dropped.
        b.AddFilter("VALNOTRA.Mcp", LogLevel.Information);
    }
}
