namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Minimal projection of a live session for in-process consumers like
/// <see cref="LayoutPlacementService"/> and the layout <see cref="WindowCandidate"/> wrapper.
/// Inspired by KC's `mumu.h::TMMGame` and AM's `TEAInfo` — a snapshot of one running game window that
/// has been opened by YS.Desktop (this session), not arbitrary foreign game windows.
///
/// <para>The reference is a snapshot — when YS.Desktop launches a game via <c>OpenAsync</c> the
/// returned process + HWND are stable for the lifetime of that process. A new launch
/// yields a new process and HWND, mirroring AM's `TEAInfo.dwProcessId` rebinding.</para>
///
/// <para>Kept deliberately small (four fields) — every additional dependency makes layout/window
/// adapters harder to test in isolation.</para>
/// </summary>
public sealed record LiveSessionRef(int Pid, nint Hwnd, string Character, string Account);
