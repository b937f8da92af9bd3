/*
 * Flags for what is broadcast; All (7) is Keystrokes, Clicks and Commands together.
 */
using System;

namespace VALNOTRA.Desktop.Models;

[Flags]
public enum BroadcastKinds
{
    None = 0,
    Keystrokes = 1,
    Clicks = 2,
    Commands = 4,
    All = 7,
}
