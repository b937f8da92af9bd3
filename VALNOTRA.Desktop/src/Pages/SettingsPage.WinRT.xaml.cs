using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

[WinRT.WinRTExposedType(typeof(WinRT.YS_DesktopVtableClasses.YS_Desktop_Pages_LaunchPageWinRTTypeDetails))]
[WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.Data.INotifyPropertyChanged")]

public partial class SettingsPage : ContentPage, ITabPage { private sealed partial class ju{public ju(){}}}
