namespace VALNOTRA.Detection;

/// <summary>One running game client as the OS lists it: its process, main-window title and handle.</summary>
public sealed record GameProcess(int Pid, string WindowTitle, nint Hwnd);
