/*
 * Wraps a pipe stream as a message link. Start launches a reader thread that decodes frames and
 * raises MessageReceived, and Send encodes and writes frames under a lock. A read end, a write
 * failure or Dispose all lead to MarkClosed, which disposes the stream and raises Closed once.
 * Handlers should be attached before Start.
 */
using System.IO.Pipes;
using System.Threading;

namespace VALNOTRA.Bradetro.Relay;

internal sealed class PipeRelayConnection : IDisposable
{
    private readonly PipeStream _stream;
    private readonly object _writeLock = new();
    private Thread? _readThread;
    /// <summary>
    /// 0 while open and 1 once closed; only MarkClosed's compare-exchange changes it.
    /// </summary>
    private int _closed;

    public PipeRelayConnection(PipeStream stream)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
    }

    public event Action<PipeRelayConnection, RelayMessage>? MessageReceived;
    public event Action<PipeRelayConnection>? Closed;

    public bool IsOpen => Volatile.Read(ref _closed) == 0 && _stream.IsConnected;

    public void Start()
    {
        _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "RelayPipeReader" };
        _readThread.Start();
    }

    public void Send(RelayMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (Volatile.Read(ref _closed) != 0) return;

        var frame = RelayFrame.Encode(message);
        try
        {
            // Serializes writers so bytes from two frames never interleave on the stream.
            lock (_writeLock)
            {
                _stream.Write(frame, 0, frame.Length);
                _stream.Flush();
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // A failed write closes the link and raises Closed instead of throwing to the sender.
            MarkClosed();
        }
    }

    private void ReadLoop()
    {
        try
        {
            while (true)
            {
                var message = RelayFrame.Decode(_stream);
                // A null from Decode stops reading; the finally block then closes the link.
                if (message is null) break;
                MessageReceived?.Invoke(this, message);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
        finally
        {
            MarkClosed();
        }
    }

    private void MarkClosed()
    {
        // Only the first caller gets past here, so Closed fires at most once whether the reader, a
        // writer or Dispose closes the link.
        if (Interlocked.CompareExchange(ref _closed, 1, 0) != 0) return;
        try
        {
            _stream.Dispose();
        }
        catch { }
        Closed?.Invoke(this);
    }

    public void Dispose()
    {
        MarkClosed();
    }
}
