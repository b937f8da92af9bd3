using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
#if WINDOWS
using KeyboardNavigationMode = Microsoft.UI.Xaml.Input.KeyboardNavigationMode;
#endif
using VALNOTRA.Desktop.Dialogs;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The desktop host's DIALOG presentation. A full-window modal page — one window still —
/// carrying a heading (the accessible name), the message, and the styled action buttons; Escape
/// answers with the model's escape index.
/// </summary>
public sealed class ConfirmModalPage : ContentPage
{
    /// <summary>
    /// Continuations run asynchronously so a caller awaiting Choice never resumes inline inside a
    /// click handler or the Disappearing callback that sets the result.
    /// </summary>
    private readonly TaskCompletionSource<int> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Button _accept;
    private readonly Button _cancel;
    private readonly ConfirmDialogModel _model;

    /// <summary>True if the user accepted (answer 0).</summary>
    public async Task<bool> ResultAsync() => await _tcs.Task == 0;

    /// <summary>The caller-answer index: 0 = accept, 1 + i = <c>ExtraAnswers[i]</c>,
    /// -1 = cancelled.</summary>
    public Task<int> Choice => _tcs.Task;

    /// <summary>
    /// Looks up a resource style by key; a missing key or a non-Style value yields null, so the
    /// control keeps its default look.
    /// </summary>
    private static Style? S(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var o) == true ? o as Style : null;

    /// <summary>
    /// A theme color by key, else the given hex; a resource of another type also falls back.
    /// </summary>
    private static Color C(string key, string fallback) =>
        Application.Current?.Resources.TryGetValue(key, out var o) == true && o is Color c ? c : Color.FromArgb(fallback);

    public ConfirmModalPage(ConfirmDialogModel model)
    {
        _model = model;
        Title = model.Title;
        // Alpha 153 of 255 is about 60% opacity, so the app behind stays faintly visible.
        BackgroundColor = Color.FromRgba(10, 9, 14, 153);  // a dialog overlay

        var heading = new Label { Text = model.Title, LineBreakMode = LineBreakMode.WordWrap, Style = S("SectionTitle"), FontSize = 18, FontAttributes = FontAttributes.Bold };
        if (model.ShowDangerFrame) heading.TextColor = C("TkBad", "#FFB3B3");
        SemanticProperties.SetHeadingLevel(heading, SemanticHeadingLevel.Level1);

        // An empty message hides the label so the stack's spacing doesn't leave a blank gap.
        var message = new Label { Text = model.Message, LineBreakMode = LineBreakMode.WordWrap, Style = S("RowDetail"), IsVisible = model.Message.Length > 0 };

        // An alert has no visible Cancel, so Accept drops its right margin and sits flush at the
        // end.
        _accept = new Button { Text = model.AcceptText, Style = S(model.AcceptIsFilled ? "BtnPrimary" : "BtnDestructive"), Margin = new Thickness(0, 0, model.IsAlert ? 0 : 12, 4) };
        _cancel = new Button { Text = model.CancelText, Style = S("TextLink"), Margin = new Thickness(0, 0, 0, 4) };
        SemanticProperties.SetDescription(_accept, model.AcceptText);
        SemanticProperties.SetDescription(_cancel, model.CancelText);
        _accept.Clicked += async (_, _) => await FinishAsync(0);
        _cancel.Clicked += async (_, _) => await FinishAsync(-1);
        _cancel.IsVisible = !model.IsAlert;

        var actions = new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.End };
        actions.Children.Add(_accept);
        // Extra answers are appended before Cancel; the index a click returns is the list position + 1.
        for (var i = 0; i < model.ExtraAnswers.Count; i++)
        {
            // Captured per iteration so each button returns its own index; with two extras, the
            // second returns 2.
            var idx = i + 1;
            var extra = new Button { Text = model.ExtraAnswers[i], Style = S("BtnSecondary"), Margin = new Thickness(0, 0, 12, 4) };
            SemanticProperties.SetDescription(extra, model.ExtraAnswers[i]);
            extra.Clicked += async (_, _) => await FinishAsync(idx);
            actions.Children.Add(extra);
        }
        actions.Children.Add(_cancel);

        var stack = new VerticalStackLayout { Spacing = 8, Children = { heading, message, actions } };
        actions.Margin = new Thickness(0, 4, 0, 0);

        var panel = new Border
        {
            Style = S("Floating"),
            MaximumWidthRequest = 480, MinimumWidthRequest = 320,
            Padding = new Thickness(24, 20),
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            Content = stack,
        };
        if (model.ShowDangerFrame) panel.Stroke = C("TkDestructiveLine", "#B0605F");
        SemanticProperties.SetDescription(panel, model.Title);

        TrapTab(stack);

        Content = new Grid { Padding = new Thickness(16), Children = { panel } };

        // Escape is this dialog's cancel VERB, not its Cancel button: the model names the answer.
        KeyboardAccess.CloseOnEscape(this, () => FinishAsync(model.EscapeIndex));

        // Focus is only settable once the page is loaded; the model picks Cancel or Accept as the
        // starting control.
        Loaded += (_, _) => { (model.InitialFocus == ConfirmFocus.Cancel ? _cancel : _accept).Focus(); KeyboardAccess.Announce(model.Announcement); };
        // The 250 ms delay lets a pop finish before the stack is checked; a page still on the
        // stack gets no answer here.
        Disappearing += (_, _) => Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(250), () =>
        {
            // A modal popped by navigation with no answer published — dismiss, never a hang.
            try { if (!Navigation.ModalStack.Contains(this)) _tcs.TrySetResult(-1); } catch { _tcs.TrySetResult(-1); }
        });
    }

    /// <summary>Trap Tab INSIDE the modal: the host's platform view cycles Tab among the dialog's
    /// own controls. Pinned now if the handler exists, else once it attaches.</summary>
    private static void TrapTab(VisualElement host)
    {
        void Pin()
        {
#if WINDOWS
            if (host.Handler?.PlatformView is Microsoft.UI.Xaml.UIElement e)
                e.TabFocusNavigation = KeyboardNavigationMode.Cycle;
#endif
        }
        // Before a handler exists there is no platform view to set, so pinning waits for
        // HandlerChanged.
        if (host.Handler is not null) Pin();
        else host.HandlerChanged += (_, _) => Pin();
    }

    /// <summary>Publish <paramref name="answer"/> and pop this page. Idempotent — a double signal
    /// (an action then the disappearing guard) keeps the first answer.</summary>
    private async Task FinishAsync(int answer)
    {
        // A second signal returns here without popping, keeping the first answer and avoiding a
        // double pop.
        if (!_tcs.TrySetResult(answer)) return;
        try
        {
            var ms = Navigation.ModalStack;
            // Pops only when this page is the top modal, so another modal pushed above it is never
            // closed by mistake.
            if (ms.Count > 0 && ms[^1] == this)
                await Navigation.PopModalAsync(animated: false);
        }
        catch { /* already closed — the Disappearing guard finishes the job */ }
    }
}
