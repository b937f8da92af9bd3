using System.Reflection;
using Microsoft.UI.Input;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Hand cursor over enabled buttons, the "not allowed" cursor over disabled ones.
/// </summary>
internal static class PointerCursors
{
    // UIElement.ProtectedCursor is not public, so it is reached by reflection.
    private static readonly PropertyInfo ProtectedCursorProperty = typeof(Microsoft.UI.Xaml.UIElement)
        .GetProperty("ProtectedCursor", BindingFlags.Instance | BindingFlags.NonPublic);

    public static void Register()
    {
        Microsoft.Maui.Handlers.ButtonHandler.Mapper.AppendToMapping("YsPointerCursor",
            (h, _) =>
            {
                var button = h.PlatformView;
                Apply(button);
                // The mapper can rerun for the same button, so detach before attaching to keep one
                // subscription.
                button.IsEnabledChanged -= OnEnabledChanged;
                button.IsEnabledChanged += OnEnabledChanged;
            });
    }

    /// <summary>
    /// Only Button platform views subscribe in Register, so this cast holds.
    /// </summary>
    private static void OnEnabledChanged(object sender, Microsoft.UI.Xaml.DependencyPropertyChangedEventArgs e) =>
        Apply((Microsoft.UI.Xaml.Controls.Button)sender);

    private static void Apply(Microsoft.UI.Xaml.Controls.Button button)
    {
        try
        {
            var shape = button.IsEnabled
                ? InputSystemCursorShape.Hand
                : InputSystemCursorShape.UniversalNo;
            // ProtectedCursorProperty is null when the property cannot be found. The cursor is then left
            // unchanged, and any other failure is swallowed.
            ProtectedCursorProperty?.SetValue(button, InputSystemCursor.Create(shape));
        }
        catch
        {
            // Cursor feedback is cosmetic - best effort.
        }
    }
}
