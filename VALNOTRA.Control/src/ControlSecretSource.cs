using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace VALNOTRA.Control
{
	/// <summary>
	/// Gives a LOGIN2 handler bounded reads straight from the pipe stream.
	/// </summary>
	public sealed class ControlSecretSource
	{
		private readonly Stream _stream;

		private readonly int _timeoutMs;

		internal ControlSecretSource(Stream stream, int timeoutMs)
		{
			_stream = stream;
			_timeoutMs = timeoutMs;
		}

		/// <summary>
		/// Fills exactly count bytes or returns false. End of stream, a fault or the deadline all
		/// give false, never an exception. The deadline covers the whole call, not each read. A
		/// negative timeout means no deadline.
		/// </summary>
		public bool ReadExact(byte[] dest, int offset, int count)
		{
			if (dest == null || offset < 0 || count < 0)
			{
				return false;
			}
			if (offset + count > dest.Length)
			{
				return false;
			}
			DateTime? deadline = _timeoutMs >= 0 ? DateTime.UtcNow.AddMilliseconds(_timeoutMs) : null;
			try
			{
				using CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
				while (count > 0)
				{
					int millisecondsTimeout = -1;
					if (deadline.HasValue)
					{
						// Less than 1 ms left truncates to 0 and counts as expired.
						millisecondsTimeout = (int)Math.Max(0.0, (deadline.Value - DateTime.UtcNow).TotalMilliseconds);
						if (millisecondsTimeout == 0)
						{
							return false;
						}
					}
					Task<int> task = _stream.ReadAsync(dest, offset, count, cancellationTokenSource.Token);
					bool completed;
					try
					{
						completed = task.Wait(millisecondsTimeout);
					}
					catch (AggregateException)
					{
						return false;
					}
					if (!completed)
					{
						cancellationTokenSource.Cancel();
						// Observes the abandoned read's fault so it does not surface as an
						// unobserved task exception.
						task.ContinueWith(delegate(Task<int> t)
						{
							_ = t.Exception;
						}, TaskContinuationOptions.ExecuteSynchronously);
						return false;
					}
					int read = task.Result;
					if (read <= 0)
					{
						return false;
					}
					offset += read;
					count -= read;
				}
				return true;
			}
			catch
			{
				return false;
			}
		}
	}
}
