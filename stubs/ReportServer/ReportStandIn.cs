// Stand-in for the outside report host (report.example): POST /v1/report (multipart meta + bundle)
// and POST /installs/checkin. Loopback only; everything it receives is stored under its folder so a
// run can be checked afterwards.
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace VALNOTRA.Stubs.ReportServer;

public sealed class ReportStandInOptions
{
    /// <summary>Listen address; port 0 picks a free port.</summary>
    public string Url { get; set; } = "http://127.0.0.1:0";
    /// <summary>Where reports/ and checkins.jsonl go.</summary>
    public string StoreDir { get; set; } = Path.Combine(Path.GetTempPath(), "report-stand-in");
    /// <summary>Bundles larger than this get 413 {"error":"too-large"}.</summary>
    public long MaxBundleBytes { get; set; } = 20 * 1024 * 1024;
    /// <summary>More reports than this within a minute get 429 {"error":"rate-limit"} with Retry-After.</summary>
    public int ReportsPerMinute { get; set; } = 30;
    /// <summary>While this file exists in StoreDir, reports get 503 {"error":"maintenance"}.</summary>
    public const string OffSwitchFile = "reports-off";
}

public static class ReportStandIn
{
    /// <summary>Starts the server; the returned app's bound address is in <see cref="Address"/>.</summary>
    public static async Task<WebApplication> StartAsync(ReportStandInOptions o)
    {
        Directory.CreateDirectory(o.StoreDir);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(o.Url);
        builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
        var app = builder.Build();
        var recent = new Queue<DateTime>();
        var gate = new object();

        app.MapPost("/v1/report", async (HttpContext http) =>
        {
            if (File.Exists(Path.Combine(o.StoreDir, ReportStandInOptions.OffSwitchFile)))
                return Results.Json(new { error = "maintenance" }, statusCode: 503);
            lock (gate)
            {
                var now = DateTime.UtcNow;
                while (recent.Count > 0 && now - recent.Peek() > TimeSpan.FromMinutes(1)) recent.Dequeue();
                if (recent.Count >= o.ReportsPerMinute)
                {
                    http.Response.Headers.RetryAfter = "60";
                    return Results.Json(new { error = "rate-limit" }, statusCode: 429);
                }
                recent.Enqueue(now);
            }
            if (!http.Request.HasFormContentType) return Results.Json(new { error = "bad-request" }, statusCode: 400);
            var form = await http.Request.ReadFormAsync(http.RequestAborted);
            var meta = form["meta"].ToString();
            var bundle = form.Files.GetFile("bundle");
            if (meta.Length == 0 || bundle == null) return Results.Json(new { error = "bad-request" }, statusCode: 400);
            if (bundle.Length > o.MaxBundleBytes) return Results.Json(new { error = "too-large" }, statusCode: 413);
            try { using var _ = JsonDocument.Parse(meta); }
            catch (JsonException) { return Results.Json(new { error = "bad-meta" }, statusCode: 400); }

            var code = "R-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            var dir = Path.Combine(o.StoreDir, "reports", code);
            Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(Path.Combine(dir, "meta.json"), meta);
            await using (var f = File.Create(Path.Combine(dir, "bundle.zip")))
                await bundle.CopyToAsync(f);
            return Results.Json(new { code });
        });

        app.MapPost("/installs/checkin", async (HttpContext http) =>
        {
            string body;
            using (var r = new StreamReader(http.Request.Body)) body = await r.ReadToEndAsync();
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("installId", out var id) || id.ValueKind != JsonValueKind.String)
                    return Results.Json(new { error = "bad-request" }, statusCode: 400);
            }
            catch (JsonException) { return Results.Json(new { error = "bad-request" }, statusCode: 400); }
            lock (gate) File.AppendAllText(Path.Combine(o.StoreDir, "checkins.jsonl"), body.ReplaceLineEndings(" ") + "\n");
            return Results.Ok();
        });

        await app.StartAsync();
        return app;
    }

    /// <summary>The first bound address, e.g. http://127.0.0.1:41234.</summary>
    public static string Address(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
}
