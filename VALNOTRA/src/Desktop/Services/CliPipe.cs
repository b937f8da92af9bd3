/*
 * Sends one command from a second process to a running instance over a per-user named pipe and
 * returns that instance's text reply. The client writes one line of "verb number, tab, operand,
 * newline" and then reads until the server closes the pipe. The server loop accepts each
 * connection and hands it to a background task, which parses the line, awaits the handler and
 * writes the Format text back before disposing the pipe. Both sides must use the same pipe name,
 * which defaults to PipeName.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VALNOTRA.Desktop.Services;

public static class CliPipe
{
    /// <summary>
    /// Only letters and digits of the user name are kept, so "a.b-1" gives
    /// "VALNOTRA.Desktop.Cmd.ab1".
    /// </summary>
    public static string PipeName(string? user = null)
        => "VALNOTRA.Desktop.Cmd." + new string(((user ?? Environment.UserName) ?? "").Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// A null result means the connect timed out after 800 ms, the pipe failed, or the 1,200,000 ms
    /// limit on the write and read was reached.
    /// </summary>
    public static async Task<string?> TrySendAsync(CliCommand c, string? pipe = null, int connectMs = 800, int timeoutMs = 1_200_000)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipe ?? PipeName(), PipeDirection.InOut, PipeOptions.Asynchronous);
            await client.ConnectAsync(connectMs).ConfigureAwait(false);
            using var cts = new CancellationTokenSource(timeoutMs);
            // Tabs and newlines in the operand become spaces so the request stays one line with a
            // single separator; the result-file path is not sent.
            var b = Encoding.UTF8.GetBytes(((int)c.Verb) + "\t" + c.Arg.Replace('\t', ' ').Replace('\n', ' ') + "\n");
            await client.WriteAsync(b, cts.Token).ConfigureAwait(false);
            await client.FlushAsync(cts.Token).ConfigureAwait(false);
            using var reader = new StreamReader(client, Encoding.UTF8);
            // ReadToEnd completes only when the server disposes its end after writing the reply.
            return await reader.ReadToEndAsync(cts.Token).ConfigureAwait(false);
        }
        catch (TimeoutException) { return null; }
        catch (IOException) { return null; }
        catch (OperationCanceledException) { return null; }
    }

    public static async Task Serve(Func<CliCommand, Task<OpResult>> handle, CancellationToken ct, string? pipe = null)
    {
        string name = pipe ?? PipeName();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // An unlimited instance count lets a new listener open while earlier connections
                // are still being handled.
                var server = new NamedPipeServerStream(name, PipeDirection.InOut, -1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // The connection is handled without being awaited, so the loop goes straight back
                // to waiting; the task owns the server stream and disposes it.
                _ = Task.Run(async () =>
                {
                    using (server)
                    {
                        string resp;
                        try
                        {
                            using var reader = new StreamReader(server, Encoding.UTF8, true, leaveOpen: true);
                            string line = await reader.ReadLineAsync(ct).ConfigureAwait(false) ?? "";
                            int tab = line.IndexOf('\t');
                            // A request is accepted only when a number sits before the tab and is
                            // a defined verb other than None. The rest of the line goes to the
                            // handler untrimmed, and anything else gets "error: unknown request".
                            resp = (tab > 0 && int.TryParse(line.Substring(0, tab), out int v)
                                    && Enum.IsDefined(typeof(CliVerb), v) && v != (int)CliVerb.None)
                                ? CliCommand.Format(await handle(new CliCommand((CliVerb)int.Parse(line.Substring(0, tab)),
                                                                 line.Substring(tab + 1))).ConfigureAwait(false))
                                : "error: unknown request";
                        }
                        catch (Exception ex) { resp = "error: " + ex.Message; }
                        try
                        {
                            // Write failures are ignored, since the client may already have gone.
                            await server.WriteAsync(Encoding.UTF8.GetBytes(resp), ct).ConfigureAwait(false);
                            await server.FlushAsync(ct).ConfigureAwait(false);
                        }
                        catch { }
                    }
                }, ct);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception)
            {
                // After any other failure the loop waits 500 ms before making a new listener,
                // which keeps a repeating error from spinning; cancellation during the wait ends
                // the loop.
                try { await Task.Delay(500, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
