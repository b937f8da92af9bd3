namespace VALNOTRA.Bradetro.Ic;

/// <summary>A loaded instance file with its verdict and its manual (unmapped) steps, for the editor page.</summary>
public sealed class BradetroIcInstanceFile
{
    public sealed record UnmappedStep(string Path, string Kind, string Reason, string Raw);

    public IcZoneFile File { get; }
    public bool Ok => File.Validation.Ok;
    public IReadOnlyList<string> Errors => File.Validation.Errors;
    public IReadOnlyList<string> Warnings => File.Validation.Warnings;
    public IEnumerable<IcLintIssue> Issues => File.Validation.Issues;
    public IReadOnlyList<UnmappedStep> Unmapped { get; }

    private BradetroIcInstanceFile(IcZoneFile file, IReadOnlyList<UnmappedStep> unmapped) { File = file; Unmapped = unmapped; }

    public static BradetroIcInstanceFile Load(string text, string label)
    {
        var file = IcParser.Parse(text, label);
        var unmapped = new List<UnmappedStep>();
        void Walk(List<IcStep> list)
        {
            foreach (var s in list)
            {
                if (s.Kind == IcStepKind.Unmapped)
                    unmapped.Add(new UnmappedStep(s.SourcePath ?? "", s.Args.Get("kind") ?? "?", s.Args.Get("reason") ?? "",
                        IcManualText.RawOf(s.Args.Get("source") ?? "")));
                Walk(s.Steps);
            }
        }
        foreach (var list in new[] { file.Enter, file.Steps, file.Exit, file.OnWipe, file.AfterWipe }) Walk(list);
        return new BradetroIcInstanceFile(file, unmapped);
    }
}
