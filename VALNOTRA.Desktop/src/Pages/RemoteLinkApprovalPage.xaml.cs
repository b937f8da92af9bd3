/*
 * A modal page that asks the user to approve an incoming remote-control request and hands the
 * answer back as a Task<bool>. The constructor fills the localized labels and shows the
 * requester's IP in bold monospace. It also starts a one-second dispatcher timer that shows the
 * seconds left until the UTC deadline, and registers the cancellation token as a denial. Allow,
 * Deny, Escape and cancellation all go through Finish, which settles the result once, stops the
 * timer and pops the modal. Allow also copies the trust checkbox onto the shared request info
 * before settling.
 */
using Microsoft.Maui.Controls.Shapes;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.RemoteLink;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.ViewModels;

namespace VALNOTRA.Desktop.Pages;

/// <summary>远控发起时的授权弹窗。
///     <para>说明对端能做与不能做的事，可勾选信任此来源；倒计时显示距调用方给出的截止时刻
///     （UTC）还剩几秒。取消令牌触发时视为拒绝并关闭。</para>
///     <para><b>键盘：</b>⎋ 拒绝；打开时播报标题和请求方，让屏幕阅读器听得到请求本身。</para></summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class RemoteLinkApprovalPage : ContentPage
{
    /// <summary>
    /// Completed at most once, by Finish; callers await it through Result.
    /// </summary>
    private readonly TaskCompletionSource<bool> _result = new();
    private readonly DateTime _deadline;
    private readonly RemoteAskInfo _who;
    private IDispatcherTimer? _timer;

    public RemoteLinkApprovalPage(RemoteLinkViewModel vm, RemoteAskInfo who, CancellationToken ct,
        DateTime deadlineUtc)
    {
        InitializeComponent();
        var L = LocalizationResourceManager.Current;
        TitleLabel.Text = vm.AskTitle;
        var line = vm.AskWho(who);
        WhoLabel.Text = line;
        // 对端 IP 单独用等宽粗体显示，便于辨认。
        var at = who.Ip.Length == 0 ? -1 : line.IndexOf(who.Ip, StringComparison.Ordinal);
        if (at >= 0)
            WhoLabel.FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span { Text = line[..at] },
                    new Span { Text = who.Ip, FontFamily = "Consolas", FontAttributes = FontAttributes.Bold },
                    new Span { Text = line[(at + who.Ip.Length)..] }
                }
            };
        CanLabel.FormattedText = Para(L["RemoteLink_AskCanLabel"],  L["RemoteLink_AskCanText"],  "TkGood");
        NeverLabel.FormattedText = Para(L["RemoteLink_AskNeverLabel"], L["RemoteLink_AskNeverText"], "TkBad");
        DenyButton.Text = L["RemoteLink_Deny"];
        AllowButton.Text = L["RemoteLink_Allow"];
        TrustLabel.Text = L["RemoteLink_TrustThis"];
        TrustHintLabel.Text = L["RemoteLink_TrustThisHint"];
        TrustBox.SetValue(SemanticProperties.DescriptionProperty, L["RemoteLink_TrustThis"]);
        _who = who;
        KeyboardAccess.CloseOnEscape(this, () => _ = Finish(false));
        KeyboardAccess.Announce(TitleLabel.Text + " " + WhoLabel.Text);
        _deadline = deadlineUtc;
        void Tick()
        {
            // Rounds up, so 0.2 s left still shows 1, and clamps at 0 once the deadline has
            // passed.
            CountdownLabel.Text = string.Format(L["RemoteLink_AskTimeoutFmt"],
                Math.Max(0, (int)Math.Ceiling((_deadline - DateTime.UtcNow).TotalSeconds)));
        }

        Tick();
        _timer = Dispatcher.CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(1);
        _timer.Tick += (_, _) => Tick();
        _timer.Start();
        // The token callback may run off the UI thread, so Finish is marshalled onto the main
        // thread.
        ct.Register(() => MainThread.BeginInvokeOnMainThread(async () => await Finish(false)));
    }

    /// <summary>标签加粗并取资源里的颜色，正文用默认样式。</summary>
    private static FormattedString Para(string label, string text, string colorKey)
    {
        // Falls back to white when there is no application, the key is missing, or the resource is
        // not a Color.
        var color = Application.Current?.Resources.TryGetValue(colorKey, out var v) == true
                    && v is Microsoft.Maui.Graphics.Color c
                        ? c
                        : Microsoft.Maui.Graphics.Colors.White;
        return new FormattedString
        {
            Spans =
            {
                new Span { Text = label + " ", FontAttributes = FontAttributes.Bold, TextColor = color },
                new Span { Text = text }
            }
        };
    }

    public Task<bool> Result => _result.Task;

    private async Task Finish(bool allow)
    {
        // A later call, such as cancellation after a click, returns here, so the timer is stopped
        // and the page popped only once.
        if (!_result.TrySetResult(allow)) return;
        _timer?.Stop();
        try
        {
            // Pop failures are swallowed because the result has already been set.
            await Navigation.PopModalAsync();
        }
        catch
        {
        }
    }

    private async void OnAllow(object? sender, EventArgs e)
    {
        // Trust is written to the shared RemoteAskInfo before the result completes, so the
        // awaiting caller already sees it.
        _who.Trust = TrustBox.IsChecked;
        await Finish(true);
    }

    private async void OnDeny(object? sender, EventArgs e)
    {
        await Finish(false);
    }
}
