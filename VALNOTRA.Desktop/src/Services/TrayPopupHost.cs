/*
 * Runs a tray popup built from a main form and an optional submenu form, positioned on the
 * cursor's monitor. Show closes any earlier popup, then reads the DPI scale and work area, builds
 * the navigator and places the main form. Hover, Click and Key go through the navigator, and Apply
 * closes, fires an entry or re-syncs. Sync creates, moves or removes the submenu form to match the
 * navigator. Calls that can re-enter (showing, activating, syncing) run between _life.Enter and
 * Unwound, so a close requested inside them is applied only when the outermost call unwinds.
 * _closing stays set from CloseCore until the next Show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VALNOTRA.Desktop.Services
{
    /// <summary>
    /// 主/副菜单窗体管家 + 交互状态机的接线处。
    /// </summary>
    internal sealed class TrayPopupHost
    {
        /// <summary>
        /// Receives the chosen entry after Close has been requested.
        /// </summary>
        private readonly Action<TrayEntry> _invoke;
        /// <summary>
        /// Text lookup by key; only "Tray_MenuName" is requested, and its result is passed to each
        /// form.
        /// </summary>
        private readonly Func<string, string> _text;
        private TrayPopupForm? _main;
        private TrayPopupForm? _sub;
        private TrayPopupNavigator? _nav;
        /// <summary>
        /// Working area of the cursor's screen in device pixels; both the main and submenu
        /// placements are kept inside it.
        /// </summary>
        private PxRect _work;
        private bool _closing;

        // 像素 ↔ 逻辑换算：布局与尺寸常量为逻辑像素，窗体的 SetBounds 为设备像素，
        // 换算只发生在"算出来交给窗口"处。
        private float _scale = 1f;
        // 可重入 / 已关闭 / 失焦分支由 TrayPopupLifecycle 状态机统一处理。
        private readonly TrayPopupLifecycle _life = new TrayPopupLifecycle();
        /// <summary>
        /// _syncing marks a Sync on the stack; _syncAgain asks that outer call to run SyncOnce once
        /// more.
        /// </summary>
        private bool _syncing;     // Sync 重入时只置位，离栈后再算一轮
        private bool _syncAgain;

        /// <summary>量出光标所在显示器的像素比例。失败退 1。</summary>
        [DllImport("shcore.dll")]
        private static extern int GetDpiForMonitor(IntPtr hMonitor, int type, out uint x, out uint y);
        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromPoint(System.Drawing.Point pt, uint flags);

        /// <summary>
        /// Uses the nearest monitor (flag 2) and effective DPI (type 0); 144 DPI gives 1.5. Any
        /// exception, or a result other than 0, falls back to 1.
        /// </summary>
        private static float ScaleAt(System.Drawing.Point p)
        {
            try
            {
                if (GetDpiForMonitor(MonitorFromPoint(p, 2), 0, out var x, out _) == 0 && x > 0)
                    return x / 96f;
            }
            catch { }
            return 1f;
        }

        public TrayPopupHost(Action<TrayEntry> invoke, Func<string, string> text)
        {
            _invoke = invoke;
            _text = text;
        }

        /// <summary>
        /// Reports the state of the main form only; the submenu is not considered.
        /// </summary>
        public bool IsOpen => _main is { IsDisposed: false };

        public void Show(IReadOnlyList<TrayEntry> entries)
        {
            Close();

            var pt = System.Windows.Forms.Cursor.Position;
            var screen = Screen.FromPoint(pt);
            // The scale from the cursor's monitor is used by every Px call until the next Show.
            _scale = ScaleAt(pt);
            _work = new PxRect(screen.WorkingArea.X, screen.WorkingArea.Y,
                screen.WorkingArea.Width, screen.WorkingArea.Height);
            var edge = TrayPopupPlacement.EdgeOf(
                new PxRect(screen.Bounds.X, screen.Bounds.Y, screen.Bounds.Width, screen.Bounds.Height), _work);

            _nav = new TrayPopupNavigator(entries);
            var (_, total) = TrayPopupLayout.Measure(entries);
            // Logical sizes become device pixels here; at scale 1.5 the margin Px(8) is 12.
            var rect = TrayPopupPlacement.Place(pt.X, pt.Y, Px(TrayPopupLayout.Width), Px(total), _work, edge, Px(8));

            // Clears the latch set by the previous session's CloseCore, so this session can close.
            _closing = false;
            _main = new TrayPopupForm(this, false, entries, _scale, _text("Tray_MenuName"), TrayPopupLayout.Width);
            _main.SetBounds(rect.X, rect.Y, rect.Width, rect.Height);
            // Show and Activate can raise deactivation or close requests re-entrantly; inside the
            // bracket they are held until Unwound.
            _life.Enter();
            try
            {
                _main.Show();                 // 只此一次 Activate：键盘/焦点属于主菜单
                _main.Activate();             // 副菜单只用 ShowNoActivate。
                TrayPopupForm.Foreground(_main.Handle);
            }
            catch (ObjectDisposedException) { _life.RequestClose(); }
            finally { Unwound(); }
            // Unwound may have closed the popup already, and then no submenu sync is attempted.
            if (_closing) return;
            Sync();
        }

        /// <summary>
        /// Rounds to the nearest pixel: 260 at scale 1.25 becomes 325.
        /// </summary>
        private int Px(int logical) => (int)Math.Round(logical * _scale);

        public TrayPopupNavigator? Nav => _nav;

        public void Close()
        {
            if (_closing) return;
            // A false result means an Enter bracket is still open; Unwound then runs CloseCore
            // when it leaves.
            if (!_life.RequestClose()) return; // 重入中：由最外层离栈时收尾。
            CloseCore();
        }

        /// <summary>状态 CLOSING 的落地：冻结入口、销毁两枚窗体。只能由 Close 与 Unwound 调用。</summary>
        private void CloseCore()
        {
            if (_closing) return;
            // Set before the forms are closed, so events they raise return early through the
            // _closing checks.
            _closing = true;
            try { _sub?.Close(); _sub?.Dispose(); } catch { }
            try { _main?.Close(); _main?.Dispose(); } catch { }
            // Clearing the references makes IsOpen false and stops SyncOnce.
            _sub = null;
            _main = null;
        }

        // 菜单是"单次弹出"的瞬时交互：主窗口失焦即收起。
        public void OnDeactivated()
        {
            if (_closing) return;
            // When RequestDeactivate returns false nothing happens here; any deferred result comes
            // back through Unwound.
            if (_life.RequestDeactivate()) Close();
        }

        /// <summary>
        /// 离栈收尾：按 <see cref="TrayPopupLifecycle"/> 的结果执行——累计的关闭请求在此落地；
        /// 需要重查时，前台窗口已不属于菜单则关闭。
        /// </summary>
        private void Unwound()
        {
            if (_life.Leave()) { CloseCore(); return; }
            // Recheck only runs while the main form is still live and has a handle to compare
            // against.
            if (!(_life.TakeRecheck() && !_closing && _main is { IsDisposed: false, IsHandleCreated: true }))
                return;
            var sub = _sub;
            // Zero stands for the absent submenu, so only the main handle can match.
            var subH = sub is { IsDisposed: false, IsHandleCreated: true } ? sub.Handle : IntPtr.Zero;
            if (TrayPopupLifecycle.ShouldDismissAfterRecheck(TrayPopupForm.ForegroundWindow(), _main.Handle, subH))
                Close();
        }

        /// <summary>悬停只改选中态并推进层级；副菜单打开 / 关闭的副作用统一在 Sync，键盘与鼠标同一处理。</summary>
        public void Hover(bool inSub, int index)
        {
            _nav?.Hover(inSub, index);
            Sync();
        }

        public void Click(bool inSub, int index)
        {
            // Input before the first Show is ignored.
            if (_nav is null) return;
            Apply(_nav.Click(inSub, index));
        }

        public void Key(TrayKey k)
        {
            if (_nav is null) return;
            Apply(_nav.Key(k));
        }

        private void Apply(TrayNavResult r)
        {
            switch (r.Kind)
            {
                case TrayNavKind.Dismiss:
                    Close();
                    break;
                case TrayNavKind.Fire:
                    // 先关闭菜单，再经回调执行条目。
                    var e = r.Entry!;
                    Close();
                    // Runs right after the Close call, even when that close was deferred by an
                    // open bracket.
                    _invoke(e);
                    break;
                default:
                    // Other results only changed selection or the submenu level, so the forms are
                    // resynced.
                    Sync();
                    break;
            }
        }

        /// <summary>
        /// 按导航器的副菜单状态同步副菜单窗口的生灭与定位。
        /// 重入：调用栈之上还有一次未完成的 Sync 时只标记"需要再算一轮"。
        /// </summary>
        private void Sync()
        {
            // A nested call only sets the flag; the outer loop below picks it up.
            if (_syncing) { _syncAgain = true; return; }
            _syncing = true;
            _life.Enter();
            try
            {
                // Repeats while a nested call asked for another pass and no close is pending.
                do
                {
                    _syncAgain = false;
                    SyncOnce();
                } while (_syncAgain && !_closing && !_life.ClosePending && _main is not null);
            }
            catch (ObjectDisposedException) { _life.RequestClose(); }
            finally { _syncing = false; Unwound(); }
        }

        private void SyncOnce()
        {
            if (_nav is null || _main is null || _closing || _life.ClosePending) return;
            var want = _nav.Sub;
            if (want is null)
            {
                DisposeSub();
            }
            // 所有者行变了才重建副菜单。
            else if (_sub is null || _sub.OwnerIndex != _nav.SubOwner)
            {
                DisposeSub();
                // Disposing the old submenu can lead to a close request, so the state is checked
                // again before building a new form.
                if (_closing || _life.ClosePending || _main is null) return;
                var (offs, _) = TrayPopupLayout.Measure(_nav.Main);
                var (_, subTotal) = TrayPopupLayout.Measure(want);
                var mr = new PxRect(_main.Left, _main.Top, _main.Width, _main.Height);
                // Owner row offset is logical and converted here; at scale 1.5 an offset of 40
                // puts ownerY 60px below the main form's top.
                var ownerY = _main.Top + Px(offs[_nav.SubOwner]);
                // The submenu is 260 logical pixels wide, the same width handed to its form below.
                var r = TrayPopupPlacement.PlaceSubmenu(mr, ownerY, Px(260), Px(subTotal), _work, Px(4), Px(6));
                _sub = new TrayPopupForm(this, true, want, _scale, _text("Tray_MenuName"), 260) { OwnerIndex = _nav.SubOwner };
                _sub.SetBounds(r.X, r.Y, r.Width, r.Height);
                _sub.ShowNoActivate(); // 副菜单不抢焦点
            }
            // Showing the submenu may have triggered a close, so the state is checked before
            // repainting.
            if (_closing || _life.ClosePending || _main is null) return;
            _main.Invalidate();
            _sub?.Invalidate();
        }

        private void DisposeSub()
        {
            // Exceptions from Close and Dispose are swallowed, and _sub is cleared regardless.
            try { _sub?.Close(); _sub?.Dispose(); } catch { }
            _sub = null;
        }
    }
}
