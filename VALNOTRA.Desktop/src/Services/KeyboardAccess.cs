using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using VALNOTRA.Desktop.Controls;
using VALNOTRA.Desktop.Pages;

namespace VALNOTRA.Desktop.Services;

/// <summary>Centralized keyboard-accessibility wiring.</summary>
public static class KeyboardAccess
{
    // --- Live region announcements ---

    private static string _lastAnnounced;
    private static long _lastAnnouncedAt;

    /// <summary>
    /// Announces a live-region change through the platform's semantic
    /// screen reader so keyboard / screen-reader users hear progress and
    /// result messages without having to re-find the label. Safe on any
    /// thread - the call hops to the UI thread, and deduplicates identical
    /// text within 3 seconds so chatty bindings do not spam the screen reader.
    /// </summary>
    public static void Announce(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        // Environment.TickCount64 counts milliseconds and does not follow wall-clock changes, so
        // the 3000 ms window cannot be stretched or cut short by a clock adjustment.
        var now = Environment.TickCount64;
        // Only the most recent text is remembered: "A", "B", "A" inside 3 s announces all three,
        // while "A", "A" at 1 s apart announces once.
        if (text == _lastAnnounced && now - _lastAnnouncedAt < 3000)
            return;
        _lastAnnounced = text;
        _lastAnnouncedAt = now;
        try
        {
            MainThread.BeginInvokeOnMainThread(() => SemanticScreenReader.Announce(text));
        }
        catch
        {
            // The screen reader may not be running - announcing is best
            // effort, never a reason to fail the caller.
        }
    }

    /// <summary>
    /// Re-announces <paramref name="text"/> whenever <paramref name="source"/>
    /// raises one of <paramref name="properties"/> - status labels, install
    /// results, error surfaces.
    /// </summary>
    public static void AnnounceOn(INotifyPropertyChanged source, Func<string> text,
        params string[] properties)
    {
        // The lambda is never detached, so the source keeps it and whatever text captures alive.
        // Call this once per source, or each extra call adds a duplicate announcement.
        source.PropertyChanged += (_, e) =>
        {
            // A null PropertyName ("everything changed") does not trigger an announcement. text()
            // is evaluated only for the listed names.
            if (e.PropertyName != null && Array.IndexOf(properties, e.PropertyName) >= 0)
                Announce(text());
        };
    }

#if WINDOWS
    private static Microsoft.UI.Xaml.Media.SolidColorBrush AccentBrush()
    {
        // Falls back to the fixed accent when there is no application, no TkAccent resource, or
        // the resource is not a Color.
        var color = Microsoft.Maui.Controls.Application.Current?.Resources
            .TryGetValue("TkAccent", out var r) == true && r is Microsoft.Maui.Graphics.Color c
            ? c : Microsoft.Maui.Graphics.Color.FromArgb("#9B87F5");
        // MAUI colour channels are 0..1 floats and the cast truncates: 0.6078 * 255 = 154.99 gives
        // 154. Alpha is forced to 255, so a translucent accent draws opaque.
        return new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(
            255, (byte)(color.Red * 255), (byte)(color.Green * 255), (byte)(color.Blue * 255)));
    }

    private static void Ring(Microsoft.UI.Xaml.Controls.Control c)
    {
        if (c == null)
            return;
        // The FocusVisual brushes and thicknesses below only show while system focus visuals are
        // on.
        c.UseSystemFocusVisuals = true;
        c.FocusVisualPrimaryBrush = AccentBrush();
        c.FocusVisualPrimaryThickness = new Microsoft.UI.Xaml.Thickness(2);
        // No dashed inner ring - the accent ring alone reads as "focused".
        c.FocusVisualSecondaryBrush = new Microsoft.UI.Xaml.Media.SolidColorBrush(
            Microsoft.UI.Colors.Transparent);
        c.FocusVisualSecondaryThickness = new Microsoft.UI.Xaml.Thickness(0);
    }

    // The nav rail buttons are not a platform group, so tag each rail button
    // with its rail and handle the arrow keys ourselves, where they can be
    // Handled so the default XAML navigation cannot also fire and yank focus away.
    private static void NavKeys(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Only Up/Down step the rail. Every other key gets step 0 and passes through unhandled.
        int step = e.Key == Windows.System.VirtualKey.Down ? 1
                 : e.Key == Windows.System.VirtualKey.Up ? -1
                 : 0;
        if (step == 0
            || sender is not Microsoft.UI.Xaml.Controls.Control xaml
            || xaml.Tag is not Controls.NavButton rail)
            return;
        var next = rail.Neighbour(step);
        // With no neighbour the key stays unhandled, so default XAML navigation still runs at that
        // point.
        if (next != null)
        {
            next.Focus();
            e.Handled = true;
        }
    }

    // Same story for page tabs and card tabs.
    private static void TabKeys(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        // Tabs step with Left/Right, the rail with Up/Down, so a tab strip never reacts to
        // vertical arrows.
        int step = e.Key == Windows.System.VirtualKey.Right ? 1
                 : e.Key == Windows.System.VirtualKey.Left ? -1
                 : 0;
        if (step == 0
            || sender is not Microsoft.UI.Xaml.Controls.Control xaml
            || xaml.Tag is not Controls.TabButton tab)
            return;
        var next = tab.Neighbour(step);
        if (next != null)
        {
            next.Focus();
            e.Handled = true;
        }
    }

