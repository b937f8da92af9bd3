// Stand-in for the remote-link relay web service (outside host): see Relay.cs.
// Usage: dotnet run --project stubs/RelayServer [-- <port> | --urls http://127.0.0.1:<port>]
using VALNOTRA.Stubs.RelayServer;

var app = Relay.Build(args);
await app.StartAsync();
Console.WriteLine("relay listening on " + string.Join(", ", app.Urls) + " (set YS_REMOTE_LINK_RELAY=" + Relay.WsUrl(app) + ")");
await app.WaitForShutdownAsync();
