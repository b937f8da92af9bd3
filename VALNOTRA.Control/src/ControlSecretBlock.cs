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
			if (accountChars < 0 || passwordChars < 0 || accountChars > 512 || passwordChars > 512)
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
			int num = 8 + (accountChars + passwordChars) * 2;
			byte[] array = new byte[num];
			// Pinned so the collector cannot move the array and leave an unwiped copy of the
			// secret elsewhere in memory.
			GCHandle gCHandle = GCHandle.Alloc(array, GCHandleType.Pinned);
			try
			{
				WriteInt32(array, 0, accountChars);
				WriteInt32(array, 4, passwordChars);
				int num2 = 8;
				for (int i = 0; i < accountChars; i++)
				{
					array[num2++] = (byte)account[i];
					array[num2++] = (byte)(account[i] >> 8);
				}
				for (int j = 0; j < passwordChars; j++)
				{
					array[num2++] = (byte)password[j];
					array[num2++] = (byte)(password[j] >> 8);
				}
				write(array, num);
			}
			finally
			{
				// Wiped while still pinned, and also when write throws. A reference kept by write
				// sees only zeros afterwards.
				Array.Clear(array, 0, array.Length);
				gCHandle.Free();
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
			if (passwordChars < 0 || passwordChars > 512)
			{
				throw new ArgumentException("login field too long");
			}
			// Every char becomes at most two, so twice the length always fits. For example,
			// "a<TAB>b" becomes "a\tb", which is 4 chars.
			char[] array = new char[passwordChars * 2];
			GCHandle gCHandle = GCHandle.Alloc(array, GCHandleType.Pinned);
			byte[] array2 = null;
			GCHandle gCHandle2 = default(GCHandle);
			try
			{
				int num = 0;
				for (int i = 0; i < passwordChars; i++)
				{
					char c = password[i];
					switch (c)
					{
					case '\t':
						array[num] = '\\';
						num++;
						array[num] = 't';
						num++;
						continue;
					case '\n':
						array[num] = '\\';
						num++;
						array[num] = 'n';
						num++;
						continue;
					case '\r':
						array[num] = '\\';
						num++;
						array[num] = 'r';
						num++;
						continue;
					case '\\':
						array[num] = '\\';
						num++;
						array[num] = '\\';
						num++;
						continue;
					case '\v':
						break;
					case '\f':
						break;
					}
					array[num] = c;
					num++;
				}
				UTF8Encoding uTF8Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
				int byteCount = uTF8Encoding.GetByteCount(array, 0, num);
				// One extra byte holds the trailing newline. GetBytes fills exactly byteCount, so
				// num2 then lands on that last slot.
				array2 = new byte[prefix.Length + byteCount + 1];
				gCHandle2 = GCHandle.Alloc(array2, GCHandleType.Pinned);
				Buffer.BlockCopy(prefix, 0, array2, 0, prefix.Length);
				int num2 = prefix.Length;
				num2 += uTF8Encoding.GetBytes(array, 0, num, array2, num2);
				array2[num2] = 10;
				write(array2, array2.Length);
			}
			finally
			{
				Array.Clear(array, 0, array.Length);
				gCHandle.Free();
				if (array2 != null)
				{
					Array.Clear(array2, 0, array2.Length);
				}
				if (gCHandle2.IsAllocated)
				{
					gCHandle2.Free();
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
			string text = account ?? "";
			string text2 = password ?? "";
			if (!ValidLengths(text.Length, text2.Length))
			{
				throw new ArgumentException("login field too long");
			}
			int num = 8 + (text.Length + text2.Length) * 2;
			byte[] array = new byte[num];
			GCHandle gCHandle = GCHandle.Alloc(array, GCHandleType.Pinned);
			try
			{
				WriteInt32(array, 0, text.Length);
				WriteInt32(array, 4, text2.Length);
				int num2 = 8;
				for (int i = 0; i < text.Length; i++)
				{
					array[num2++] = (byte)text[i];
					array[num2++] = (byte)(text[i] >> 8);
				}
				for (int j = 0; j < text2.Length; j++)
				{
					array[num2++] = (byte)text2[j];
					array[num2++] = (byte)(text2[j] >> 8);
				}
				write(array, num);
			}
			finally
			{
				Array.Clear(array, 0, array.Length);
				gCHandle.Free();
			}
		}
	}
}
