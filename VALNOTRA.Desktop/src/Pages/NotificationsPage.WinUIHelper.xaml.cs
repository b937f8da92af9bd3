#if !MACCATALYST && !IOS && !ANDROID
using Microsoft.UI.Xaml.Data;
using WinRT;
#endif
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

/// <summary>
/// 通知历史页面
/// </summary>
public partial class NotificationsPage : ContentPage
{
    private sealed partial class Helper
    {
    }
}
