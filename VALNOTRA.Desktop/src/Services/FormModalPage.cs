using Microsoft.Maui.Layouts;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The desktop host's FORM presentation: a full-window modal page with one input per
/// <see cref="FormField"/>, checked by <see cref="FormResult.Check"/> before it closes. Cancel,
/// Escape or a pop without an answer give null.
/// </summary>
public sealed class FormModalPage : ContentPage
{
    private readonly TaskCompletionSource<FormResult?> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly FormRequest _request;
    private readonly List<Action<FormResult>> _readers = new();
    private readonly Label _error;

    public Task<FormResult?> Result => _tcs.Task;

    private static Style? S(string key) =>
        Application.Current?.Resources.TryGetValue(key, out var o) == true ? o as Style : null;

    public FormModalPage(FormRequest request)
    {
        _request = request;
        Title = request.Title;
        BackgroundColor = Color.FromRgba(10, 9, 14, 153);

        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Children.Add(new Label { Text = request.Title, Style = S("SectionTitle"), FontSize = 18, FontAttributes = FontAttributes.Bold });
        if (!string.IsNullOrEmpty(request.Message))
            stack.Children.Add(new Label { Text = request.Message, Style = S("RowDetail"), LineBreakMode = LineBreakMode.WordWrap });
        foreach (var field in request.Fields)
            AddField(stack, field);

        _error = new Label { Style = S("WarningText"), IsVisible = false, LineBreakMode = LineBreakMode.WordWrap };
        stack.Children.Add(_error);

        var accept = new Button { Text = request.AcceptText, Style = S("BtnPrimary"), Margin = new Thickness(0, 0, 12, 4) };
        var cancel = new Button { Text = request.CancelText, Style = S("TextLink"), Margin = new Thickness(0, 0, 0, 4) };
        accept.Clicked += async (_, _) => await AcceptAsync();
        cancel.Clicked += async (_, _) => await FinishAsync(null);
        stack.Children.Add(new FlexLayout { Wrap = FlexWrap.Wrap, JustifyContent = FlexJustify.End, Children = { accept, cancel } });

        var panel = new Border
        {
            Style = S("Floating"),
            MaximumWidthRequest = 520, MinimumWidthRequest = 320,
            Padding = new Thickness(24, 20),
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            Content = new ScrollView { Content = stack },
        };
        Content = new Grid { Padding = new Thickness(16), Children = { panel } };

        KeyboardAccess.CloseOnEscape(this, () => _ = FinishAsync(null));
        Disappearing += (_, _) => Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(250), () =>
        {
            try { if (!Navigation.ModalStack.Contains(this)) _tcs.TrySetResult(null); } catch { _tcs.TrySetResult(null); }
        });
    }

    private void AddField(Layout stack, FormField f)
    {
        stack.Children.Add(new Label { Text = f.Label, Style = S("FieldLabel") });
        switch (f.Kind)
        {
            case FormFieldKind.Choice:
                var picker = new Picker { ItemsSource = f.Options.ToList(), SelectedItem = f.Options.Contains(f.Value) ? f.Value : null };
                if (f.Options.Count == 0) picker.Title = FormTexts.NothingToChoose(k => LocalizationResourceManager.Current[k]);
                stack.Children.Add(picker);
                _readers.Add(r => { r.Values[f.Key] = picker.SelectedItem as string ?? ""; });
                break;
            case FormFieldKind.MultiChoice:
                var boxes = new List<(string Option, CheckBox Box)>();
                foreach (var option in f.Options)
                {
                    var box = new CheckBox { IsChecked = f.Selected.Contains(option) };
                    boxes.Add((option, box));
                    stack.Children.Add(new HorizontalStackLayout { Spacing = 4, Children = { box, new Label { Text = option, VerticalOptions = LayoutOptions.Center } } });
                }
                if (f.Options.Count == 0)
                    stack.Children.Add(new Label { Text = FormTexts.NothingToChoose(k => LocalizationResourceManager.Current[k]), Style = S("Hint") });
                _readers.Add(r => { r.Lists[f.Key] = boxes.Where(b => b.Box.IsChecked).Select(b => b.Option).ToList(); });
                break;
            case FormFieldKind.Toggle:
                var sw = new Switch { IsToggled = string.Equals(f.Value, "true", StringComparison.OrdinalIgnoreCase) };
                stack.Children.Add(sw);
                _readers.Add(r => { r.Values[f.Key] = sw.IsToggled ? "true" : "false"; });
                break;
            default:
                var entry = new Entry { Text = f.Value, Placeholder = f.Placeholder, IsPassword = f.Kind == FormFieldKind.Password };
                stack.Children.Add(entry);
                _readers.Add(r => { r.Values[f.Key] = entry.Text ?? ""; });
                break;
        }
        if (!string.IsNullOrEmpty(f.Hint))
            stack.Children.Add(new Label { Text = f.Hint, Style = S("Hint"), LineBreakMode = LineBreakMode.WordWrap });
    }

    private async Task AcceptAsync()
    {
        var result = new FormResult();
        foreach (var read in _readers) read(result);
        var problem = result.Check(_request, k => LocalizationResourceManager.Current[k]);
        _error.Text = problem ?? "";
        _error.IsVisible = problem != null;
        if (problem == null) await FinishAsync(result);
    }

    private async Task FinishAsync(FormResult? answer)
    {
        if (!_tcs.TrySetResult(answer)) return;
        try
        {
            var ms = Navigation.ModalStack;
            if (ms.Count > 0 && ms[^1] == this)
                await Navigation.PopModalAsync(animated: false);
        }
        catch { }
    }
}
