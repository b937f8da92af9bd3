using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Pages;

/// <summary>The in-app approval screen, presented modally. Closing it is just popping the page. The full screen
/// scrim comes from the page background.
/// 
/// It resolves a Task with the content (for the dialog service to send) instead of publishing it.</summary>
public partial class RemoteBundleAskPage
{
    private readonly VALNOTRA.Desktop.Diagnostics.Bundle.ReportProblemViewModel _vm;
    private readonly TaskCompletionSource<string?> _result = new();
    private readonly DateTime _deadline;

    private IDispatcherTimer? _timer;

    public RemoteBundleAskPage(
        VALNOTRA.Desktop.Diagnostics.Bundle.ReportProblemViewModel vm,
        string              peer,
        CancellationToken   ct,
        DateTime            deadlineUtc)
    {
        InitializeComponent();

        _vm = vm;
        _deadline = deadlineUtc;
        BindingContext = vm;

        var L = LocalizationResourceManager.Current;
        TitleLabel.Text   = string.Format(L["RemoteBundle_AskTitleFmt"], peer);
        Title = TitleLabel.Text;
        WhoLabel.Text     = string.Format(L["RemoteBundle_AskWhoFmt"],   peer);
        NamesLabel.Text   = L["RemoteBundle_Names"];
        NamesHintLabel.Text = L["RemoteBundle_NamesOff"];

        // The names hint follows the names toggle.
        vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(VALNOTRA.Desktop.Diagnostics.Bundle.ReportProblemViewModel.IncludeCharacterNames))
                NamesHintLabel.Text = L[vm.IncludeCharacterNames
                    ? "RemoteBundle_NamesOn" : "RemoteBundle_NamesOff"];
        };

        DeclineButton.Text = L["RemoteBundle_Decline"];
        AllowButton.Text   = L["RemoteBundle_AllowOnce"];

        // Esc declines.
        Services.KeyboardAccess.CloseOnEscape(this, () => Finish(allow: false));

        // The screen reader only sees this as a page swap, so say what it is and what to do.
        Services.KeyboardAccess.Announce(TitleLabel.Text + " " + WhoLabel.Text);

        // Rounds up and clamps at zero: 4.2 s left shows 5, and a passed deadline shows 0.
        // Reaching zero does not finish the page; only cancellation, Esc or the buttons do.
        void Tick() => CountdownLabel.Text = string.Format(L["RemoteBundle_Countdown"],
            Math.Max(0, (int)Math.Ceiling((_deadline - DateTime.UtcNow).TotalSeconds)));

        // Fills the label at once instead of leaving it blank for the first second.
        Tick();
        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (_, _) => Tick();
        _timer.Start();

        // Cancellation callbacks can run off the UI thread, so the decline is posted to the main
        // thread before it touches the page or navigation.
        ct.Register(() => MainThread.BeginInvokeOnMainThread(async () => await Finish(allow: false)));

        _ = vm.LoadAsync();
    }

    /// <summary>The approved content, or null when refused or run out.</summary>
    public Task<string?> Result => _result.Task;

    /// <summary>Completes then pops. Completing FIRST makes a second press a no-op, and a failed save stays on the
    /// screen with the content intact rather than sending nothing.</summary>
    private async Task Finish(bool allow)
    {
        if (_result.Task.IsCompleted) return;

        string? content = null;
        if (allow)
        {
            content = await _vm.SaveAsync();
            if (content is null) return;
        }
        // Only the first completer pops. If cancellation finishes while SaveAsync is awaited, the
        // later allow path returns here instead of popping twice.
        if (!_result.TrySetResult(content)) return;

        _timer?.Stop();
        // The result is already set, so the awaiting caller still gets its value if the pop fails.
        try { await Navigation.PopModalAsync(); } catch { }
    }

    private async void OnAllow(object? sender, EventArgs e) => await Finish(allow: true);

    private async void OnDecline(object? sender, EventArgs e) => await Finish(allow: false);
}
