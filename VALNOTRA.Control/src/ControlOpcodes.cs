/*
 * Each control request opcode is a string constant, so senders and the dispatcher match on one
 * spelling. Being const, each value is copied into every assembly that references it at compile
 * time, so changing a literal means rebuilding both sides.
 */
namespace VALNOTRA.Control
{
    /// <summary>
    /// Request opcode literals shared by the desktop senders and the payload
    /// dispatcher.
    /// </summary>
    public static class ControlOpcodes
    {
        /// <summary>
        /// All literals here are distinct. A new opcode must not reuse one, or two request kinds
        /// would share one wire value.
        /// </summary>
        public const string Ping = "PING";
        public const string EnableCombatLog = "ENABLE_COMBAT_LOG";
        public const string Exec = "EXEC";
        public const string Eval = "EVAL";
        public const string Status = "STATUS";
        public const string Perf = "PERF";
        public const string UiJs = "UIJS";
        public const string RunScript = "RUNSCRIPT";
        public const string EndScript = "ENDSCRIPT";
        public const string Login = "LOGIN";
        public const string Login2 = "LOGIN2";
        public const string Press = "PRESS";
        public const string Revive = "REVIVE";
        public const string Actors = "ACTORS";
        public const string Effects = "EFFECTS";
        public const string ZoneReuse = "ZONEREUSE";
        public const string Health = "HEALTH";
        /// <summary>Vtable dump probe: one region's scan, on request.</summary>
        public const string VtableDump = "VTABLEDUMP";
        public const string MoveTo = "MOVETO";
        public const string Relay = "RELAY";
        public const string Quest = "QUEST";
        public const string Travel = "TRAVEL";
        public const string SetBind = "SETBIND";
        public const string ClearBind = "CLEARBIND";
        public const string ListBinds = "LISTBINDS";

        public const string QaMouse = "QAMOUSE";

        /// <summary>Snapshot of the desktop's alert channels.</summary>
        public const string Alerts = "ALERTS";

        /// <summary>
        /// The wire literal is not derived from the member name, so match on this constant rather
        /// than on a spelled-out name.
        /// </summary>
        public const string BackgroundInput = "MB3";
    }
}
