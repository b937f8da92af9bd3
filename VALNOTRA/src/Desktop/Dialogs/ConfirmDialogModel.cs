namespace VALNOTRA.Desktop.Dialogs;

/// <summary>
/// Pure behavior of the shared confirmation dialog, testable without a UI framework.
///
/// The two shared rules (a destructive/far-reaching question puts the cancel action first
/// and shows a danger frame and icon) are derived here rather than configured per call-site,
/// so a future far-reaching question cannot forget either one.
/// </summary>
public sealed class ConfirmDialogModel
{
    /// <summary>
    /// "No answer": a question closed from the title bar picks neither button and the caller
    /// holds the window open instead. An alert always has an answer (<see cref="EscapeIndex"/>).
    /// </summary>
    public const int CancelIndex = -1;

    /// <summary>A plain two-button question with no extra answers.</summary>
    public ConfirmDialogModel(string title, string message, string accept, string cancel, ConfirmKind kind)
        : this(title, message, accept, cancel, kind, null, false) { }

    /// <summary>
    /// <paramref name="extraAnswers"/> are answers BETWEEN decline and accept, in order: index 1..n
    /// (2 buttons when empty, the classic question). They render as text buttons, never the
    /// kind's own accent widget, so "start/save" reads unmistakably as not-apply.
    /// <paramref name="isAlert"/> makes this a one-button notice rather than a question.
    /// </summary>
    public ConfirmDialogModel(string title, string message, string accept, string cancel,
        ConfirmKind kind, IReadOnlyList<string>? extraAnswers, bool isAlert)
    {
        // Null texts become "", so Announcement and the button captions never see null.
        Title = title ?? "";
        Message = message ?? "";
        AcceptText = accept ?? "";
        CancelText = cancel ?? "";
        Kind = kind;
        // A null list gives an empty one, which is the plain two-button question.
        ExtraAnswers = extraAnswers ?? [];
        IsAlert = isAlert;
    }

    /// <summary>Middle answers between the decline (0) and accept (last) buttons, in order.</summary>
    public IReadOnlyList<string> ExtraAnswers { get; }

    /// <summary>A notice: one button, no cancel action.</summary>
    public bool IsAlert { get; }

    /// <summary>
    /// The answer Escape and the title-bar close button pick, as an index into the answers the
    /// dialog shows: a notice must close but has one answer, which is its single button, so
    /// closing reads as "dismissed". A question returns <see cref="CancelIndex"/>: no answer,
    /// the window holds open, so closing a question with X can never mean either button.
    /// </summary>
    public int EscapeIndex => IsAlert ? 0 : CancelIndex;

    public string Title { get; }

    public string Message { get; }

    public string AcceptText { get; }

    public string CancelText { get; }

    public ConfirmKind Kind { get; }

    /// <summary>True for the far-reaching variant: the cancel action is emphasized.</summary>
    public bool IsFarReaching => Kind == ConfirmKind.FarReaching;

    /// <summary>False for the far-reaching variant: the accept action is rendered unfilled (outline).</summary>
    public bool AcceptIsFilled => Kind == ConfirmKind.Normal;

    /// <summary>The red danger frame + icon shown only for the far-reaching variant.</summary>
    public bool ShowDangerFrame => IsFarReaching;

    /// <summary>
    /// Escape always cancels, so it can never silently confirm either variant.
    /// </summary>
    public bool EscapeResult => false;

    /// <summary>
    /// Keyboard focus at open: a destructive/far-reaching confirmation starts on cancel, so a
    /// reflexive Enter cancels instead of confirming; the ordinary variant starts on the
    /// action that was asked for.
    /// </summary>
    public ConfirmFocus InitialFocus => IsFarReaching ? ConfirmFocus.Cancel : ConfirmFocus.Accept;

    /// <summary>
    /// Enter (and Space) activate exactly the control that holds focus: the ordinary variant
    /// starts on the confirming action, the shared far-reaching variant starts on cancel.
    /// Follows from <see cref="InitialFocus"/> rather than being configured per call-site.
    /// </summary>
    public bool EnterConfirms => InitialFocus == ConfirmFocus.Accept;

    /// <summary>What automation announces: the title, followed by the message when there is one.</summary>
    public string Announcement => Message.Length == 0 ? Title : Title + " " + Message;
}

/// <summary>
/// Serializes dialogs so only one from the same queue is ever live. A dialog that arrives while
/// another from the SAME queue is still on screen waits its turn rather than stacking a second
/// window on top. Different queues do not coordinate, so a modal never waits behind an unrelated
/// dialog on another window.
///
/// One queue per view-model instance, not one static queue: every dialog that parents to the same
/// window gates against that window's queue, while another window's dialogs proceed independently.
/// </summary>
public sealed class DialogQueue
{
    /// <summary>
    /// A single slot means one dialog at a time. SemaphoreSlim does not promise to release waiters
    /// in arrival order.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Counts dialogs still waiting for the gate as well as the one on screen.
    /// </summary>
    private int _waiting;

    /// <summary>Dialogs currently queued or on screen (0 when idle).</summary>
    public int Pending => Volatile.Read(ref _waiting);

    /// <summary>
    /// Run one dialog exclusively. <paramref name="show"/> is invoked once the gate is held,
    /// so the dialog appears only when no other is on screen.
    /// </summary>
    public async Task<T> RunAsync<T>(Func<Task<T>> show)
    {
        // Incremented before waiting so Pending already includes a dialog that is still queued.
        Interlocked.Increment(ref _waiting);
        try
        {
            // Without the caller's context, show may start on a pool thread when the gate was
            // contended. A show that touches UI must marshal itself.
            await _gate.WaitAsync().ConfigureAwait(false);
            // Released in finally so a dialog that faults or is cancelled still frees the queue
            // for the next one.
            try { return await show().ConfigureAwait(false); }
            finally { _gate.Release(); }
        }
        finally
        {
            // The outer finally keeps the count right even when WaitAsync itself throws.
            Interlocked.Decrement(ref _waiting);
        }
    }
}
