using System.IO.Pipes;
using System.Text;
using VALNOTRA.Control;

namespace VALNOTRA.Desktop.Services;

/// <summary>The production <see cref="ISessionControl"/>: one client's control pipe
/// (<see cref="ControlPipe.ForPid"/>), one request per call over VALNOTRA.Control's <see cref="ControlClient"/>.</summary>
public sealed class ControlClientAdapter : ISessionControl
{
    private const int ConnectMs = 1000;
    private const int ResponseMs = 5000;
    private readonly string _pipe;
    private readonly ControlClient _client;

    private ControlClientAdapter(int pid)
    {
        _pipe = ControlPipe.ForPid(pid);
        _client = new ControlClient(_pipe, ResponseMs) { ExpectedServerPid = pid };
    }

    public static ISessionControl ForPid(int pid) => new ControlClientAdapter(pid);

    public ControlResponse Status() => _client.Status(ConnectMs);
    public ControlResponse Exec(string command) => _client.Exec(command, ConnectMs);
    public ControlResponse EnableCombatLog() => Send(new ControlRequest(ControlOpcodes.EnableCombatLog));
    public ControlResponse Relay(string target, string command) => Send(new ControlRequest(ControlOpcodes.Relay, target, command));
    public ControlResponse RunScript(string name) => Send(new ControlRequest(ControlOpcodes.RunScript, name));
    public ControlResponse Press(string key, string mode) => Send(new ControlRequest(ControlOpcodes.Press, key, mode));
    public ControlResponse Send(ControlRequest request) => _client.Send(request, ConnectMs);

    /// <summary>LOGIN2 round trip: request line, wait for the server's "ready", then the secret block,
    /// then the verdict. The server closes the connection after it.</summary>
    public ControlResponse Login(string account, string password)
    {
        // A connection the single-instance server drops before "ready" (it was busy) is retried
        // until the connect time is spent; once the secret block is written nothing is retried.
        long deadline = Environment.TickCount64 + 3 * ConnectMs;
        bool secretSent = false;
        while (true)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", _pipe, PipeDirection.InOut, PipeOptions.Asynchronous);
                pipe.Connect(ConnectMs);
                var line = Encoding.UTF8.GetBytes(ControlProtocol.EncodeRequest(new ControlRequest(ControlOpcodes.Login2)) + "\n");
                pipe.Write(line, 0, line.Length);
                pipe.Flush();
                var ready = ReadReply(pipe);
                if (ready is null && Environment.TickCount64 < deadline) { Thread.Sleep(50); continue; }
                if (ready is null) return ControlResponse.Fail("LOGIN2: control connection closed");
                if (!ready.Ok || ready.Field(0) != ControlSecretBlock.ReadyReply) return ready.Ok ? ControlResponse.Fail("LOGIN2: no ready") : ready;
                secretSent = true;
                ControlSecretBlock.WritePinned(account, password, (b, n) => pipe.Write(b, 0, n));
                pipe.Flush();
                return ReadReply(pipe) ?? ControlResponse.Fail("LOGIN2: control connection closed");
            }
            catch (IOException) when (!secretSent && Environment.TickCount64 < deadline) { Thread.Sleep(50); }
            catch (Exception ex) when (ex is IOException or TimeoutException or ArgumentException or InvalidOperationException)
            {
                return ControlResponse.Fail("LOGIN2: " + ex.Message);
            }
        }
    }

    /// <summary>One reply line; null when the connection closes or resets before a full line.</summary>
    private static ControlResponse? ReadReply(Stream s)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            int n;
            try
            {
                var read = s.ReadAsync(one, 0, 1);
                if (!read.Wait(ResponseMs)) return ControlResponse.Fail("no reply within " + ResponseMs + " ms");
                n = read.Result;
            }
            catch (AggregateException) { return null; }
            if (n == 0) return null;
            if (one[0] == (byte)'\n') break;
            bytes.Add(one[0]);
        }
        try { return ControlProtocol.DecodeResponse(Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r')); }
        catch (FormatException ex) { return ControlResponse.Fail("bad reply: " + ex.Message); }
    }
}
