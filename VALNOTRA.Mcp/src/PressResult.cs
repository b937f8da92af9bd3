using System.Collections.Generic;

namespace VALNOTRA.Mcp;

/// <summary>
/// What desktop_press did: the target process and character, the resolved key, how it was
/// delivered, the held duration, the reported fields, and the optional background-input and
/// key-focus-guard verdicts.
/// </summary>
public sealed record PressResult(int Pid, string Character, string Key, string Mode, int HoldMs, System.Collections.Generic.IReadOnlyList<string> Fields, bool? BackgroundInput = null, bool? KeyFocusGuard = null);
