/*
 * Page bound to a LinkingViewModel that asks it to refresh its links whenever localization
 * properties change.
 */
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

public partial class LinkingPage : ContentPage
{
    public LinkingPage(LinkingViewModel vm)
    {
        InitializeComponent();
        // Bindings in the page's markup resolve against this view model.
        BindingContext = vm;

        // 语言切换时强制刷新页面上的本地化 Label
        LocalizationResourceManager.Current.PropertyChanged += (_, _) => vm.RefreshLinks();
    }
}