#endif
    /// <summary>
    /// Global mapper additions wired once at startup:
    /// the accent focus ring on every focusable control.
    /// </summary>
    public static void Register()
    {
        // Cursor and border mappings ride on this call, so Register must run exactly once at
        // startup.
#if WINDOWS
        CrispBorders.Register();
        PointerCursors.Register();

        Microsoft.Maui.Handlers.ButtonHandler.Mapper.AppendToMapping("YsFocusRing",
            (h, v) =>
            {
                Ring(h.PlatformView);
                if (v is Controls.NavButton navButton)
                {
                    h.PlatformView.HorizontalContentAlignment =
                        Microsoft.UI.Xaml.HorizontalAlignment.Left;
                    // Tag carries the MAUI view so the key handler can find it from the platform
                    // sender. Any Tag set elsewhere is overwritten.
                    h.PlatformView.Tag = navButton;
                    // The mapper can run again for the same platform view. Removing first keeps a
                    // single subscription, and removing a handler that is not attached does
                    // nothing.
                    h.PlatformView.KeyDown -= NavKeys;
                    h.PlatformView.KeyDown += NavKeys;
                }
                else if (v is Controls.TabButton tab)
                {
                    h.PlatformView.Tag = tab;
                    h.PlatformView.KeyDown -= TabKeys;
                    h.PlatformView.KeyDown += TabKeys;
                }
            });
        Microsoft.Maui.Handlers.EntryHandler.Mapper.AppendToMapping("YsFocusRing",
            (h, _) => Ring(h.PlatformView));
        Microsoft.Maui.Handlers.EditorHandler.Mapper.AppendToMapping("YsFocusRing",
            (h, _) => Ring(h.PlatformView));
        Microsoft.Maui.Handlers.PickerHandler.Mapper.AppendToMapping("YsFocusRing",
            (h, _) => Ring(h.PlatformView));
        Microsoft.Maui.Handlers.SwitchHandler.Mapper.AppendToMapping("YsFocusRing",
            (h, _) => Ring(h.PlatformView));
        Microsoft.Maui.Handlers.CheckBoxHandler.Mapper.AppendToMapping("YsFocusRing",
            (h, _) => Ring(h.PlatformView));
#endif
    }

    /// <summary>
    /// Page-level keyboard shortcut. A WinUI accelerator owned by the page
    /// and registered so it fires no matter which control has focus.
    /// MAUI's <c>KeyboardAccelerator</c> needs control focus, so these bypass
    /// it and talk to the platform view. Wiring waits until the page's
    /// handler exists.
    /// </summary>
    public static void Accelerate(Microsoft.Maui.Controls.Page page, string key,
        bool ctrl, Action action)
    {
        void wire()
        {
#if WINDOWS
            if (page.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement host)
                return;
            // key must name a VirtualKey member such as "Escape". An unknown name wires nothing
            // and raises no error.
            if (!Enum.TryParse(key, out Windows.System.VirtualKey virtualKey))
                return;
            var accel = new Microsoft.UI.Xaml.Input.KeyboardAccelerator
            {
                Key = virtualKey,
                Modifiers = ctrl
                    ? Windows.System.VirtualKeyModifiers.Control
                    : Windows.System.VirtualKeyModifiers.None,
            };
            accel.Invoked += (_, args) =>
            {
                // Handled is set before the action runs, so the key is consumed even when the
                // action throws. The exception is swallowed.
                args.Handled = true;
                try { action(); } catch { /* best effort */ }
            };
            // Hidden keeps the accelerator out of tooltips.
            host.KeyboardAcceleratorPlacementMode =
                Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
            host.KeyboardAccelerators.Add(accel);
#endif
        }

        void onHandlerChanged(object sender, EventArgs e)
        {
            // Unhooks itself first, so the accelerator is added at most once however often the
            // handler changes.
            page.HandlerChanged -= onHandlerChanged;
            wire();
        }

        // Each call adds another accelerator, so two calls with the same key run both actions.
        if (page.Handler != null)
            wire();
        else
            page.HandlerChanged += onHandlerChanged;
    }

    /// <summary>Escape closes a modal page - the system dialog behaviour.</summary>
    public static void CloseOnEscape(Microsoft.Maui.Controls.Page page, Action close) =>
        Accelerate(page, "Escape", false, close);

    /// <summary>
    /// Arrow keys step between the fields of a split code box. Windows only
    /// offers Tab/Shift+Tab between the boxes, which is tedious. Hooked on the
    /// platform key event. Single-line boxes only: in a multiline editor the
    /// arrows belong to the text cursor.
    /// </summary>
    public static void ArrowsBetween(Microsoft.Maui.Controls.Entry box,
        Func<Microsoft.Maui.Controls.Entry> previous, Func<Microsoft.Maui.Controls.Entry> next)
    {
        void wire()
        {
#if WINDOWS
            if (box.Handler?.PlatformView is not Microsoft.UI.Xaml.Controls.TextBox tb)
                return;
            tb.KeyDown += (_, e) =>
            {
                // previous() and next() are called at key time, and only for the arrow pressed. A
                // null result leaves the key to move the text cursor.
                var target = e.Key == Windows.System.VirtualKey.Left ? previous()
                    : e.Key == Windows.System.VirtualKey.Right ? next() : null;
                if (target != null)
                {
                    target.Focus();
                    e.Handled = true;
                }
            };
#endif
        }

        void onHandlerChanged(object sender, EventArgs e)
        {
            box.HandlerChanged -= onHandlerChanged;
            wire();
        }

        // Same deferred wiring as Accelerate: now if the platform view exists, otherwise on the
        // first handler change.
        if (box.Handler != null) wire(); else box.HandlerChanged += onHandlerChanged;
    }
}
