using System.Runtime.InteropServices;

namespace VALNOTRA.EQ2.Login;

/// <summary>
/// One login field held in a pinned buffer of its own; Dispose wipes it. The owner disposes.
/// </summary>
public sealed class LoginSecret : IDisposable
{
    private readonly char[] _chars;

    public LoginSecret(ReadOnlySpan<char> text)
    {
        // Pinned so no unwiped copy is left behind by the GC moving the buffer.
        _chars = GC.AllocateArray<char>(text.Length, pinned: true);
        text.CopyTo(_chars);
    }

    public ReadOnlySpan<char> Chars => _chars;

    public void Dispose() => Array.Clear(_chars);
}
