using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VALNOTRA.Control
{
	/// <summary>Bytes read past a line's '\n', kept for the next line of the same connection.</summary>
	internal sealed class BradetroFrameCarry
	{
		private byte[] _bytes = Array.Empty<byte>();

		public int Count => _bytes.Length;

		public void Clear() => _bytes = Array.Empty<byte>();

		internal byte[] Take()
		{
			byte[] bytes = _bytes;
			_bytes = Array.Empty<byte>();
			return bytes;
		}

		internal void Set(byte[] src, int offset, int count) => _bytes = src.AsSpan(offset, count).ToArray();
	}

	internal static class ControlFrameReader
	{
		/// <summary>
		/// Reads one '\n'-terminated UTF-8 line (without the '\n'). Closed: the stream ended before
		/// any byte; Truncated: it ended mid-line; Timeout: no byte came for idleMs (-1 waits
		/// forever); TooLarge: the line passed maxBytes.
		/// </summary>
		public static FrameReadResult ReadLine(Stream stream, int idleMs, int maxBytes, BradetroFrameCarry carry, out string line)
		{
			line = "";
			MemoryStream acc = new MemoryStream();
			byte[] held = carry.Take();
			if (Append(held, held.Length, acc, carry))
			{
				return Finish(acc, maxBytes, out line);
			}
			byte[] chunk = new byte[4096];
			while (acc.Length <= maxBytes)
			{
				using CancellationTokenSource cts = new CancellationTokenSource();
				Task<int> task = stream.ReadAsync(chunk, 0, chunk.Length, cts.Token);
				bool done;
				try
				{
					done = task.Wait(idleMs);
				}
				catch (AggregateException)
				{
					return acc.Length == 0 ? FrameReadResult.Closed : FrameReadResult.Truncated;
				}
				if (!done)
				{
					cts.Cancel();
					task.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.ExecuteSynchronously);
					return FrameReadResult.Timeout;
				}
				if (task.Result <= 0)
				{
					return acc.Length == 0 ? FrameReadResult.Closed : FrameReadResult.Truncated;
				}
				if (Append(chunk, task.Result, acc, carry))
				{
					return Finish(acc, maxBytes, out line);
				}
			}
			return FrameReadResult.TooLarge;
		}

		private static bool Append(byte[] data, int count, MemoryStream acc, BradetroFrameCarry carry)
		{
			int nl = Array.IndexOf(data, (byte)'\n', 0, count);
			if (nl < 0)
			{
				acc.Write(data, 0, count);
				return false;
			}
			acc.Write(data, 0, nl);
			carry.Set(data, nl + 1, count - nl - 1);
			return true;
		}

		private static FrameReadResult Finish(MemoryStream acc, int maxBytes, out string line)
		{
			line = "";
			if (acc.Length > maxBytes)
			{
				return FrameReadResult.TooLarge;
			}
			line = new UTF8Encoding(false).GetString(acc.GetBuffer(), 0, (int)acc.Length);
			return FrameReadResult.Line;
		}
	}
}
