/*
 * Builds the label used as the template for each detail row on the sessions page, showing the
 * row's string and applying a shared app style when one exists.
 */
namespace VALNOTRA.Desktop.Pages;

using Microsoft.Extensions.Logging;
using Microsoft.Maui.Graphics;
using Microsoft.Win32;
using System.Net.Http;
using VALNOTRA.Control;
using VALNOTRA.Control.Forms;
using VALNOTRA.Control.WinUI;
using VALNOTRA.Core.ExclusiveWindow;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.RemoteLink.Protocol;
using MessageBox = VALNOTRA.Control.YSMessageBox;
using Screen = VALNOTRA.Control.Screen;

public partial class SessionsPage : ContentPage
{
    private sealed partial class Sessions管理详情Rt
    {
        internal object LoadDataTemplate()
        {
            Label label852 = new Label();
            // The lambda returns its input, so the label shows the row's binding context itself,
            // which must be a string.
            label852.SetBinding(Label.TextProperty, static (string detail) => detail);
            // When there is no current app, the key is missing or the resource isn't a Style, the
            // label keeps its default look.
            if (Application.Current?.Resources.TryGetValue("RowDetail", out var rowDetail) == true && rowDetail is Style style)
            {
                label852.Style = style;
            }
            return label852;
        }
    }
}
