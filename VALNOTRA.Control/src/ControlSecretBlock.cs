using System;
using System.Runtime.InteropServices;
using System.Text;

namespace VALNOTRA.Control
{
	/// <summary>
	/// Frames login fields for the pipe. Every buffer that holds secret bytes is pinned, then wiped
	/// before it is released.
	/// </summary>
	public static class ControlSecretBlock
	{
		public const int MaxFieldChars = 512;

		public const int HeaderBytes = 8;

		public const string ReadyReply = "ready";

		/// <summary>
		/// Reads a little-endian 32-bit value and is the inverse of WriteInt32. For example, bytes
		/// 05 00 00 00 give 5.
		/// </summary>
		public static int ReadInt32(byte[] b, int offset)
		{
			return b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24);
		}

		private static void WriteInt32(byte[] b, int offset, int v)
		{
			b[offset] = (byte)v;
			b[offset + 1] = (byte)(v >> 8);
			b[offset + 2] = (byte)(v >> 16);
			b[offset + 3] = (byte)(v >> 24);
		}

		/// <summary>
		/// Each field may hold 0 to MaxFieldChars (512) UTF-16 chars.
		/// </summary>
		public static bool ValidLengths(int accountChars, int passwordChars)
		{
			if (accountChars < 0 || passwordChars < 0 || accountChars > MaxFieldChars || passwordChars > MaxFieldChars)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Layout: the account char count and the password char count as little-endian Int32s, then
		/// both fields as UTF-16LE with no separator. At 512 + 512 chars this is 8 + 1024 * 2 =
		/// 2056 bytes.
		/// </summary>
		public static void WritePinned(char[] account, int accountChars, char[] password, int passwordChars, Action<byte[], int> write)
		{
			if (write == null)
			{
				throw new ArgumentNullException("write");
			}
			if (!ValidLengths(accountChars, passwordChars))
			{
				throw new ArgumentException("login field too long");
			}
			int length = HeaderBytes + (accountChars + passwordChars) * 2;
			byte[] block = new byte[length];
			// Pinned so the collector cannot move the array and leave an unwiped copy of the
			// secret elsewhere in memory.
			GCHandle pin = GCHandle.Alloc(block, GCHandleType.Pinned);
			try
			{
				WriteInt32(block, 0, accountChars);
				WriteInt32(block, 4, passwordChars);
				int pos = HeaderBytes;
				for (int i = 0; i < accountChars; i++)
				{
					block[pos++] = (byte)account[i];
					block[pos++] = (byte)(account[i] >> 8);
				}
				for (int j = 0; j < passwordChars; j++)
				{
					block[pos++] = (byte)password[j];
					block[pos++] = (byte)(password[j] >> 8);
				}
				write(block, length);
			}
			finally
			{
				// Wiped while still pinned, and also when write throws. A reference kept by write
				// sees only zeros afterwards.
				Array.Clear(block, 0, block.Length);
				pin.Free();
			}
		}

		/// <summary>
		/// Emits the prefix bytes, then the escaped password as UTF-8 without a BOM, then a single
		/// '\n'. Escaping tab, CR, LF and backslash keeps that '\n' the only line break.
		/// </summary>
		public static void WriteLegacyLoginLine(byte[] prefix, char[] password, int passwordChars, Action<byte[], int> write)
		{
			if (write == null)
			{
				throw new ArgumentNullException("write");
			}
			if (prefix == null)
			{
				throw new ArgumentNullException("prefix");
			}
			if (passwordChars < 0 || passwordChars > MaxFieldChars)
			{
				throw new ArgumentException("login field too long");
			}
			// Every char becomes at most two, so twice the length always fits. For example,
			// "a<TAB>b" becomes "a\tb", which is 4 chars.
			char[] escaped = new char[passwordChars * 2];
			GCHandle escapedPin = GCHandle.Alloc(escaped, GCHandleType.Pinned);
			byte[] line = null;
			GCHandle linePin = default(GCHandle);
			try
			{
				int escapedLength = 0;
				for (int i = 0; i < passwordChars; i++)
				{
					char c = password[i];
					switch (c)
					{
					case '\t':
						escaped[escapedLength] = '\\';
						escapedLength++;
						escaped[escapedLength] = 't';
						escapedLength++;
						continue;
					case '\n':
						escaped[escapedLength] = '\\';
						escapedLength++;
						escaped[escapedLength] = 'n';
						escapedLength++;
						continue;
					case '\r':
						escaped[escapedLength] = '\\';
						escapedLength++;
						escaped[escapedLength] = 'r';
						escapedLength++;
						continue;
					case '\\':
						escaped[escapedLength] = '\\';
						escapedLength++;
						escaped[escapedLength] = '\\';
						escapedLength++;
						continue;
					case '\v':
						break;
					case '\f':
						break;
					}
					escaped[escapedLength] = c;
					escapedLength++;
				}
				UTF8Encoding utf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
				int byteCount = utf8.GetByteCount(escaped, 0, escapedLength);
				// One extra byte holds the trailing newline. GetBytes fills exactly byteCount, so
				// pos then lands on that last slot.
				line = new byte[prefix.Length + byteCount + 1];
				linePin = GCHandle.Alloc(line, GCHandleType.Pinned);
				Buffer.BlockCopy(prefix, 0, line, 0, prefix.Length);
				int pos = prefix.Length;
				pos += utf8.GetBytes(escaped, 0, escapedLength, line, pos);
				line[pos] = 10;
				write(line, line.Length);
			}
			finally
			{
				Array.Clear(escaped, 0, escaped.Length);
				escapedPin.Free();
				if (line != null)
				{
					Array.Clear(line, 0, line.Length);
				}
				if (linePin.IsAllocated)
				{
					linePin.Free();
				}
			}
		}

		/// <summary>
		/// Uses the same layout as the char[] overload. A null account or password is sent as a
		/// zero-length field.
		/// </summary>
		public static void WritePinned(string account, string password, Action<byte[], int> write)
		{
			if (write == null)
			{
				throw new ArgumentNullException("write");
			}
			string accountText = account ?? "";
			string passwordText = password ?? "";
			if (!ValidLengths(accountText.Length, passwordText.Length))
			{
				throw new ArgumentException("login field too long");
			}
			int length = HeaderBytes + (accountText.Length + passwordText.Length) * 2;
			byte[] block = new byte[length];
			GCHandle pin = GCHandle.Alloc(block, GCHandleType.Pinned);
			try
			{
				WriteInt32(block, 0, accountText.Length);
				WriteInt32(block, 4, passwordText.Length);
				int pos = HeaderBytes;
				for (int i = 0; i < accountText.Length; i++)
				{
					block[pos++] = (byte)accountText[i];
					block[pos++] = (byte)(accountText[i] >> 8);
				}
				for (int j = 0; j < passwordText.Length; j++)
				{
					block[pos++] = (byte)passwordText[j];
					block[pos++] = (byte)(passwordText[j] >> 8);
				}
				write(block, length);
			}
			finally
			{
				Array.Clear(block, 0, block.Length);
				pin.Free();
			}
		}
	}
}
