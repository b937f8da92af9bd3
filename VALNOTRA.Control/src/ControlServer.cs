using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VALNOTRA.Control
{
	/// <summary>
	/// Serves one client at a time on a single-instance pipe, on a background thread. Each request
	/// is one line, and so is each response.
	/// </summary>
	public sealed class ControlServer : IDisposable
	{
		public const int DefaultMaxRequestBytes = 1048576;

		public const int DefaultRequestIdleTimeoutMs = 10000;

		public const string RequestTooLargeError = "request too large";

		/// <summary>
		/// Matches TryWriteBounded's default timeout, which error replies use.
		/// </summary>
		private const int ErrorReplyTimeoutMs = 250;

		public const int DefaultResponseWriteTimeoutMs = 10000;

		internal Action BradetroTestHookBeforePipePublish;

		public const string Login2EarlyBytesError = "LOGIN2: unexpected bytes before ready";

		private readonly string _pipeName;

		private readonly Func<ControlRequest, ControlResponse> _handler;

		private Thread _thread;

		private NamedPipeServerStream _current;

		private volatile bool _running;

		private bool _disposed;

		private readonly object _gate = new object();

		private int _maxRequestBytes = DefaultMaxRequestBytes;

		private int _requestIdleTimeoutMs = DefaultRequestIdleTimeoutMs;

		private int _responseWriteTimeoutMs = DefaultResponseWriteTimeoutMs;

		public int MaxRequestBytes
		{
			get
			{
				return _maxRequestBytes;
			}
			set
			{
				if (value <= 0)
				{
					throw new ArgumentOutOfRangeException("value", "must be > 0");
				}
				_maxRequestBytes = value;
			}
		}

		public int RequestIdleTimeoutMs
		{
			get
			{
				return _requestIdleTimeoutMs;
			}
			set
			{
				// -1 is Timeout.Infinite.
				if (value <= 0 && value != Timeout.Infinite)
				{
					throw new ArgumentOutOfRangeException("value", "must be > 0 or Timeout.Infinite");
				}
				_requestIdleTimeoutMs = value;
			}
		}

		public int ResponseWriteTimeoutMs
		{
			get
			{
				return _responseWriteTimeoutMs;
			}
			set
			{
				if (value <= 0 && value != Timeout.Infinite)
				{
					throw new ArgumentOutOfRangeException("value", "must be > 0 or Timeout.Infinite");
				}
				_responseWriteTimeoutMs = value;
			}
		}

		internal bool BradetroIsDisposed
		{
			get
			{
				lock (_gate)
				{
					return _disposed;
				}
			}
		}

		internal bool BradetroLoopAlive => _thread?.IsAlive ?? false;

		public string PipeName => _pipeName;

		public Func<string, NamedPipeServerStream> PipeFactory { get; set; }

		public Func<ControlRequest, ControlSecretSource, ControlResponse> SecretLoginHandler { get; set; }

		private NamedPipeServerStream CreateInstance()
		{
			Func<string, NamedPipeServerStream> pipeFactory = PipeFactory;
			if (pipeFactory != null)
			{
				return pipeFactory(_pipeName);
			}
			// Off Windows the pipe is a Unix socket: only this user may connect.
			return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, OperatingSystem.IsWindows() ? PipeOptions.Asynchronous : (PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly));
		}

		public ControlServer(string pipeName, Func<ControlRequest, ControlResponse> handler)
		{
			_pipeName = pipeName ?? throw new ArgumentNullException("pipeName");
			_handler = handler ?? throw new ArgumentNullException("handler");
		}

		public static ControlServer ForCurrentProcess(Func<ControlRequest, ControlResponse> handler)
		{
			return new ControlServer(ControlPipe.ForPid(Process.GetCurrentProcess().Id), handler);
		}

		/// <summary>
		/// Starts at most once. Does nothing after Dispose or while already running.
		/// </summary>
		public void Start()
		{
			lock (_gate)
			{
				if (!_disposed && !_running)
				{
					_running = true;
					_thread = new Thread(Loop)
					{
						IsBackground = true,
						Name = "VALNOTRA-ControlServer"
					};
					_thread.Start();
				}
			}
		}

		private void Loop()
		{
			while (_running)
			{
				NamedPipeServerStream namedPipeServerStream = null;
				bool stillRunning;
				try
				{
					namedPipeServerStream = CreateInstance();
					BradetroTestHookBeforePipePublish?.Invoke();
					// Publishing under the lock, with a fresh check of _running, means one of two
					// things happens. Either Dispose sees this instance and disposes it, which
					// unblocks WaitForConnection, or the loop sees the stop and exits without
					// waiting.
					lock (_gate)
					{
						stillRunning = _running;
						if (stillRunning)
						{
							_current = namedPipeServerStream;
						}
					}
					if (!stillRunning)
					{
						break;
					}
					namedPipeServerStream.WaitForConnection();
					ServeConnection(namedPipeServerStream);
				}
				catch (Exception)
				{
					if (!_running)
					{
						break;
					}
					// Pauses so that repeatedly failing pipe creation does not spin the thread.
					Thread.Sleep(50);
				}
				finally
				{
					lock (_gate)
					{
						// Cleared only if still ours, because Dispose may already have cleared it.
						if (_current == namedPipeServerStream)
						{
							_current = null;
						}
					}
					try
					{
						namedPipeServerStream?.Dispose();
					}
					catch
					{
					}
				}
			}
		}

		private void ServeConnection(NamedPipeServerStream server)
		{
			BradetroFrameCarry bradetroFrameCarry = new BradetroFrameCarry();
			while (_running)
			{
				string line;
				FrameReadResult frameReadResult = ControlFrameReader.ReadLine(server, _requestIdleTimeoutMs, _maxRequestBytes, bradetroFrameCarry, out line);
				// Any result other than the zero value closes the connection. Only TooLarge gets a
				// reply, and it uses the short error timeout.
				if (frameReadResult != FrameReadResult.Line)
				{
					if (frameReadResult == FrameReadResult.TooLarge)
					{
						TryWriteBounded(server, ControlProtocol.EncodeResponse(ControlResponse.Fail(RequestTooLargeError)) + "\n");
					}
					break;
				}
				bool wasSecretLogin = false;
				ControlResponse controlResponse;
				try
				{
					ControlRequest controlRequest = ControlProtocol.DecodeRequest(line);
					Func<ControlRequest, ControlSecretSource, ControlResponse> secretLoginHandler = SecretLoginHandler;
					if (secretLoginHandler != null && controlRequest.Opcode == "LOGIN2")
					{
						// The secret source reads straight from the pipe, not from the carry.
						// Bytes the client sent ahead of "ready" would therefore never reach the
						// handler, so the request is refused and the connection closed.
						if (bradetroFrameCarry.Count > 0)
						{
							bradetroFrameCarry.Clear();
							TryWriteBounded(server, ControlProtocol.EncodeResponse(ControlResponse.Fail("LOGIN2: unexpected bytes before ready")) + "\n");
							break;
						}
						// The client must wait for this "ready" before sending the secret block.
						if (!TryWriteBounded(server, ControlProtocol.EncodeResponse(ControlResponse.Okay("ready")) + "\n", _responseWriteTimeoutMs))
						{
							break;
						}
						wasSecretLogin = true;
						controlResponse = secretLoginHandler(controlRequest, new ControlSecretSource(server, _requestIdleTimeoutMs)) ?? ControlResponse.Fail("handler returned null");
					}
					else
					{
						controlResponse = _handler(controlRequest) ?? ControlResponse.Fail("handler returned null");
					}
				}
				catch (Exception ex)
				{
					// A handler exception becomes a failure reply carrying its message. The
					// connection stays open unless this was LOGIN2.
					controlResponse = ControlResponse.Fail(ex.Message);
				}
				if (!TryWriteBounded(server, ControlProtocol.EncodeResponse(controlResponse) + "\n", _responseWriteTimeoutMs))
				{
					break;
				}
				// A LOGIN2 exchange always ends the connection, because the handler has read from
				// the stream outside the line framing.
				if (wasSecretLogin)
				{
					break;
				}
			}
		}

		/// <summary>
		/// Returns false instead of throwing on a timeout or fault. A timed-out write is cancelled
		/// and its fault observed.
		/// </summary>
		private static bool TryWriteBounded(Stream stream, string text, int timeoutMs = ErrorReplyTimeoutMs)
		{
			try
			{
				byte[] bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(text);
				using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
				Task task = stream.WriteAsync(bytes, 0, bytes.Length, cancellationTokenSource.Token);
				if (task.Wait(timeoutMs))
				{
					stream.Flush();
					return true;
				}
				cancellationTokenSource.Cancel();
				task.ContinueWith(delegate(Task x)
				{
					_ = x.Exception;
				}, TaskContinuationOptions.ExecuteSynchronously);
				return false;
			}
			catch
			{
				return false;
			}
		}

		public void Dispose()
		{
			lock (_gate)
			{
				if (_disposed)
				{
					return;
				}
				_disposed = true;
				_running = false;
				try
				{
					// Disposing the published instance breaks a pending WaitForConnection or read,
					// so the loop can exit.
					_current?.Dispose();
				}
				catch
				{
				}
				_current = null;
			}
			try
			{
				// The wait is bounded. The thread is a background thread, so it cannot keep the
				// process alive if it is still running.
				_thread?.Join(500);
			}
			catch
			{
			}
		}
	}
}
