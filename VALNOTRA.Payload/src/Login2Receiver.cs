using VALNOTRA.Control;
using VALNOTRA.EQ2.Login;
using System.Runtime.InteropServices;

namespace VALNOTRA.Payload; 
/// <summary>
/// Reads the native collector's one-shot login-secret block: an 8-byte header
/// with the account and password lengths in characters, then the UTF-16 text
/// of both. Lengths are validated before allocation or decode, and the pinned
/// buffers are cleared before returning. The caller owns the returned secrets.
/// </summary>
internal static class Login2Receiver
{
    internal static bool TryRead(ControlSecretSource source,
        out LoginSecret account, out LoginSecret password)
    {
        account = null;
        password = null;
        if (source == null) return false;
        // Pinned so the GC never relocates it and leaves copies of secret bytes behind before the
        // clear.
        byte[] header = GC.AllocateArray<byte>(8,
            pinned: true);
        try
        {
            if (!source.ReadExact(header, 0, header.Length)) return false;
            int accountChars = ControlSecretBlock.ReadInt32(header, 0);
            int passwordChars = ControlSecretBlock.ReadInt32(header, 4);
            if (!ControlSecretBlock.ValidLengths(accountChars, passwordChars))
                return false;
            // Two bytes per UTF-16 char, so 5 and 8 chars read 26 bytes. checked throws rather
            // than wrapping.
            long bytes = checked(2L * (accountChars + passwordChars));
            // At least one byte, so two zero lengths still allocate a buffer.
            byte[] raw = GC.AllocateArray<byte>((int)Math.Max(1, bytes),
                pinned: true);
            try
            {
                if (!source.ReadExact(raw, 0, (int)bytes)) return false;
                // The cast makes no copy: text views raw directly, which the finally clears.
                var text = MemoryMarshal.Cast<byte, char>(raw.AsSpan(0, (int)bytes));
                account = new LoginSecret(text[..accountChars]);
                // The password is every char after the account's.
                password = new LoginSecret(text[accountChars..]);
                return true;
            }
            finally { Array.Clear(raw, 0, raw.Length); }
        }
        finally { Array.Clear(header, 0, header.Length); }
    }
}
