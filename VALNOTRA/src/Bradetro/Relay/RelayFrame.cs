/*
 * Turns a RelayMessage into a length-prefixed byte frame and reads such frames back from a stream
 * one at a time. Encode builds both strings first, so the body length is known before the buffer
 * is allocated. Decode reads the length, checks it against the cap, reads exactly that many bytes,
 * then parses topic and payload in order through a shared offset. An empty topic is refused in
 * both directions, and a null payload comes back as null.
 */
using System.IO;
using System.Text;

namespace VALNOTRA.Bradetro.Relay;

// Wire frame: an int32 body length, then the body: topic and payload, each an int32 byte
// count (-1 = null) followed by its UTF-8 bytes. All integers are little-endian.
internal static class RelayFrame
{
    /// <summary>
    /// The cap applies to the body, not the whole frame. Decode checks it before allocating, so a
    /// bad length header cannot force a huge buffer.
    /// </summary>
    internal const int MaxBodyLength = 16 * 1024 * 1024;

    public static byte[] Encode(RelayMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (string.IsNullOrEmpty(message.Topic))
            throw new ArgumentException("Relay frame requires a topic", nameof(message));
        var topic = EncodeString(message.Topic);
        var payload = EncodeString(message.Payload);
        // Summed as a long so the sum cannot overflow before the cap check; once the check passes,
        // the int cast is exact.
        var bodyLength = (long)topic.Length + payload.Length;
        if (bodyLength > MaxBodyLength)
            throw new ArgumentException($"Relay frame body {bodyLength} exceeds cap {MaxBodyLength}", nameof(message));
        // Topic "a" and payload "hi" give parts of 5 and 6 bytes, so the frame is 4 + 11 = 15
        // bytes, with 11 in its first four.
        var frame = new byte[4 + (int)bodyLength];
        WriteInt32(frame, 0, (int)bodyLength);
        Buffer.BlockCopy(topic, 0, frame, 4, topic.Length);
        Buffer.BlockCopy(payload, 0, frame, 4 + topic.Length, payload.Length);
        return frame;
    }

    // Null at a clean end of stream (before a frame starts).
    public static RelayMessage Decode(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = ReadExact(stream, 4);
        if (header is null) return null;
        var bodyLength = ReadInt32(header, 0);
        if (bodyLength < 0 || bodyLength > MaxBodyLength)
            throw new IOException($"Relay frame length out of range: {bodyLength}");
        var body = ReadExact(stream, bodyLength)
            ?? throw new IOException("Truncated relay frame body");
        var offset = 0;
        var topic = DecodeString(body, ref offset);
        // Any bytes after the payload inside the declared body are ignored.
        var payload = DecodeString(body, ref offset);
        if (string.IsNullOrEmpty(topic))
            throw new IOException("Relay frame has no topic");
        return new RelayMessage(topic, payload);
    }

    private static byte[] EncodeString(string s)
    {
        if (s is null)
        {
            var nullMark = new byte[4];
            WriteInt32(nullMark, 0, -1);
            return nullMark;
        }
        var bytes = Encoding.UTF8.GetBytes(s);
        var result = new byte[4 + bytes.Length];
        WriteInt32(result, 0, bytes.Length);
        Buffer.BlockCopy(bytes, 0, result, 4, bytes.Length);
        return result;
    }

    private static string DecodeString(byte[] body, ref int offset)
    {
        if (body.Length - offset < 4)
            throw new IOException("Truncated relay string length");
        var length = ReadInt32(body, offset);
        offset += 4;
        // -1 is the null marker that EncodeString writes. Any other negative length, or one that
        // runs past the body, is an error.
        if (length == -1) return null;
        if (length < 0 || length > body.Length - offset)
            throw new IOException("Truncated relay string body");
        var s = Encoding.UTF8.GetString(body, offset, length);
        offset += length;
        return s;
    }

    // Null when the stream ends before the first byte; an end part-way is an error.
    private static byte[] ReadExact(Stream stream, int count)
    {
        if (count == 0) return Array.Empty<byte>();
        var buffer = new byte[count];
        // With throwOnEndOfStream false, ReadAtLeast returns fewer bytes at end of stream instead
        // of throwing. That lets 0 mean a clean end and a short read mean a cut frame.
        var read = stream.ReadAtLeast(buffer, count, throwOnEndOfStream: false);
        if (read == count) return buffer;
        if (read == 0) return null;
        throw new IOException("Unexpected end of relay stream mid-frame");
    }

    private static void WriteInt32(byte[] buf, int offset, int value)
    {
        // Low byte first, so 258 is written as 02 01 00 00 and -1 as FF FF FF FF.
        buf[offset] = (byte)value;
        buf[offset + 1] = (byte)(value >> 8);
        buf[offset + 2] = (byte)(value >> 16);
        buf[offset + 3] = (byte)(value >> 24);
    }

    private static int ReadInt32(byte[] buf, int offset)
        => buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16) | (buf[offset + 3] << 24);
}
