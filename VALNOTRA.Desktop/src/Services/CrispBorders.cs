using Microsoft.Maui;
using Microsoft.Maui.Handlers;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Native drawing behavior that must survive MAUI property re-application: every Button and
/// Border platform view rounds its layout to whole pixels, and buttons draw their background
/// inside the border edge, so fills and strokes stay crisp.
/// </summary>
internal static class CrispBorders
{
    public static void Register()
    {
        // Appended mappings run again whenever MAUI re-applies button properties, so these
        // settings are restored after every remap.
        ButtonHandler.Mapper.AppendToMapping("YsCrispBorder", (h, _) =>
        {
            var b = h.PlatformView;
            b.UseLayoutRounding = true;
            // Drawing the background inside the border edge stops the fill from bleeding under a
            // semi-transparent stroke.
            b.BackgroundSizing = Microsoft.UI.Xaml.Controls.BackgroundSizing.InnerBorderEdge;
        });
        BorderHandler.Mapper.AppendToMapping("YsCrispBorder", (h, _) =>
        {
            h.PlatformView.UseLayoutRounding = true;
        });
    }
}
