// Stand-in for the game client (the EQ2 executable with the native loader inside it). It puts
// one character in world, lists its window in the stand-in window table with the title marker,
// loads VALNOTRA.Payload.dll and calls its entry as the native loader does, presents frames,
// writes a chat log, and types stdin lines into the game window. No game logic beyond that.
// The game-side relay (`relay <target> <command>`, `oc !c -<Verb> <who> [args]`) reaches the other
// running stand-in clients through a socket <window table>/<pid>.relay each one listens on.
//   GameClient <character> <server> [--payload <dir>]
using System.Globalization;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using VALNOTRA.DirectX;
using VALNOTRA.Stubs;
using YS.EQ2.Client;
using YS.EQ2.Data;
using YS.Overlay.Api;

if (args.Length < 2 || args[0].StartsWith("-") || args[1].StartsWith("-"))
{
    Console.Error.WriteLine("usage: GameClient <character> <server> [--payload <dir>]");
    return 2;
}
string character = args[0], server = args[1];
int at = Array.IndexOf(args, "--payload");
string payloadDir = Path.GetFullPath(at >= 0 && at + 1 < args.Length ? args[at + 1] : Path.Combine(AppContext.BaseDirectory, "payload"));
int pid = Environment.ProcessId;

lock (ClientState.Gate)
{
    ClientState.Me = new EQ2CharacterData { Name = character, Level = 50, CurrentHealth = 1000, MaxHealth = 1000, CurrentPower = 500, MaxPower = 500, X = 100, Y = 0, Z = -200 };
    ClientState.Zone = new Zone("Qeynos Harbor", "qeynos_harbor");
    foreach (var (n, x, z) in new[] { ("a harbor rat", 110f, -190f), ("Guard Tessis", 90f, -210f), ("a seagull", 130f, -230f) })
        ClientState.Actors.Add(new EQ2ActorData { Name = n, X = x, Z = z });
}

// Chat log where the game writes it: <install>/logs/<server>/eq2log_<character>.txt.
string chatLog = Path.Combine(AppContext.BaseDirectory, "logs", server, "eq2log_" + character + ".txt");
Directory.CreateDirectory(Path.GetDirectoryName(chatLog));
var chatGate = new object();
void Chat(string text)
{
    var now = DateTimeOffset.Now;
    lock (chatGate)
        File.AppendAllText(chatLog, $"({now.ToUnixTimeSeconds()})[{now.ToString("ddd MMM dd HH:mm:ss yyyy", CultureInfo.InvariantCulture)}] {text}\n");
    Console.WriteLine("[chat] " + text);
}

// The relay: each running client listens on its socket; a line "<from>\t<relay|oc>\t<text>" is run
// (relay, oc -RawCommand) or logged (other oc verbs).
string relaySocket = Path.Combine(WindowTable.Dir, pid + ".relay");
Directory.CreateDirectory(WindowTable.Dir);
File.Delete(relaySocket);
var relayListener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
relayListener.Bind(new UnixDomainSocketEndPoint(relaySocket));
relayListener.Listen(16);
void TypeLine(string line) { foreach (char c in line) ClientState.TypeChar(c); ClientState.TypeChar('\r'); }
new Thread(() =>
{
    while (true)
    {
        try
        {
            using var peer = relayListener.Accept();
            var p = (new StreamReader(new NetworkStream(peer)).ReadLine() ?? "").Split('\t', 3);
            if (p.Length < 3) continue;
            Chat($"[{p[1]}] from {p[0]}: {p[2]}");
            if (p[1] == "relay") TypeLine(p[2]);
            else if (p[2].Split(' ', 2) is [var verb, var raw] && verb.Equals("-RawCommand", StringComparison.OrdinalIgnoreCase)) TypeLine(raw);
        }
        catch (Exception) { }
    }
}) { IsBackground = true, Name = "relay" }.Start();

// Sends to the running clients <who> names: all, others (or "all other"), a character, or is<pid>;
// how many took it.
int Relay(string who, string kind, string text)
{
    int sent = 0;
    foreach (var file in Directory.GetFiles(WindowTable.Dir, "*.json"))
    {
        try
        {
            var row = System.Text.Json.JsonSerializer.Deserialize<WindowRow>(File.ReadAllText(file));
            string name = row.Title.Split("[YS:", 2) is [_, var m] ? m.Split('/')[0] : "";
            bool self = row.Pid == pid;
            if (!(who.Equals("all", StringComparison.OrdinalIgnoreCase) || (who.Equals("others", StringComparison.OrdinalIgnoreCase) || who.Equals("all other", StringComparison.OrdinalIgnoreCase)) && !self
                  || who.Equals(name, StringComparison.OrdinalIgnoreCase) || who.Equals("is" + row.Pid, StringComparison.OrdinalIgnoreCase))) continue;
            using var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            s.Connect(new UnixDomainSocketEndPoint(Path.Combine(WindowTable.Dir, row.Pid + ".relay")));
            s.Send(System.Text.Encoding.UTF8.GetBytes($"{character}\t{kind}\t{text}\n"));
            sent++;
        }
        catch (Exception) { }
    }
    return sent;
}

