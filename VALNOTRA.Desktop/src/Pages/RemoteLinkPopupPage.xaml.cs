/*
 * Shows the connection code as eight single-digit Entry boxes tied to the view model's code entry.
 * Each box edit is passed to that entry, and each entry change rewrites every box and moves focus.
 * An invisible marker keeps empty boxes non-empty, so a backspace in an empty-looking box can
 * still be detected. Event handlers are attached in the constructor, detached when this page's own
 * modal is popped, and the page closes itself when a link comes up.
 */
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.Pages;

/// <summary>
/// 接続コードを8枠に分けて入力するポップアップ。設定行と閉じる行もここにある。
/// </summary>
public partial class RemoteLinkPopupPage : ContentPage
{
    /// <summary>
    /// A zero-width space put into empty boxes. Deleting it leaves a length of 0, which is treated
    /// as a backspace in that box.
    /// </summary>
    const string Marker = "\u200B";

    readonly RemoteLinkViewModel _vm;
    readonly Entry[] _boxes = new Entry[LinkCode.Length];
    /// <summary>
    /// Set while box text is written from code, so the TextChanged events this causes are ignored.
    /// </summary>
    bool _busy;

    public RemoteLinkPopupPage(RemoteLinkViewModel vm)
    {
        InitializeComponent();
        BindingContext = _vm = vm;
        for (int i = 0; i < LinkCode.Length; i++)
        {
            // Copied so each lambda captures its own box index and not the shared loop variable.
            int index = i;
            // The right margin of 14 after the fourth box splits the code into two groups of four.
            var box = new Entry
            {
                WidthRequest = 44, HeightRequest = 52, FontSize = 22,
                HorizontalTextAlignment = TextAlignment.Center,
                MaxLength = 9,
                Margin = new Microsoft.Maui.Thickness(0, 0, i == 3 ? 14 : 6, 6),
                Text = Marker,
            };
            SemanticProperties.SetDescription(box, string.Format(
                LocalizationResourceManager.Current["A11y_CodeBox"], i + 1));
            box.TextChanged += (_, e) => OnBoxChanged(index, e.NewTextValue ?? "");
            _boxes[i] = box;
            Boxes.Children.Add(box);
            // 数字なのでショートカット（←→）は使わず、8枠の中だけ移動する。
            KeyboardAccess.ArrowsBetween(box,
                () => index > 0 ? _boxes[index - 1] : null,
                () => index < 7 ? _boxes[index + 1] : null);
        }
        // ESCでもモーダルを閉じる。
        KeyboardAccess.CloseOnEscape(this, () => Navigation.PopModalAsync());
        _vm.Entry.Changed += Redraw;
        // アプリから接続が来たら自分で閉じる。
        _vm.LinkCameUp += OnLinkCameUp;
        // OSの✕などでモーダルが閉じたときに購読を外すため。
        var window = Application.Current?.Windows.FirstOrDefault();
        if (window != null)
            window.ModalPopped += OnModalPopped;
        Redraw();
    }

    /// <summary>
    /// 表示されるたびに接続コードを用意する。
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        _ = _vm.EnsureCodeAsync();
    }

    /// <summary>
    /// 接続が来たら、このページが前面になるのを待ってから入力を戻して閉じる。
    /// </summary>
    void OnLinkCameUp()
    {
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            int tries = 0;
            // Polls up to 20 times, 150 ms apart, until this page is the current page. If it still
            // isn't, the page is left open.
            while (tries < 20 && Shell.Current?.CurrentPage != this)   // 20×150=3秒
            {
                await Task.Delay(150);
                tries++;
            }
            if (Shell.Current?.CurrentPage != this)
                return;
            _vm.Entry.Reset();
            try
            {
                await Navigation.PopModalAsync();
            }
            catch
            {
            }
        });
    }

    void OnBoxChanged(int i, string text)
    {
        if (_busy)
            return;
        _busy = true;
        try
        {
            // Empty text means the marker itself was deleted. Otherwise the marker is removed and
            // the remaining characters go to the entry. Text that was only the marker is ignored
            // and causes no redraw.
            if (text.Length == 0)
                _vm.Entry.Backspace(i);
            else
            {
                string typed = text.Replace(Marker, "");
                if (typed.Length > 0)
                    _vm.Entry.Enter(i, typed);
                else
                    return;
            }
        }
        finally
        {
            _busy = false;
        }
        Redraw();
    }

    void Redraw()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _busy = true;
            try
            {
                // A slot value of 0 counts as empty and shows the marker instead of a digit.
                for (int i = 0; i < LinkCode.Length; i++)
                    _boxes[i].Text = _vm.Entry[i] == 0 ? Marker : _vm.Entry[i].ToString();
            }
            finally
            {
                _busy = false;
            }
            _boxes[Math.Clamp(_vm.Entry.Focus, 0, 7)].Focus();
            _vm.ConnectCmd.RaiseCanExecuteChanged();
        });
    }

    void OnModalPopped(object? sender, ModalPoppedEventArgs e)
    {
        // ModalPopped fires for any modal on the window, so handlers are released only when this
        // page is popped.
        if (!ReferenceEquals(e.Modal, this))
            return;
        _vm.Entry.Changed -= Redraw;
        _vm.LinkCameUp -= OnLinkCameUp;
        if (sender is Window window)
            window.ModalPopped -= OnModalPopped;
    }

    async void OnCloseClicked(object? sender, System.EventArgs e)
    {
        await Navigation.PopModalAsync();
    }

    async void OnSettingsClicked(object? sender, System.EventArgs e)
    {
        // The popup closes first, so settings open on the page underneath it.
        await Navigation.PopModalAsync();
        _vm.OpenSettingsCmd.Execute(null);
    }
}
