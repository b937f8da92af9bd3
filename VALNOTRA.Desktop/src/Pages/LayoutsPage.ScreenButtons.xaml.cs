/*
 * Builds the item template for the layouts page's screen-selection buttons. Each button shows a
 * ScreenOption's display text and sends that option to the ancestor LayoutsViewModel's
 * SelectScreenCmd. It switches to accent colors while IsSelected is true. Styles and colors are
 * looked up on the page first, then on the application.
 */
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

/// <summary>多屏布局页。详见 <see cref="LayoutsViewModel"/>。</summary>
public partial class LayoutsPage : ContentPage
{
    /// <summary>屏幕选择按钮模板：显示屏幕名称，选中时高亮。</summary>
    private DataTemplate CreateScreenButtonTemplate() => new DataTemplate(() =>
    {
        var button = new Button();
        button.SetBinding(Button.TextProperty, new Binding(nameof(ScreenOption.Display)));
        button.SetValue(VisualElement.StyleProperty, FindResource("BtnSecondary"));
        button.Margin = new Thickness(0, 0, 8, 8);
        // The button's own context is the ScreenOption item, so the command is taken from the
        // nearest ancestor whose BindingContext is a LayoutsViewModel.
        button.SetBinding(Button.CommandProperty, new Binding(
            "SelectScreenCmd",
            source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(LayoutsViewModel))));
        // The path "." passes the whole bound ScreenOption as the parameter.
        button.SetBinding(Button.CommandParameterProperty, new Binding("."));

        var selectedTrigger = new DataTrigger(typeof(Button))
        {
            Binding = new Binding(nameof(ScreenOption.IsSelected)),
            Value = "True",
        };
        selectedTrigger.Setters.Add(new Setter
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = FindResource("TkAccent"),
        });
        selectedTrigger.Setters.Add(new Setter
        {
            Property = Button.TextColorProperty,
            Value = FindResource("TkGround"),
        });
        button.Triggers.Add(selectedTrigger);

        return button;
    });

    private object? FindResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;
        // Falls back to application-wide resources, and returns null if neither level has the key
        // or there is no current application.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }
}
