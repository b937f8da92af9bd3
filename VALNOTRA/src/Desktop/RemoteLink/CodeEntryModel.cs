using System;
using System.Linq;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>
/// State for the eight single-character fields the protocol establishes with: typed, pasted
/// whole into the first box, spoken aloud, read off the other machine's screen.
///
/// <para>The alphabet is what the code is generated from; a character outside it is dropped at
/// entry rather than shown in a box, because the code can never contain it.</para>
/// </summary>
public sealed class CodeEntryModel
{
    /// <summary>
    /// This string is only an entry filter. A character not in it never reaches a box.
    /// </summary>
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    private const int CodeLength = LinkCode.Length;

    // One character per box.
    private readonly char[] _boxes = new char[CodeLength];
    /// <summary>
    /// There is no range check. An index outside 0..7 throws.
    /// </summary>
    public char this[int i] => _boxes[i];

    /// <summary>Where the cursor should be.</summary>
    public int Focus { get; private set; }

    /// <summary>Raised once after each edit.</summary>
    public event Action? Changed;

    /// <summary>What was entered, in order, with empty boxes skipped.</summary>
    public string Text => new(_boxes.Where(c => c != '\0').ToArray());

    /// <summary>
    /// '\0' marks an empty box, so Text and IsComplete both depend on it.
    /// </summary>
    public bool IsComplete => _boxes.All(c => c != '\0');

    /// <summary>Never for anything but a complete code.</summary>
    public string? Canonical => IsComplete ? new string(_boxes) : null;

    /// <summary>
    /// Takes whatever was typed or pasted into box <paramref name="index"/> — one character on a
    /// keystroke, the whole code on a paste — and fills this model from there, first box to last.
    /// Dashes and whitespace are skipped, letters are upper-cased, and characters that are not on
    /// the code's alphabet are dropped.
    /// </summary>
    public void Enter(int index, string? text)
    {
        if (text is null) return;
        // For example, "ab-cd" becomes "ABCD", and "a b" becomes "AB".
        var code = new string(
            text.Where(ch => ch is not ('-') && !char.IsWhiteSpace(ch))
                .Select(char.ToUpperInvariant)
                .Where(ch => Alphabet.Contains(ch))
                .ToArray());
        // An empty string, or text made only of off-alphabet characters, clears the box. Text made
        // only of dashes and whitespace changes nothing and raises no Changed.
        if (code.Length == 0)
        {
            // A stray separator on its own: nothing to take.
            if (text.Length > 0 && text.All(ch => ch is '-' || char.IsWhiteSpace(ch))) return;
            // Clearing does not move Focus.
            Clear(index);
            return;
        }
        // Eight or more characters overwrite every box from the first, whatever the index.
        // Characters past the eighth are dropped.
        if (code.Length >= CodeLength)
        {
            for (var i = 0; i < CodeLength; i++) _boxes[i] = code[i];
            Focus = CodeLength - 1;
        }
        else
        {
            // Shorter input fills from the index onward. "ABC" entered at box 6 fills boxes 6 and
            // 7, and C is dropped.
            var i = System.Math.Clamp(index, 0, CodeLength - 1);
            foreach (var ch in code)
            {
                if (i >= CodeLength) break;
                _boxes[i++] = ch;
            }
            // Focus moves to the box after the last one filled, capped at the last box.
            Focus = System.Math.Min(i, CodeLength - 1);
        }
        Changed?.Invoke();
    }

    private void Clear(int index)
    {
        _boxes[System.Math.Clamp(index, 0, CodeLength - 1)] = '\0';
        Changed?.Invoke();
    }

    /// <summary>
    /// Backspace: clear the box when it has something, otherwise step back and clear there, so
    /// the code is correctable without reaching for a pointer.
    /// </summary>
    public void Backspace(int index)
    {
        index = System.Math.Clamp(index, 0, CodeLength - 1);
        // On a filled box, the box is cleared and focus stays. On an empty box, focus steps back
        // one. On an empty box 0, nothing is cleared, but Changed is still raised.
        if (_boxes[index] != '\0') _boxes[index] = '\0';
        else if (index > 0)
        {
            index--;
            _boxes[index] = '\0';
        }
        Focus = index;
        Changed?.Invoke();
    }

    public void Reset()
    {
        Array.Clear(_boxes);
        Focus = 0;
        Changed?.Invoke();
    }
}
