/*
 * Describes every step kind of the IC step vocabulary as a static table: each kind's arguments
 * with their types, required flags, defaults, choices and help text, plus a shared envelope of
 * arguments any step may carry. Small builder helpers create the spec objects that fill Kinds and
 * Envelope when the type is first touched, and a case-insensitive index over Kinds is built right
 * after them. Find and KnowsArg answer lookups against that index, and ToJson flattens both tables
 * into one JSON document. HasLiveMapping and Badge judge which parsed steps of a zone file the
 * live pack can run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace VALNOTRA.Bradetro.Ic;

/// <summary>
/// The IC step vocabulary, written down.
///
/// It says, for every step kind, which values it takes (text, a number, a yes/no, one of
/// a fixed choice, a point, a list of points, a requirement, JSON), which are needed, their
/// defaults and choices, and the help text shown for each.
/// </summary>
public static class BradetroIcStepCatalog
{
    /// <summary>
    /// Short aliases for the argument types, so each table row below fits on one line. They are
    /// constants, so the static field initializers can use them whatever their position. ToJson
    /// writes the enum member's own name, not the alias, so renaming an alias changes nothing in
    /// the export.
    /// </summary>
    private const BradetroIcArgType T = BradetroIcArgType.Text, N = BradetroIcArgType.Number, B = BradetroIcArgType.Bool,
        C = BradetroIcArgType.Choice, P = BradetroIcArgType.Point, PL = BradetroIcArgType.PointList,
        TL = BradetroIcArgType.TextList, Cond = BradetroIcArgType.Condition, J = BradetroIcArgType.Json;

    /// <summary>
    /// Builds one argument spec. The optional parameters come before the params choices, so a row
    /// with choices must spell out required and default first. For example, A("using", C, help,
    /// true, "nav", "nav", "campspot") gives Required true, Default "nav" and Choices [nav,
    /// campspot]. When no choices are passed, the array is empty and Choices is stored as null.
    /// WriteArg then leaves the choices key out instead of writing an empty list.
    /// </summary>
    private static BradetroIcArgSpec A(string n, BradetroIcArgType t, string help, bool req = false,
        string? dflt = null, params string[] choices) =>
        new() { Name = n, Type = t, Help = help, Required = req, Default = dflt, Choices = choices.Length == 0 ? null : choices };

    // Drawn in the panel but not read by the run.
    private static BradetroIcArgSpec I(string n, BradetroIcArgType t, string help, params string[] choices) =>
        new() { Name = n, Type = t, Help = help, Informational = true, Choices = choices.Length == 0 ? null : choices };

    /// <summary>
    /// Builds a regular kind spec from its name, its help and its argument rows, in the order
    /// given. IsFlow is left at its default here, and ToJson writes the arguments in exactly this
    /// order.
    /// </summary>
    private static BradetroIcKindSpec K(string kind, string help, params BradetroIcArgSpec[] args) =>
        new() { Kind = kind, Help = help, Args = args };

    /// <summary>
    /// Same as K, but it sets IsFlow to true. ToJson exports this as the flow key; in this table it
    /// is used for wait, repeat and forEach.
    /// </summary>
    private static BradetroIcKindSpec F(string kind, string help, params BradetroIcArgSpec[] args) =>
        new() { Kind = kind, Help = help, Args = args, IsFlow = true };

    /// <summary>Arguments every step carries, whatever its kind.</summary>
    public static readonly IReadOnlyList<BradetroIcArgSpec> Envelope = new[]
    {
        A("stepId", T, "Name used in logs and verdicts, e.g. named1 or named1.walk."),
        A("when", Cond, "Run the step only when this condition holds (LavishScript, JSON or a named condition)."),
        A("onFail", C, "What a failed step does: fail aborts the list, proceed carries on.", false, null, "fail", "proceed"),
        A("sendTo", T, "Run the step on other clients instead of this one (group / name / @role)."),
        A("throttleMs", N, "Minimum milliseconds between repeats of this step.", false, "0"),
        // Optional, for the editor's grouping of steps by encounter; the run ignores it.
        A("encounter", T, "Optional name of the encounter this step belongs to, for the editor's grouping. " +
            "When empty it is taken from the named steps. The run does not read it."),
    };

    /// <summary>Every step kind the vocabulary knows.</summary>
    public static readonly IReadOnlyList<BradetroIcKindSpec> Kinds = new[]
    {
        // ---- movement ------------------------------------------------------

        K("path", "Walk a list of points.",
            A("using", C, "How to get there: the nav mesh, or the camp spot (also sets the group's camp spot to each point).", true, "nav", "nav", "campspot"),
            A("spots", PL, "The points to visit, in order. Required unless route is given."),
            A("route", T, "A Huàn Routes route id (shipped or saved) to walk instead of spots. An unknown id is an error; the run holds on it."),
            A("howClose", N, "A point counts as reached within this many metres.", false, "2"),
            A("spotLimitMs", N, "Longest walk to one point, in milliseconds.", false, "30000"),
            A("onSpotTimeout", C, "What a point that is not reached in time does: retry it, proceed to the next, or fail the step.", false, "retry", "retry", "proceed", "fail"),
            A("waitForCombat", B, "Hold the walk while the group is in combat."),
            A("waitForStragglers", B, "Wait at each point until every living group member is there (a dead one is not waited for; one out of the zone pauses the run)."),
            A("groupWithin", N, "Everyone counts as there within this many metres.", false, "10"),
            A("groupLimitMs", N, "Pause the run if the group has not caught up at a point after this many milliseconds.", false, "120000"),
            A("exitOnActorAggro", T, "Stop walking when this actor aggroes.")),

        // ---- named mobs ----------------------------------------------------

        K("named", "Go to, pull and kill a named mob.",
            A("name", T, "Exact name of the mob.", true),
            A("spot", P, "Where the mob stands."),
            A("navTo", B, "Walk to the spot first."),
            I("boss", B, "Treat the mob as a boss. Not used by the run yet."),
            I("scanRadius", N, "Search radius in metres. Not used by the run yet."),
            I("scanHeight", N, "Search height in metres. Not used by the run yet."),
            A("pullLimitMs", N, "Give up the pull after this many milliseconds."),
            I("spawnWaitMs", N, "How long to wait for the mob to spawn. Not used by the run yet."),
            I("aliases", TL, "Other names the mob may appear under. Not used by the run yet."),
            A("limitMs", N, "Give up the fight after this many milliseconds."),
            // Fields kept from imported files; not yet used by the run.
            I("killOrder", J, "Imported (#2149): kill these, in order, before the step ends. Not used by the run yet."),
            I("extraTargets", J, "Imported (#2149): also kill these, lower priority. Not used by the run yet."),
            I("positionAround", T, "Imported (#2149): spread around the mob after the pull. Not used by the run yet."),
            I("noAutotarget", T, "Imported (#2149): do not put the mob on auto-target. Not used by the run yet."),
            I("hpMin", N, "Imported (#2149): engage only at or above this health percent. Not used by the run yet."),
            I("hpMax", N, "Imported (#2149): engage only at or below this health percent. Not used by the run yet.")),

        // ---- loot ----------------------------------------------------------

        K("loot", "Loot a chest or the shinies.",
            A("op", C, "What to loot.", true, "chest", "chest", "shinies"),
            I("boss", B, "Loot after a boss. Not used by the run yet."),
            A("within", N, "Only loot within this many metres."),
            A("limitMs", N, "Give up after this many milliseconds."),
            A("loot", C, lootRequiredHelp, false, null, "required")),

        // ---- zone movement -------------------------------------------------

        K("zoneOut", "Leave the zone.",
            A("op", C, "How to leave.", true, "door", "door", "auto", "endOfZone", "none"),
            A("name", T, "Name of the exit actor."),
            A("within", N, "Search radius in metres."),
            A("zoneLimitMs", N, "Give up waiting for the zone change after this many milliseconds."),
            A("searchWithin", N, "Look for the exit within this many metres.", false, "100"),
            A("walk", B, "Walk to the exit before clicking it (default: on for auto and endOfZone, off for door)."),
            A("destination", T, "When the exit opens a zone list: the row to pick, by text or number (empty = the last row)."),
            A("groupLimitMs", N, "After the zone change, wait this many milliseconds for the group to reach the same copy.", false, "120000")),

        K("zoneDoor", "Zone in: pick an entry in the open zone-door window and wait for the zone to change. Consequential: runs only in a zone run you start.",
            A("option", T, "The text of the entry in the zone-door window, e.g. Veksar: The Invasion.", true),
            A("zoneLimitMs", N, "Wait this long for the zone to change (0 = do not wait).", false, "120000"),
            A("skipInZone", T, "Skip the step when already in this zone (name or short name).")),

        // Consequential: it resets lockouts in every zone on the character until the
        // per-zone reset is captured live.
        K("zoneReset", "Reset EVERY resettable zone lockout on the character (all zones, not only this one) until the per-zone reset is captured live. " +
            "Consequential: runs only in a zone run you start, as the group leader or ungrouped, and not when the run option allow_reset is off.",
            A("op", C, "Which reset.", true, "all", "all"),
            A("allow", T, "Normally {{ic.options.allow_reset}}; false skips the reset."),
            A("who", T, "Who resets (the for-who).", false, "me"),
            A("manualText", T, "What to ask you to do by hand when group leadership cannot be read."),
            A("confirmMs", N, "Wait this many milliseconds for every member to confirm the reset.", false, "30000"),
            A("proofMs", N, "After the press, wait this many milliseconds for the zone lockout reader to show the reset clearing before deciding it did not take.", false, "15000")),

        K("instanceDefaults", "Apply your 'instance defaults' preset (the bot options a run needs) for this run only; they are put back when the run ends or stops. Lines are ticked on the pre-run summary and saved per character.",
            A("manualText", T, "What to ask you to do by hand when the preset cannot be applied.")),

        K("setup", "Repair the team at a Guild Mender within reach; with no mender in reach it becomes a manual step (you repair the team, then Continue).",
            A("op", C, "Which setup.", true, "repair", "repair"),
            A("who", T, "Who repairs (the for-who), normally igw:{{me}}.", false, "igw:{{me}}"),
            A("limitMs", N, "Longest wait for your own repair to finish.", false, "70000"),
            A("manualText", T, "What to ask you to do by hand when no mender is in reach.")),

        K("precast", "The leader casts its Pre-flagged abilities once, the same is relayed to the rest of the group, then the run waits. The run option 'Precast before each named' does this in front of every named step for you; place this step to do it somewhere else.",
            A("waitMs", N, "Wait this many milliseconds after the precast.", false, "0")),

        // ---- scripts -------------------------------------------------------

        K("runScript", "Start a script and move on after a short wait. A script that is not installed is reported, not run.",
            A("script", T, "The script name or path, e.g. MyRoutine.iss.", true),
            A("args", T, "Values for the script, separated by |. Not passed to file scripts."),
            A("waitMs", N, "Move on after this many milliseconds.", false, "2000")),

        // ---- abilities -----------------------------------------------------

        K("castAbility", "Have the chosen clients (sendTo) cast an ability.",
            A("ability", T, "Exact ability name, e.g. Tortoise Shell.", true),
            A("op", C, "How to cast: normal (empty), without the usual checks, on a player or on an NPC.", false, null, "nochecks", "onPlayer", "onNpc"),
            A("target", T, "The player or NPC for op onPlayer / onNpc.")),

        // A short fixed list of commands, not an arbitrary pass-through.
        K("gameCommand", "Have the chosen clients (sendTo, default this one) run one EverQuest 2 game command from a short fixed list (hide_illusion on / off). Any other command is refused when the file loads and again on the receiving client.",
            A("command", C, "The game command.", true, null, "hide_illusion on", "hide_illusion off")),

        // ---- teleporters ---------------------------------------------------

        K("teleporter", "Use a teleporter.",
            A("name", T, "Name of the teleporter actor.", true),
            A("landing", P, "Where you land."),
            A("walkOnto", B, "Walk onto the teleporter pad instead of clicking it from a distance."),
            A("limitMs", N, "Give up waiting to arrive after this many milliseconds.", false, "20000")),

        // ---- hunting -------------------------------------------------------

        K("hunt", "Hunt mobs near points until a condition ends it.",
            I("name", T, "Mob name to hunt. Not used by the run yet: every mob in range is hunted."),
            A("until", T, "Exact name of the actor whose spawn ends the hunt."),
            I("untilLine", T, "A chat line that ends the hunt. Not used by the run yet."),
            A("spots", PL, "Points to hunt around."),
            A("route", T, "A Huàn Routes route id (shipped or saved) to patrol instead of spots. An unknown id is an error; the run holds on it."),
            A("radius", N, "Only mobs within this many metres.", false, "35"),
            A("limitMs", N, "Stop after this many milliseconds.", false, "900000")),

        K("trash", "Clear trash mobs.",
            A("spots", PL, "Points to clear around."),
            A("radius", N, "Clear mobs within this many metres.", false, "30"),
            A("types", TL, "Actor types to clear (NPC, NamedNPC, Special). Default NPC: a named mob is never pulled unless NamedNPC is listed."),
            A("until", T, "Exact name of the actor whose spawn ends the clear."),
            A("whenEmpty", C, "What to do when no mob is left in range.", false, "done", "done", "wait"),
            A("quietMs", N, "With wait: finish after this many milliseconds with no mob.", false, "60000"),
            A("limitMs", N, "Stop after this many milliseconds.")),

        // ---- waits ---------------------------------------------------------

        K("waitForCombat", "Wait for combat to end.",
            A("limitMs", N, "Give up after this many milliseconds.", false, "60000"),
            A("onTimeout", C, "What a timeout does.", false, null, "fail", "proceed"),
            A("onNoProgress", C, "What a timeout does (read before onTimeout): fail fails the step; proceed or moveOn carries on.", false, null, "fail", "proceed", "moveOn"),
            // Group mode: the party gathers within range, out of combat and in the zone,
            // before the file moves on; still not ready at the limit pauses the run.
            A("group", B, "Wait for the whole group: everyone out of combat, in the zone and within groupWithin metres; not ready in time pauses the run."),
            A("groupWithin", N, "With group: everyone counts as there within this many metres.", false, "15"),
            A("for", T, "With group: what the group gathers for, named in the pause reason.")),

        K("waitForLoot", "Wait for the loot window to clear.",
            A("limitMs", N, "Give up after this many milliseconds.", false, "120000"),
            A("onTimeout", C, "What a timeout does.", false, null, "fail", "proceed")),

        K("reward", "Pick a reward.",
            A("choose", T, "Reward index or name.", true)),

        K("groupQuery", "Ask the group a question and publish the answer.",
            A("question", T, "What to ask: itemCount, abilityReady, slotResolve, or a LavishScript[\"${...}\"] expression."),
            A("item", T, "For itemCount: the item name."),
            A("ability", T, "For abilityReady: the ability name."),
            A("slot", T, "For slotResolve: the slot."),
            A("compare", T, "How an answer counts as yes against value (==, !=, >=, <=, >, <); empty = any non-empty answer."),
            A("value", T, "The value compare checks each answer against."),
            A("var", T, "Publish the answers under this name, as {{encounter.<var>.*}}."),
            A("limitMs", N, "Wait this many milliseconds for every answer.", false, "3000")),

        K("progress", "Record progress.",
            A("id", T, "The id recorded as done, so a resumed run skips the work it stands for."),
            I("op", C, "complete or skip. Not used by the run yet: the id is recorded as done either way.", "complete", "skip"),
            I("limitMs", N, "Give up after this many milliseconds. Not used by the run: a progress step only records its id."),
            I("onNoProgress", C, "What no progress does: fail fails the step; proceed or moveOn carries on. Not used by the run: a progress step only records its id.", "fail", "proceed", "moveOn"),
            I("onTimeout", C, "What a timeout does. Not used by the run: a progress step only records its id.", "fail", "proceed")),

        // ---- recovery ------------------------------------------------------

        K("recover", "Recover after a wipe.",
            A("op", C, "How to recover.", true, "revive", "revive", "evac", "callGH", "callHome"),
            I("mode", T, "Evac mode from an imported file (self / group / force). Not used by the run: the evac command decides.")),

        // ---- automation ----------------------------------------------------

        K("autotarget", "Change the auto-target lists and options.",
            A("op", T, "Operation, e.g. removeActor or setOutOfCombatScanning."),
            A("name", T, "Actor name."),
            A("radius", N, "Radius in metres."),
            A("hp", N, "Hit-point percent."),
            A("value", B, "Value for a set operation."),
            A("checkCollision", B, "Check collision."),
            A("aggroOnGroupOnly", B, "Only mobs aggroed on the group."),
            A("height", N, "Scan height in metres (op set)."),
            A("enabled", B, "Turn auto-target on or off (op set).")),

        K("campSpot", "Control the camp spot.",
            A("op", T, "Operation, e.g. setLoc or enable."),
            A("x", T, "X coordinate."),
            A("y", T, "Y coordinate."),
            A("z", T, "Z coordinate."),
            A("spot", T, "For op setLoc: the id or name of a saved camp spot (the same ones Harvest uses) instead of x, y, z; only in its own zone.")),

        K("actorInteract", "Target or click an actor.",
            A("op", C, "What to do.", false, "target", "target", "doubleClick", "applyVerb", "walkTo", "replyDialog"),
            A("name", T, "Actor name."),
            A("id", T, "Actor id (templates allowed)."),
            A("verb", T, "The verb for op applyVerb, e.g. use or open."),
            A("zoneMove", B, "The click moves the group to another zone (a zone-in / zone-out door): runs only in a zone run you start."),
            A("idQuery", T, "Actor id by a LavishScript query that answers the id, for an actor with no name (the Veksar wheel)."),
            A("verify", B, "For op applyVerb: wait for the group out of combat first, check the turn (the progress bar must run its length) and repeat when it did not take; attempts sets the tries."),
            A("combatWaitMs", N, "With verify: longest wait for the group to be out of combat, in milliseconds.", false, "120000"),
            I("spot", P, "Optional: where the actor stands (x, y, z). The route check uses it to flag a click far from the route; the run ignores it."),
            A("at", T, "For a zoneMove applyVerb: where the door really is, as x,y,z; the door is then clicked only within reach of it."),
            A("reach", N, "With at: click the door only within this many metres of it.", false, "3"),
            A("attempts", N, "With at: how many times to try the click.", false, "3"),
            A("clickWaitMs", N, "With at: how long to wait for the loading screen after each click, in milliseconds.", false, "5000"),
            A("walkLimitMs", N, "With at: longest walk to the door, in milliseconds.", false, "45000"),
            A("howClose", N, "For op walkTo: stop within this many metres of the actor.", false, "2"),
            A("limitMs", N, "For op walkTo: longest walk, in milliseconds; with loot required: longest wait for the loot window."),
            A("waitMs", N, "For op replyDialog: how long to wait for the dialog to open, in milliseconds.", false, "5000"),
            A("expectMs", N, "For op replyDialog: how long to watch the chat for expectChat, in milliseconds.", false, "8000"),
            A("choice", N, "For op replyDialog: the reply to press (1 = the first, as shown)."),
            A("expectChat", T, "For op replyDialog: a system chat line containing this text confirms the reply (else the run pauses)."),
            A("loot", C, lootRequiredHelp, false, null, "required"),
            A("lockedNeeds", T, "For op applyVerb on a chest: what a locked chest needs. When the game says the chest is held shut, the run holds and names this."),
            A("needsLootFrom", T, "Loot this step needs from earlier steps: entries 'stepId,stepId=Name' separated by |. A named step or its loot step that was skipped or not run is named in the hold reason."),
            A("lockedChat", T, "The chat text that means the chest is locked (default: held tightly shut)."),
            A("lockedMs", N, "How long to watch the chat for the locked text after the verb.", false, "4000")),

        K("movement", "Change movement mode.",
            A("op", T, "Operation, e.g. setRunMode."),
            A("mode", C, "Movement mode.", false, "run", "run", "walk")),

        K("ogreBotUIOption", "Set a Bradetro UI option.",
            A("op", C, "Empty = set the option; restore = put back the value it had before this file set it.", false, null, "restore"),
            A("id", T, "Option id."),
            A("value", T, "New value.")),

        K("raw", "Run a console command.",
            A("command", T, "The command line.", true),
            A("script", T, "A script to hand off to."),
            A("expand", C, "lavish: fill in game data such as ${Actor[...].ID} when the step runs; the line is not sent if a value reads empty.", false, null, "lavish"),
            I("spot", P, "Optional, for an apply_verb line: where the actor stands (x, y, z). The route check uses it; the run ignores it.")),

        K("announce", "Say a message.",
            A("message", T, "The text (templates allowed).", true)),

        K("comment", "A label for people reading the file; does nothing.",
            A("text", T, "The label text.")),

        K("unmapped", "An imported step with no engine equivalent: a manual step. A run pauses here and shows the original text; you Continue, Skip or Stop.",
            A("kind", T, "The original step kind.", true),
            A("reason", T, "Why it has no equivalent.", true),
            A("source", J, "The original step, verbatim.")),

        // ---- flow ----------------------------------------------------------

        F("wait", "Wait for a time or a condition.",
            A("wait", T, "ms for a fixed wait, or a condition.", true, "ms"),
            A("limitMs", N, "Longest wait in milliseconds.", true, "1000"),
            A("onTimeout", C, "What a timeout does.", true, "proceed", "fail", "proceed"),
            A("gatherAfterMs", N, "A group-distance wait only: after this many ms with someone still out of range, camp-spot the group onto the leader."),
            A("pullZone", N, "A group-in-zone wait only: 1 = when the group is split, once, tell the group to go to the IC character's zone (ChangeZoneTo).")),

        F("repeat", "Repeat nested steps.",
            A("repeat", J, "{times} or {until, max, limitMs}; limitMs ends an until loop after that many milliseconds.", true),
            A("steps", J, "Nested steps.")),

        F("forEach", "Run nested steps for each point or actor.",
            A("forEach", J, "{spots|find, as, max}.", true),
            A("steps", J, "Nested steps.")),
    };

    /// <summary>The loot required hover text: shared by the loot and actorInteract kinds.</summary>
    private const string lootRequiredHelp = "required: looting is turned on for this step on the character that runs it " +
        "(whatever the run's loot option says), the loot window is accepted, and the previous setting is put back. " +
        "For a step that opens a chest or picks up an item a later step needs.";

    /// <summary>
    /// Case-insensitive index over Kinds, so Find("PATH") and Find("path") return the same spec. It
    /// must stay below Kinds, because static field initializers run in text order; placed above, it
    /// would see Kinds still null when ToDictionary runs. ToDictionary throws on a duplicate key,
    /// so two kinds whose names differ only by case would make the type fail to initialize, and
    /// every member of the class would then throw.
    /// </summary>
    private static readonly Dictionary<string, BradetroIcKindSpec> ByKind =
        Kinds.ToDictionary(k => k.Kind, StringComparer.OrdinalIgnoreCase);

    /// <summary>Find a kind by name, null where the vocabulary has never heard of it.</summary>
    public static BradetroIcKindSpec? Find(string? kind) =>
        kind != null && ByKind.TryGetValue(kind, out BradetroIcKindSpec? spec) ? spec : null;

    /// <summary>True when the argument name is read by the kind or the envelope.</summary>
    public static bool KnowsArg(string? kind, string arg) =>
        Envelope.Any(e => string.Equals(e.Name, arg, StringComparison.OrdinalIgnoreCase))
        || (Find(kind)?.Accepts(arg) ?? false);

    /// <summary>The whole table, as JSON: <c>{kinds:[{kind,flow,help,args:[{name,type,required,default,choices,help}]}],envelope:[...]}</c>.</summary>
    public static string ToJson()
    {
        using MemoryStream ms = new();
        using Utf8JsonWriter w = new(ms);
        // Root object of the export. Its keys are written in a fixed order: kinds, then envelope.
        // Inside each kind the order is kind, flow, help, helpKey, args, and the arguments follow
        // the table order, so a reader sees kinds and arguments exactly as listed above.
        w.WriteStartObject();
        w.WriteStartArray("kinds");
        foreach (BradetroIcKindSpec kind in Kinds)
        {
            w.WriteStartObject();
            w.WriteString("kind", kind.Kind);
            // flow is written for every kind. It is true only for kinds built with F.
            w.WriteBoolean("flow", kind.IsFlow);
            w.WriteString("help", kind.Help);
            // Translation key for the kind's help, built from the kind name as declared, e.g.
            // ic.kind.zoneOut. The English help is written just above it, so the text travels with
            // the key.
            w.WriteString("helpKey", "ic.kind." + kind.Kind);
            w.WriteStartArray("args");
            // Each argument is written with its kind's name, which WriteArg puts into the
            // argument's help key, e.g. ic.help.path.spots.
            foreach (BradetroIcArgSpec a in kind.Args)
                WriteArg(w, a, kind.Kind);
            w.WriteEndArray();
            w.WriteEndObject();
        }

        w.WriteEndArray();
        w.WriteStartArray("envelope");
        // Envelope arguments are passed a null kind, so their help keys use env in its place, e.g.
        // ic.help.env.throttleMs. They are written once here, not repeated inside any kind's args.
        foreach (BradetroIcArgSpec a in Envelope)
            WriteArg(w, a, null);
        w.WriteEndArray();
        w.WriteEndObject();
        // Flush is needed before the stream is read. The writer buffers its output, and the using
        // declarations dispose it only after the return expression has run, so without this call
        // ToArray would see an incomplete or empty document.
        w.Flush();
        // The writer produced UTF-8 bytes, so decoding them as UTF-8 gives back the JSON text.
        // ToArray copies the whole stream, whatever its current position.
        return System.Text.Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>
    /// Writes one argument as a JSON object. name, type, required, help and helpKey are always
    /// present. default and choices appear only when set, and info appears only for informational
    /// rows. A reader must therefore treat an absent key as meaning no default, no fixed choices,
    /// or a value the run does read.
    /// </summary>
    private static void WriteArg(Utf8JsonWriter w, BradetroIcArgSpec a, string? kind)
    {
        w.WriteStartObject();
        w.WriteString("name", a.Name);
        // The type is the enum member's name in lower case, with no separators: Number becomes
        // number and PointList becomes pointlist. Renaming an enum member changes the exported
        // type string.
        w.WriteString("type", a.Type.ToString().ToLowerInvariant());
        // required is written even when false, so every argument object carries it; none of the
        // envelope rows sets it.
        w.WriteBoolean("required", a.Required);
        // Only a null default is left out. For example, throttleMs exports "0", while stepId has
        // no default key.
        if (a.Default != null)
            w.WriteString("default", a.Default);
        // Choices is null for rows built without choices. So stepId gets no choices key at all,
        // while onFail gets ["fail","proceed"].
        if (a.Choices != null)
        {
            w.WriteStartArray("choices");
            foreach (string c in a.Choices)
                w.WriteStringValue(c);
            w.WriteEndArray();
        }

        // help comes after choices and is always written: the English text from the table row.
        w.WriteString("help", a.Help);
        // A value the run does not read.
        if (a.Informational)
            w.WriteBoolean("info", true);
        // The key the help is translated with; the English text rides along above.
        w.WriteString("helpKey", "ic.help." + (kind ?? "env") + "." + a.Name);
        w.WriteEndObject();
    }

    /// <summary>
    /// True when the live pack can run this step: its kind has a live engine mapping, it is
    /// not fanned out to other clients, and a step whose live meaning depends on which op it
    /// carries (recover, actorInteract, forEach) is checked too.
    /// </summary>
    public static bool HasLiveMapping(IcStep? step)
    {
        // A null step is never live.
        if (step == null) return false;
        // A non-empty SendTo rules the step out before its kind is even looked at. Even an
        // announce or comment step aimed at other clients reports false, while a SendTo of null or
        // empty text counts as absent.
        if (!string.IsNullOrEmpty(step.SendTo)) return false;
        // The op is trimmed so padding such as " revive " still matches below. It stays null when
        // Get yields null, and an op made only of spaces becomes empty.
        string? op = step.Args.Get("op")?.Trim();
        // The switch is on the parsed step's kind enum, not on the catalog's kind names. A kind
        // added to Kinds stays not live until a case is added here.
        switch (step.Kind)
        {
            // Only the script key is tested, through Has. The command text itself is not
            // inspected.
            case IcStepKind.Raw:
                // A raw line runs unless it hands off to a script.
                return !step.Args.Has("script");

            // These kinds are live whatever their arguments hold; their op and other values are
            // not read. For example, a loot step with op shinies passes just as one with op chest
            // does.
            case IcStepKind.Named:
            case IcStepKind.Loot:
            case IcStepKind.Teleporter:
            case IcStepKind.Hunt:
            case IcStepKind.WaitForCombat:
            case IcStepKind.WaitForLoot:
            case IcStepKind.Reward:
            case IcStepKind.Progress:
            case IcStepKind.Announce:
            case IcStepKind.Comment:
            case IcStepKind.Precast:
            case IcStepKind.Wait:
            case IcStepKind.Repeat:
                return true;

            // The op is compared case-insensitively after the trim, so Revive passes. evac,
            // callGH, callHome and a step with no op at all return false, even though the catalog
            // lists revive as the default op.
            case IcStepKind.Recover:
                // Only revive has a live side.
                return string.Equals(op, "revive", StringComparison.OrdinalIgnoreCase);

            // A null op, an empty one, or one that was only spaces before the trim passes, as does
            // target in any case. doubleClick, applyVerb, walkTo and replyDialog return false.
            case IcStepKind.ActorInteract:
                // Only target (the default op) and empty have a live side.
                return string.IsNullOrEmpty(op) || string.Equals(op, "target", StringComparison.OrdinalIgnoreCase);

            // Only a forEach over fixed points is live. With Find set, the result is false. With
            // ForEach null, the first test passes, but null > 0 is false in C#, so the step is
            // rejected. With Find null and, say, three spots the result is true; with zero spots
            // it is false.
            case IcStepKind.ForEach:
                return step.ForEach?.Find == null && step.ForEach?.Spots.Count > 0;

            // Every kind not listed above is not live, for example path, zoneOut, castAbility or
            // unmapped.
            default:
                return false;
        }
    }

    /// <summary>How many of a file's steps the live pack can run, and how many steps it has in all.</summary>
    public static (int LiveOps, int Total) Badge(IcZoneFile? file)
    {
        // Two running counts: total counts every step AllSteps yields, and live counts only those
        // HasLiveMapping accepts, so live never exceeds total.
        int live = 0, total = 0;
        // A null file gives (0, 0), the same badge as a file with no steps.
        if (file == null) return (0, 0);
        // Steps are judged one by one with HasLiveMapping. A step with SendTo set counts toward
        // total but never toward live.
        foreach (IcStep step in file.AllSteps())
        {
            total++;
            if (HasLiveMapping(step)) live++;
        }

        // Example: a file whose steps are a path, a named, a loot with sendTo set and a comment
        // gives (2, 4). path has no case in the switch, the loot step is sent to other clients,
        // and the named and comment steps are live.
        return (live, total);
    }
}
