using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace VALNOTRA.Control
{
	/// <summary>
	/// One request per connection to a ControlServer. The server serves one client at a time; a
	/// connection it drops before any reply byte (on Linux a client that connected while it was
	/// busy) is retried until the connect time is spent.
	/// </summary>
	public sealed class ControlClient
	{
		public const int MaxResponseBytes = 16 * 1024 * 1024;

		private const int RetryPauseMs = 50;

		private readonly string _pipeName;

		private readonly int _responseMs;

		/// <summary>When set, a server of another process is refused (Windows only: Unix has no such query).</summary>
		public int? ExpectedServerPid { get; set; }

		public ControlClient(string pipeName, int responseMs)
		{
			_pipeName = pipeName ?? throw new ArgumentNullException(nameof(pipeName));
			_responseMs = responseMs;
		}

		public ControlResponse Status(int connectMs) => Send(new ControlRequest(ControlOpcodes.Status), connectMs);

		public ControlResponse Exec(string command, int connectMs) => Send(new ControlRequest(ControlOpcodes.Exec, command), connectMs);

		public ControlResponse Eval(string expression, int connectMs) => Send(new ControlRequest(ControlOpcodes.Eval, expression), connectMs);

		public ControlResponse MoveTo(float x, float y, float z, int connectMs) =>
			Send(new ControlRequest(ControlOpcodes.MoveTo, F(x), F(y), F(z)), connectMs);

		public ControlResponse StopMoveTo(int connectMs) => Send(new ControlRequest(ControlOpcodes.MoveTo, "stop"), connectMs);

		private static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);

		/// <summary>Never throws: a missing server, a timeout or a bad reply are failures.</summary>
		public ControlResponse Send(ControlRequest request, int connectMs)
		{
			byte[] bytes = new UTF8Encoding(false).GetBytes(ControlProtocol.EncodeRequest(request) + "\n");
			long deadline = Environment.TickCount64 + Math.Max(1, connectMs);
			while (true)
			{
				using NamedPipeClientStream pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
				try
				{
					pipe.Connect((int)Math.Max(1, deadline - Environment.TickCount64));
				}
				catch (Exception)
				{
					return ControlResponse.Fail("control pipe not available: " + _pipeName);
				}
				if (OperatingSystem.IsWindows() && ExpectedServerPid is int pid
					&& (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint serverPid) || serverPid != (uint)pid))
				{
					return ControlResponse.Fail("control pipe is not served by pid " + pid.ToString(CultureInfo.InvariantCulture));
				}
				FrameReadResult result;
				string line;
				try
				{
					pipe.Write(bytes, 0, bytes.Length);
					pipe.Flush();
					result = ControlFrameReader.ReadLine(pipe, _responseMs, MaxResponseBytes, new BradetroFrameCarry(), out line);
				}
				catch (IOException)
				{
					result = FrameReadResult.Closed;
					line = "";
				}
				switch (result)
				{
				case FrameReadResult.Line:
					try
					{
						return ControlProtocol.DecodeResponse(line);
					}
					catch (FormatException ex)
					{
						return ControlResponse.Fail("bad reply: " + ex.Message);
					}
				case FrameReadResult.Closed when Environment.TickCount64 + RetryPauseMs < deadline:
					Thread.Sleep(RetryPauseMs);
					continue;
				case FrameReadResult.Timeout:
					return ControlResponse.Fail("no reply within " + _responseMs.ToString(CultureInfo.InvariantCulture) + " ms");
				default:
					return ControlResponse.Fail("control connection " + result.ToString().ToLowerInvariant());
				}
			}
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);
	}
}
