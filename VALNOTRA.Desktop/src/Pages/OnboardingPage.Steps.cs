using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class OnboardingPage
{
    /// <summary>One step in the steps column: its mark, number and title; a tap selects it.</summary>
    private object LoadDataTemplate()
    {
        Style? S(string key) => Application.Current?.Resources.TryGetValue(key, out var v) == true ? v as Style : null;
        var mark = new Label { Style = S("RowStatus"), WidthRequest = 20 };
        mark.SetBinding(Label.TextProperty, nameof(OnboardingStep.Mark));
        var title = new Label { Style = S("RowName") };
        title.SetBinding(Label.TextProperty, nameof(OnboardingStep.Title));
        var detail = new Label { Style = S("RowDetail") };
        detail.SetBinding(Label.TextProperty, nameof(OnboardingStep.Detail));
        var row = new HorizontalStackLayout { Spacing = 8, Padding = new Thickness(0, 4), Children = { mark, new VerticalStackLayout { Children = { title, detail } } } };
        var tap = new TapGestureRecognizer();
        tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(OnboardingStep.SelectCmd));
        row.GestureRecognizers.Add(tap);
        return row;
    }
}
