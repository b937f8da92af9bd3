using VALNOTRA.Control;

namespace VALNOTRA.Desktop.Services;

/// The relay's input-bind opcodes, kept here rather than reaching into
/// <c>VALNOTRA.Relay</c>'s <c>BindControlPipeClient</c> — the stateless, connect-
/// per-request, blocking pipe helper the bootstrap opcodes use. This opcode
/// family carries no session state and runs once per distinct mapping (bounded
/// by distinct HOTKEYs, not a busy per-packet payload) in an explicit,
/// non-performance-critical push step, so connect-per-request is acceptable
/// here regardless.
public static class BindControlOpcodes
{
    /// <summary>
    /// These strings are the opcode names the relay matches on, so their spelling must stay exact.
    /// </summary>
    public const string SetBind = "SETBIND";
    public const string ClearBind = "CLEARBIND";
    public const string ListBinds = "LISTBINDS";

    /// An upstream relay build that doesn't know an opcode replies this (its
    /// name the only per-opcode signal a strict-less, replace-whole source has —
    /// a JSON envelope is still byte-limited, so a relay old enough to lack
    /// binds rejects every envelope before parsing it and the opcode-name check
    /// alone cannot see the difference).
    public const string UnknownOpcodePrefix = "unknown opcode";
}

/// Transport seam for the input-bind opcodes — injected into
/// <see cref="VirtualInputService"/> so the push orchestration is testable
/// without the relay binary, matching how <c>VirtualInputService</c> is tested
/// with the null transport. The production <c>BindPipeTransport</c> (VALNOTRA.Desktop)
/// maps each call onto one <c>BindControlPipeClient</c> exchange.
public interface IBindTransport
{
    /// <summary>
    /// Every call is addressed by client pid and makes one relay exchange, with no state kept
    /// between calls.
    /// </summary>
    BindOpResult SetBind(int pid, HotkeyBind bind);
    /// <summary>
    /// ClearBind identifies a bind by name alone, while SetBind carries the whole HotkeyBind.
    /// </summary>
    BindOpResult ClearBind(int pid, string name);
    /// <summary>
    /// ListBinds has its own result type rather than a BindOpResult.
    /// </summary>
    BindListResult ListBinds(int pid);
}
