namespace VALNOTRA.Bradetro.Ic;

// One pending step that only a person can finish, as the UI shows it.
public sealed class IcManualPrompt
{
    public int Index { get; set; }
    public string Path { get; set; }
    public string StepId { get; set; }
    public string Kind { get; set; }
    public string Text { get; set; }        // what to do, in plain words
    public string Reason { get; set; }      // why it is not automatic
    public string Command { get; set; }
    /// <summary>
    /// Nested is the number of child steps under this step.
    /// </summary>
    public int Nested { get; set; }

    /// <summary>
    /// The members from here on are set only by the keyed SetNote overload; otherwise they keep
    /// their defaults.
    /// </summary>
    public string TextKey { get; set; }
    public string ReasonKey { get; set; }
    public string[] Args { get; set; }
    public bool Retry { get; set; }
    public bool NoSkip { get; set; }
    public Func<string> Resolved { get; set; }
    public Action<IcManualAnswer> Answered { get; set; }
}
