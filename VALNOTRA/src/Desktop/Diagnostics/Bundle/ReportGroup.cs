using VALNOTRA.Desktop.Mvvm;

namespace VALNOTRA.Desktop.Diagnostics.Bundle;

/// <summary>Group row of the report: label, item count, total size and a read-only item list, with a per-group inclusion flag that notifies the owner when changed.</summary>
public sealed class ReportGroup : ObservableBase
{
    private readonly Action<ReportGroup, bool> _changed;
    private bool _included;

    public ReportGroup(string label, int count, long size, bool included,
        IReadOnlyList<BundleItem> items, Action<ReportGroup, bool> changed)
    {
        // The initial value goes into the field directly, so construction never calls _changed.
        Label = label; Count = count; Size = size; _included = included; Items = items; _changed = changed;
    }

    public string Label { get; }
    public int Count { get; }
    public long Size { get; }
    public IReadOnlyList<BundleItem> Items { get; }
    public string SizeText => ReportProblemViewModel.FormatSize(Size);

    /// <summary>Per-group inclusion (user consent = this checkbox).</summary>
    public bool Included
    {
        get => _included;
        // The owner is notified only when Set reports a change, so assigning the current value
        // again doesn't call _changed.
        set { if (Set(ref _included, value)) _changed(this, value); }
    }
}
