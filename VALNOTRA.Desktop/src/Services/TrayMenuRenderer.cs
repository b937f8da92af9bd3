/*
 * Draws the tray context menu in a fixed palette, while ToolStripProfessionalRenderer still
 * handles all layout. The nested color table fills the base renderer's backgrounds, borders,
 * separators and check boxes with these colors. The render overrides then repaint text, check
 * marks, item backgrounds, separators and arrows. Items opt into special coloring by setting Tag
 * to one of the string constants below.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// 托盘菜单的绘制层：只改颜色 / 分隔线 / 状态点 / 划勾，
/// 一切几何（尺寸、行高、图标列宽）都仍由 <see cref="ToolStripProfessionalRenderer"/> 计算。
/// </summary>
internal sealed class TrayMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// Handed to the base constructor, so the image margin and checks are painted flat in Surface
    /// instead of a gradient, and hovered items and checks share Hover.
    /// </summary>
    private sealed class Colors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground  => Surface;
        public override Color MenuBorder                   => Border;
        public override Color MenuItemBorder               => Hover;
        public override Color MenuItemSelected             => Hover;
        public override Color ImageMarginGradientBegin     => Surface;
        public override Color ImageMarginGradientMiddle    => Surface;
        public override Color ImageMarginGradientEnd       => Surface;
        public override Color SeparatorDark                => Line;
        public override Color SeparatorLight               => Line;
        public override Color CheckBackground              => Surface;
        public override Color CheckSelectedBackground      => Hover;
        public override Color CheckPressedBackground       => Hover;
    }

    /// <summary>
    /// Palette shared by the color table and every render override; FromHtml parses each value
    /// once, when the type is initialized.
    /// </summary>
    public static readonly Color Surface  = ColorTranslator.FromHtml("#1B1826");
    public static readonly Color Border   = ColorTranslator.FromHtml("#3A3550");
    public static readonly Color Hover    = ColorTranslator.FromHtml("#2E2850");
    public static readonly Color Line     = ColorTranslator.FromHtml("#2E2A3F");
    public static readonly Color Text     = ColorTranslator.FromHtml("#ECE9F5");
    public static readonly Color Muted    = ColorTranslator.FromHtml("#B4AECB");
    public static readonly Color Good     = ColorTranslator.FromHtml("#7FE39A");
    public static readonly Color Danger   = ColorTranslator.FromHtml("#FFB3B3");

    /// <summary>状态行标记：彩色圆点。</summary>
    public const string StatusTag = "status";
    /// <summary>
    /// Status row whose dot is painted Good; plain StatusTag rows get a Muted dot.
    /// </summary>
    public const string StatusGoodTag = "status-good";
    /// <summary>徽章行标记：文字本身即语义色（"开"为绿 / 危险项为红）。</summary>
    public const string GoodTag = "good";
    /// <summary>
    /// Rows tagged Danger have their text painted Danger regardless of Enabled.
    /// </summary>
    public const string DangerTag = "danger";

    /// <summary>
    /// Square border corners instead of the base renderer's rounded ones.
    /// </summary>
    public TrayMenuRenderer() : base(new Colors()) => RoundedEdges = false;

    /// <summary>
    /// Compares Tag by value against both status constants; a null or non-string Tag gives false.
    /// </summary>
    private static bool IsStatus(ToolStripItem i) => i.Tag is StatusTag or StatusGoodTag;

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // 快捷键列（ToolStripMenuItem.ShortcutKeyDisplayString）会被框架一并当作 Text 交上来；
        // 若仍按菜单项本身算文字色（徽章成功色 / 危险色），右侧快捷键就会被染成那组颜色。
        // 本次渲染的文本恰是该菜单项的快捷键列时，快捷键永远走 Muted。
        var isShortcutColumn = e.Item is ToolStripMenuItem tmi
            && !string.IsNullOrEmpty(tmi.ShortcutKeyDisplayString)
            && e.Text == tmi.ShortcutKeyDisplayString;

        // Shortcut column wins first, then Tag, then Enabled. A disabled item tagged GoodTag still
        // gets Good, and a disabled status row keeps Text rather than Muted.
        e.TextColor = isShortcutColumn
            ? Muted
            : e.Item.Tag switch
            {
                GoodTag   => Good,
            DangerTag => Danger,
            _ => (e.Item.Enabled || IsStatus(e.Item) ? Text : Muted),
            };
        // The base call draws the text with the color chosen above.
        base.OnRenderItemText(e);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        // 自绘划勾：2 线宽，按图标区域定位。
        var r = e.ImageRectangle;
        // The base check rendering is skipped, so only this stroke is drawn and no check box
        // background.
        using var pen = new Pen(Good, 2f);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Three-point tick inside the image rectangle; for a 16x16 rectangle at the origin the
        // points are (3,8), (7,12), (13,3).
        e.Graphics.DrawLines(pen, new[]
        {
            new PointF(r.Left + 3, r.Top + r.Height / 2f),
            new PointF(r.Left + r.Width / 2f - 1, r.Bottom - 4),
            new PointF(r.Right - 3, r.Top + 3),
        });
    }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // 选中态不贴边铺满，留 2px 呼吸；状态行另画圆点。
        var bounds = new Rectangle(2, 0, e.Item.Width - 4, e.Item.Height);
        // Disabled items never get the Hover fill, even when selected.
        using (var back = new SolidBrush(e.Item.Selected && e.Item.Enabled ? Hover : Surface))
            e.Graphics.FillRectangle(back, bounds);

        if (IsStatus(e.Item))
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var dot = new SolidBrush(e.Item.Tag is StatusGoodTag ? Good : Muted);
            // 8px dot at x=10, vertically centered with integer division: height 22 gives top 7.
            e.Graphics.FillEllipse(dot, 10, e.Item.Height / 2 - 4, 8, 8);
        }
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        // SeparatorDark and SeparatorLight are not drawn here; this is one 1px Line stroke inset
        // 4px from each side at mid-height.
        using var pen = new Pen(Line);
        var y = e.Item.Height / 2;
        e.Graphics.DrawLine(pen, 4, y, e.Item.Width - 4, y);
    }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        // Submenu arrows are always Muted, whatever the item's Tag.
        e.ArrowColor = Muted;
        base.OnRenderArrow(e);
    }
}
