using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;
using Microsoft.Maui.Platform;
namespace VALNOTRA.Desktop.Pages;

/// <summary>
/// 계정 관리 화면 — Launch 좌측 ContentDialog 에서 떼어 독립 탭으로 승격한 Frame1.
/// 데이터 바인딩은 CharactersViewModel 그대로 — Characters 가 사용자 입장의 "계정" 이라
/// 클래스명·생성자는 유지하되 화면 표기만 "계정 관리" 로.
/// </summary>
public partial class AccountsPage : ContentPage, ITabPage
{
    public AccountsPage(CharactersViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;

        // Frame1 단축키 — Alt+N 추가, Alt+F 필터 입력 이동
        KeyboardAccess.Accelerate(this, "N", true, () =>
        {
            // The shortcut does not pass through a button's enabled state, so the command's own
            // CanExecute is checked before running it.
            if (vm.AddCmd.CanExecute(null)) vm.AddCmd.Execute(null);
        });
        KeyboardAccess.Accelerate(this, "F", true, () => FilterBox.Focus());
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Activation runs on every appearance, not just once in the constructor.
        if (BindingContext is CharactersViewModel vm) vm.Activate();
    }

    public void OnTabLeft()
    {
        // Leaving the tab resets the view model, so the next visit starts from a fresh state
        // rather than leftover input.
        if (BindingContext is CharactersViewModel vm) vm.ResetForNextOpen();
    }
}
