namespace VALNOTRA.Bradetro.Ic;

/// The kind of value an argument takes.
public enum BradetroIcArgType
{
    Text,
    Number,
    Bool,
    Choice,
    Point,
    PointList,
    TextList,
    Condition,
    Json,
}

/// A file format that can be read and summarized.
public interface IBradetroIcFormat
{
    /// <summary>
    /// FilePattern selects which files this format reads. Summarize receives the file text plus a
    /// display label.
    /// </summary>
    string FilePattern { get; }
    BradetroIcFileSummary Summarize(string json, string label);
}

/// Asks the user how to go on at a manual step.
public interface IIcManualPrompter
{
    /// <summary>
    /// stopRequested lets the prompt end early when a stop is asked for during the wait.
    /// </summary>
    IcManualAnswer Ask(IcManualPrompt prompt, Func<bool> stopRequested);
}

/// The user's answer at a manual step.
public enum IcManualAnswer
{
    /// <summary>
    /// Continue is zero, the default answer.
    /// </summary>
    Continue,
    Skip,
    Stop,
}

/// How a raw expression is used.
public enum IcRawExprUse
{
    Evaluated,
    Text,
    Breaking,
}

/// The kind of a step.
public enum IcStepKind
{
    Path,
    Named,
    Loot,
    ZoneOut,
    Teleporter,
    Hunt,
    Trash,
    WaitForCombat,
    WaitForLoot,
    Reward,
    GroupQuery,
    Progress,
    Recover,
    Autotarget,
    CampSpot,
    ActorInteract,
    Movement,
    OgreBotUIOption,
    Raw,
    Announce,
    Comment,
    Unmapped,
    ZoneDoor,
    RunScript,
    CastAbility,
    GameCommand,
    ZoneReset,
    Setup,
    InstanceDefaults,
    Precast,
    Wait,
    Repeat,
    ForEach,
    Unknown,
    NavigatePath,
}