var quit = new CancellationTokenSource();
(float X, float Z)? walkTo = null;
ClientState.ConsoleOut = line => Console.WriteLine(line);
ClientState.GameCommand = line =>
{
    var t = (line ?? "").Trim().TrimStart('/');
    var verb = t.Split(' ', 2)[0].ToLowerInvariant();
    string rest = t.Length > verb.Length ? t[(verb.Length + 1)..].Trim() : "";
    switch (verb)
    {
        // Stands in for a click on a panel's button in the in-game UI: `ui open|close <page>`.
        case "ui" when rest.Split(' ', 2) is [var op, var page] && op.ToLowerInvariant() is "open" or "close":
            VALNOTRA.UI.UiPage.Click(page.Trim(), op.ToLowerInvariant() == "open");
            Console.WriteLine($"[game] ui: {op.ToLowerInvariant()} {page.Trim()}");
            return true;
        case "say": Chat($"You say, \"{rest}\""); return true;
        case "eq2execute": case "eq2ex": return ClientState.GameCommand(rest);
        case "log": Chat($"Logging to '{chatLog}' is now *ON*."); return true;
        // Stands in for a lost fight, so a run's wipe and its recovery can be tried.
        case "die": lock (ClientState.Gate) { ClientState.Me.IsDead = true; ClientState.Me.CurrentHealth = 0; } Chat("You have been killed."); return true;
        case "relay":
        {
            // relay <target> <command>; the target "all other" is two words.
            string who = rest.StartsWith("all other ", StringComparison.OrdinalIgnoreCase) ? "all other" : rest.Split(' ', 2)[0];
            string command = rest.Length > who.Length ? rest[who.Length..].Trim() : "";
            if (command.Length == 0 || Relay(who, "relay", command) == 0) { Chat($"relay: no session '{who}' took it"); return false; }
            return true;
        }
        case "oc":
        {
            // oc !c -<Verb> <who> [args]: the verb and its args go to whom <who> names.
            var w = rest.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length < 3 || !w[0].StartsWith('!') || !w[1].StartsWith('-')) { Chat("oc: usage oc !c -<Verb> <who> [args]"); return false; }
            if (Relay(w[2], "oc", w[1] + (w.Length > 3 ? " " + w[3] : "")) == 0) { Chat($"oc: no session '{w[2]}' took {w[1]}"); return false; }
            return true;
        }
        case "camp": case "quit": case "exit": Chat("You have been logged out."); quit.Cancel(); return true;
        default: Chat($"Unknown command: '{verb}'"); return false;
    }
};
ClientState.PressKey = (key, mode) => { Console.WriteLine($"[game] key {key} {mode}"); return true; };
ClientState.Mouse = (sub, a) => { Console.WriteLine($"[game] mouse {sub} {string.Join(' ', a)}"); return new[] { sub }; };
ClientState.MoveTo = (x, y, z) => { walkTo = float.IsNaN(x) ? null : (x, z); };
ClientState.Revive = () =>
{
    lock (ClientState.Gate)
    {
        if (!ClientState.Me.IsDead) return false;
        ClientState.Me.IsDead = false;
        ClientState.Me.CurrentHealth = ClientState.Me.MaxHealth;
    }
    Chat("You have been revived.");
    return true;
};
ClientState.Login = (account, password) => { Console.WriteLine($"[game] login submitted for account '{account}'"); return account.Length > 0; };

// The window, as the OS window list shows it; the marker names character and server.
string title = $"EverQuest II [YS:{character}/{server}]";
WindowTable.Put(new WindowRow(pid, pid, title, 0, 0, 1280, 720));
Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Cancel(); };
using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; quit.Cancel(); });
Chat($"You have entered {ClientState.Zone.Name}.");
Console.WriteLine($"[game] {title} pid {pid}; chat log {chatLog}");

// The native loader: load the payload and call its entry with the payload folder (UTF-16).
var entry = Assembly.LoadFrom(Path.Combine(payloadDir, "VALNOTRA.Payload.dll"))
    .GetType("VALNOTRA.Payload.PayloadEntry", throwOnError: true)
    .GetMethod("Entry", BindingFlags.Public | BindingFlags.Static);
IntPtr arg = Marshal.StringToHGlobalUni(payloadDir);
try { Console.WriteLine($"[game] payload entry returned {entry.Invoke(null, new object[] { arg, payloadDir.Length * 2 })}"); }
finally { Marshal.FreeHGlobal(arg); }

// Console lines are typed into the game window, one character at a time, then Enter.
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
    {
        foreach (char c in line) ClientState.TypeChar(c);
        ClientState.TypeChar('\r');
    }
}) { IsBackground = true, Name = "stdin" }.Start();

// Render loop: about 30 frames a second; the character walks toward a MOVETO point.
var frame = new Frame();
while (!quit.IsCancellationRequested)
{
    if (walkTo is { } w)
    {
        lock (ClientState.Gate)
        {
            var me = ClientState.Me;
            float dx = w.X - me.X, dz = w.Z - me.Z, d = MathF.Sqrt(dx * dx + dz * dz), step = 7f / 30f;
            if (d <= step) { me.X = w.X; me.Z = w.Z; walkTo = null; }
            else { me.X += dx / d * step; me.Z += dz / d * step; }
        }
    }
    DirectXHookManager.Instance.Present(frame);
    quit.Token.WaitHandle.WaitOne(33);
}
WindowTable.Remove(pid);
try { File.Delete(relaySocket); } catch { }
return 0;

sealed class Frame : IOverlayRenderer
{
    public int ViewportWidth => 1280;
    public int ViewportHeight => 720;
}
