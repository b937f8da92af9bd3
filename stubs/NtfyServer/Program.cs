// Stand-in for an ntfy server (ntfy.sh): accepts the JSON publish POST to its base address,
// checks an optional Bearer token, appends each message to <store>/ntfy.jsonl and prints it.
// dotnet run --project stubs/NtfyServer -- [--url http://127.0.0.1:5081] [--store DIR] [--token T]
using System.Text.Json;

var url = "http://127.0.0.1:5081";
var store = Path.Combine(Path.GetTempPath(), "ntfy-stand-in");
string? token = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--url") url = args[i + 1];
    else if (args[i] == "--store") store = args[i + 1];
    else if (args[i] == "--token") token = args[i + 1];
}
Directory.CreateDirectory(store);
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseUrls(url);
var app = builder.Build();
app.MapPost("/", async (HttpContext http) =>
{
    if (token != null && http.Request.Headers.Authorization.ToString() != "Bearer " + token)
        return Results.Json(new { code = 40101, http = 401, error = "unauthorized" }, statusCode: 401);
    string body;
    using (var r = new StreamReader(http.Request.Body)) body = await r.ReadToEndAsync();
    string topic;
    try
    {
        using var doc = JsonDocument.Parse(body);
        topic = doc.RootElement.GetProperty("topic").GetString() ?? "";
    }
    catch (Exception) { return Results.Json(new { code = 40001, http = 400, error = "invalid request body" }, statusCode: 400); }
    File.AppendAllText(Path.Combine(store, "ntfy.jsonl"), body.ReplaceLineEndings(" ") + "\n");
    Console.WriteLine("ntfy stand-in: " + body);
    return Results.Json(new { id = Guid.NewGuid().ToString("N")[..12], time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), @event = "message", topic });
});
Console.WriteLine($"ntfy stand-in on {url}, storing in {store}");
app.Run();
