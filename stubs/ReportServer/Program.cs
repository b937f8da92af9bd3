// Stand-in for the outside report host: runs ReportStandIn until Ctrl+C.
// dotnet run --project stubs/ReportServer -- [--url http://127.0.0.1:5080] [--store DIR] [--max-bytes N] [--per-minute N]
using VALNOTRA.Stubs.ReportServer;

var o = new ReportStandInOptions { Url = "http://127.0.0.1:5080" };
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--url": o.Url = args[i + 1]; break;
        case "--store": o.StoreDir = args[i + 1]; break;
        case "--max-bytes": o.MaxBundleBytes = long.Parse(args[i + 1]); break;
        case "--per-minute": o.ReportsPerMinute = int.Parse(args[i + 1]); break;
    }
}
var app = await ReportStandIn.StartAsync(o);
Console.WriteLine($"report stand-in on {ReportStandIn.Address(app)}, storing in {o.StoreDir}");
await app.WaitForShutdownAsync();
