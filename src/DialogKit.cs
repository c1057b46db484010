/*
 * Custom-painted WinForms pieces for the app's dialogs and a static factory that builds them.
 * CardPanel is a rounded card whose header band holds a step circle, a title, a badge pill, a hint
 * and right-aligned controls. LiveProgressBar is a capsule bar whose text turns white where it
 * overlaps the fill, and it can show a moving slider instead of a percentage. CarrierShareBar
 * splits one capsule into four proportional segments. All three composite their parent through
 * Glass.PaintBehind inside OnPaint and leave OnPaintBackground empty. DialogKit sizes everything
 * through S, which multiplies by a scale factor computed once on first use and then cached.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace NumCube
{

/// <summary>
/// 详情卡片：带标题、白色圆角卡底、浅阴影。
/// </summary>
internal sealed class CardPanel : Panel, IGlassLayer
{
    public CardPanel()
    {
        // Turning on user painting together with double buffering keeps all drawing in OnPaint and
        // avoids flicker on resize.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Window;
        ForeColor = Theme.Text;
        // The top padding of 50 matches the 50-pixel header band that OnPaint and
        // PlaceHeaderControls draw into, so docked children start below the title row.
        Padding = new Padding(18, 50, 18, 16);
        Margin = new Padding(0, 0, 0, 10);
    }

    private bool headerVisible = true, badgeGood, tinted;
    /// <summary>
    /// headerReserve is the width taken by right-aligned header controls. PlaceHeaderControls sets
    /// it, and OnPaint subtracts it so the hint stops short of those controls.
    /// </summary>
    private int step, headerReserve;
    private string title = "", hint = "", badge = "";
    private readonly List<Control> headerControls = new List<Control>();

    public bool HeaderVisible
    {
        get { return headerVisible; }
        set
        {
            headerVisible = value;
            // Without a header, OnPaint returns before drawing the title row, so the padding drops
            // to a small top inset instead of the 50-pixel band.
            Padding = value ? new Padding(18, 50, 18, 16) : new Padding(16, 11, 16, 15);
            Invalidate();
        }
    }
    public string Title { get { return title; } set { title = value ?? ""; Invalidate(); } }
    public string Hint { get { return hint; } set { hint = value ?? ""; Invalidate(); } }
    /// <summary>
    /// Badge and BadgeGood skip the repaint when the value is unchanged, while Title, Hint and Step
    /// always invalidate.
    /// </summary>
    public string Badge { get { return badge; } set { value = value ?? ""; if (badge == value) return; badge = value; Invalidate(); } }
    public bool BadgeGood { get { return badgeGood; } set { if (badgeGood == value) return; badgeGood = value; Invalidate(); } }
    public int Step { get { return step; } set { step = value; Invalidate(); } }
    /// <summary>同一张卡，奶蓝底的变体。</summary>
    public bool Tinted { get { return tinted; } set { tinted = value; Invalidate(true); } }

    /// <summary>
    /// Each control goes into both the header list and Controls, and the list order decides
    /// placement: the last control added ends up rightmost.
    /// </summary>
    public void AddHeaderControls(params Control[] controls)
    {
        foreach (Control c in controls) { headerControls.Add(c); Controls.Add(c); }
        PlaceHeaderControls();
    }

    /// <summary>
    /// The method walks the list backwards from 18 pixels inside the right edge, with a 6-pixel gap
    /// after each control, and centres each one in the 50-pixel band with a floor of 4. For
    /// example, at width 400 with controls 80 and 60 wide, the 60 sits at x=322, the 80 sits at
    /// x=236, right ends at 230 and headerReserve is 382-230+6=158.
    /// </summary>
    private void PlaceHeaderControls()
    {
        int right = Width - 18;
        for (int i = headerControls.Count - 1; i >= 0; i--)
        {
            Control c = headerControls[i];
            // AutoSize controls are snapped to their preferred size first, so the width used for
            // positioning is current.
            if (c.AutoSize) c.Size = c.PreferredSize;
            c.Location = new Point(right - c.Width, Math.Max(4, (50 - c.Height) / 2 + 2));
            right -= c.Width + 6;
        }
        headerReserve = headerControls.Count == 0 ? 0 : (Width - 18) - right + 6;
    }

    /// <summary>
    /// Positions are measured from the right edge, so every resize has to lay out the header
    /// controls again.
    /// </summary>
    protected override void OnResize(EventArgs eventargs)
    {
        base.OnResize(eventargs);
        if (headerControls.Count > 0) PlaceHeaderControls();
    }

    public void PaintGlass(Graphics g, RectangleF bounds)
    {
        // The sheet is inset half a pixel for a crisp antialiased edge and made 5 pixels shorter,
        // leaving a strip along the bottom. Tinted cards use the accent tint with a light blue
        // border.
        Glass.PaintSheet(g, new RectangleF(bounds.X + 0.5f, bounds.Y + 0.5f, bounds.Width - 1f, bounds.Height - 5f),
            14f, tinted ? Theme.AccentTint : Theme.Surface, tinted ? Color.FromArgb(207, 224, 255) : Theme.Border, true);
    }

    protected override void OnPaintBackground(PaintEventArgs e) { }
    /// <summary>
    /// Any layout pass or move invalidates the card and its children, so the backdrop that
    /// PaintBehind composites is redrawn at the new place.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent) { base.OnLayout(levent); Invalidate(true); }
    protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); Invalidate(true); }

    /// <summary>
    /// The backdrop and sheet are painted first, then the header runs left to right with x
    /// advancing: the circle adds 34, the title adds its measured width plus 10, and the badge adds
    /// the pill width plus 12.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Glass.PaintBehind(this, g);
        PaintGlass(g, new RectangleF(0, 0, Width, Height));

        if (!headerVisible) return;
        int x = 18;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A Step of zero or less draws no circle, and the title starts at x=18.
        if (step > 0)
        {
            Rectangle circle = new Rectangle(x, 14, 24, 24);
            using (SolidBrush b = new SolidBrush(Theme.Accent)) g.FillEllipse(b, circle);
            using (Font f = Theme.UiBold(9.5f))
                TextRenderer.DrawText(g, step.ToString(), f, circle, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x += 34;
        }
        using (Font f = Theme.UiBold(11.5f))
        {
            // The title is drawn in a box reaching to the right inset, but x advances only by the
            // measured text width, so the badge sits right after the text.
            Size textSize = TextRenderer.MeasureText(g, title, f, new Size(int.MaxValue, 50),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, title, f, new Rectangle(x, 2, Math.Max(1, Width - x - 18), 50),
                Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            x += textSize.Width + 10;
        }
        if (badge.Length > 0)
        {
            using (Font f = Theme.UiBold(8.5f))
            {
                Size textSize = TextRenderer.MeasureText(g, badge, f, new Size(int.MaxValue, 50),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // The pill is 20 pixels wider than the badge text and 22 high. A radius of 11,
                // half the height, gives fully round ends.
                RectangleF pill = new RectangleF(x, 16, textSize.Width + 20, 22);
                using (GraphicsPath p = Theme.RoundedRect(pill, 11))
                using (SolidBrush b = new SolidBrush(badgeGood ? Theme.SuccessSoft : Theme.AccentSoft))
                    g.FillPath(b, p);
                TextRenderer.DrawText(g, badge, f, Rectangle.Round(pill),
                    badgeGood ? Theme.Success : Theme.Accent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix |
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                x += (int)pill.Width + 12;
            }
        }
        int rightLimit = Width - 18 - headerReserve;
        // The hint is drawn only when more than 60 pixels remain before the header controls.
        // Without header controls it is right-aligned to the card edge, and with them it starts
        // just after the title or badge. Either way, long text ends in an ellipsis.
        if (hint.Length > 0 && rightLimit - x > 60)
            using (Font f = Theme.Ui(9f))
                TextRenderer.DrawText(g, hint, f, new Rectangle(x, 2, rightLimit - x, 50),
                    Theme.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine |
                    TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                    (headerReserve > 0 ? 0 : TextFormatFlags.Right));
    }
}

/// <summary>
/// 整条进度条：文字写在条子中央（进度以内白字、以外深色字），百分比始终看得见；未知总量时显示跑马灯滑块。
/// </summary>
internal sealed class LiveProgressBar : Control
{
    /// <summary>
    /// Both text passes in OnPaint share these flags. PreserveGraphicsClipping makes TextRenderer
    /// respect the clip regions that split the label into a dark part and a white part.
    /// </summary>
    private const TextFormatFlags CenteredText = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
        TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;

    // 背景由 OnPaint 里的 PaintBehind 合成父层，这里不补画
    protected override void OnPaintBackground(PaintEventArgs pevent) { }

    public LiveProgressBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Window;
        ForeColor = Theme.Text;
        Font = Theme.Ui(9.5f);
        // Each 30 ms tick moves the slider 9 pixels. The offset wraps at 100000 to stay bounded,
        // and OnPaint takes it modulo the run length.
        animation.Tick += delegate
        {
            marqueeOffset = (marqueeOffset + 9) % 100000;
            Invalidate();
        };
    }

    private double percent;
    private string statusText;
    private bool marquee;
    private int marqueeOffset;
    /// <summary>
    /// A WinForms timer ticks on the UI thread, so the handler can call Invalidate directly. It
    /// runs only while Marquee is on.
    /// </summary>
    private readonly System.Windows.Forms.Timer animation = new System.Windows.Forms.Timer { Interval = 30 };

    protected override void Dispose(bool disposing)
    {
        if (disposing) animation.Dispose();
        base.Dispose(disposing);
    }

    protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); Invalidate(); }

    /// <summary>
    /// Value reports the clamped percent rounded to an integer, and the setter goes through
    /// SetPercent.
    /// </summary>
    public int Value { get { return (int)Math.Round(percent); } set { SetPercent(value); } }
    public string StatusText { get { return statusText; } set { if (statusText == value) return; statusText = value; Invalidate(); } }
    public void SetPercent(double value)
    {
        // Input is clamped to 0..100, and changes smaller than 0.01 are ignored to save a repaint.
        // For example, SetPercent(150) stores 100.
        value = Math.Max(0, Math.Min(100, value));
        if (Math.Abs(value - percent) < 0.01) return;
        percent = value;
        Invalidate();
    }

    /// <summary>跑马灯滑块：未知总量的进度用，盯着不动就知道没死机。</summary>
    public bool Marquee
    {
        get { return marquee; }
        set
        {
            if (marquee == value) return;
            marquee = value;
            // The timer runs only while marquee mode is on, so an idle bar costs no ticks.
            if (marquee) animation.Start(); else animation.Stop();
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Glass.PaintBehind(this, g);                                       // 玻璃：先合成背后的父层
        g.SmoothingMode = SmoothingMode.AntiAlias;
        RectangleF bounds = new RectangleF(0.5f, 0.5f, Math.Max(1, Width - 1), Math.Max(1, Height - 1));
        // For example, at a height of 16 the bounds are 15 high and the radius is 7.5, so short
        // bars stay capsule-shaped.
        float radius = Math.Min(11f, bounds.Height / 2f); // 圆角钳住高度，整条保持胶囊形
        // When StatusText is null, empty or whitespace, the rounded percentage is shown instead,
        // such as "42%".
        string text = string.IsNullOrWhiteSpace(statusText) ? Value + "%" : statusText;
        // Text is inset 12 pixels on each side. Both passes use this same box, so the glyphs line
        // up across the colour boundary.
        Rectangle textBox = new Rectangle(12, 0, Math.Max(1, Width - 24), Height);
        using (GraphicsPath track = Theme.RoundedRect(bounds, radius))
        {
            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(232, 238, 247)))
                g.FillPath(trackBrush, track);

            RectangleF fill;
            if (marquee)
            {
                // 滑块宽约 1/5、从左滑到右再绕回左；没有真实进度，只表达"活着"
                float sliderWidth = Math.Max(60f, bounds.Width * 0.22f);
                float run = bounds.Width + sliderWidth;
                float x = bounds.X - sliderWidth + marqueeOffset % Math.Max(1, (int)run);
                fill = new RectangleF(x, bounds.Y, sliderWidth, bounds.Height);
            }
            else
            {
                // In normal mode the fill width is proportional to percent, so 0 gives an empty
                // fill and 100 fills the whole track.
                fill = new RectangleF(bounds.X, bounds.Y, (float)(bounds.Width * percent / 100.0), bounds.Height);
            }

            // First pass: clip to the capsule, paint the fill, then exclude the fill so the dark
            // text appears only over the empty track.
            GraphicsState state = g.Save();
            g.SetClip(track);
            if (fill.Width > 0.5f)
                using (SolidBrush fillBrush = new SolidBrush(Theme.Accent))
                    g.FillRectangle(fillBrush, fill);
            g.SetClip(fill, CombineMode.Exclude);
            TextRenderer.DrawText(g, text, Font, textBox, Theme.Text2, CenteredText);
            g.Restore(state);

            // Second pass: clip to the intersection of the track and the fill, and draw the same
            // text in white. Only the covered part of the label turns white.
            if (fill.Width > 0.5f)
            {
                state = g.Save();
                g.SetClip(track);
                g.SetClip(fill, CombineMode.Intersect);
                TextRenderer.DrawText(g, text, Font, textBox, Color.White, CenteredText);
                g.Restore(state);
            }
        }
    }
}

/// <summary>
/// 查询结果的运营商占比条：三家份额各占一段主品牌蓝三阶浓度，视线一扫就有"谁多谁少"的直觉。
/// </summary>
internal sealed class CarrierShareBar : Control
{
    // 三家用主蓝的三阶浓度，第四段用灰色
    private static readonly Color[] Colors =
    {
        Color.FromArgb(22, 103, 240),
        Color.FromArgb(104, 160, 246),
        Color.FromArgb(170, 203, 250),
        Color.FromArgb(196, 204, 217)
    };
    /// <summary>
    /// There is one slot per segment, in colour order. Three slots use shades of blue and the
    /// fourth uses grey.
    /// </summary>
    private long[] counts = new long[4];

    public CarrierShareBar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Surface;
        TabStop = false;
    }

    protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); Invalidate(); }

    public void SetCounts(long[] values)
    {
        // A null array or one with fewer than four items resets every count to zero, and extra
        // items are ignored. The values are copied, so later changes to the caller's array do not
        // show.
        counts = values == null || values.Length < 4 ? new long[4] : new[] { values[0], values[1], values[2], values[3] };
        Invalidate();
    }

    // 占比条不按背景补画（同进度条）：背景由 OnPaint 里的 PaintBehind 合成
    protected override void OnPaintBackground(PaintEventArgs pevent) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Glass.PaintBehind(this, g);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The bar height is clamped to 2..8 and centred vertically. For example, a control 20 high
        // gets an 8-pixel bar at y=6.
        float barHeight = Math.Min(8f, Math.Max(2f, Height - 2f));       // 沿进度条思路：整条，钳住高度变成胶囊并竖向居中
        RectangleF bar = new RectangleF(0, (Height - barHeight) / 2f, Math.Max(1, Width - 1), barHeight);
        long total = counts[0] + counts[1] + counts[2] + counts[3];
        // With a total of zero nothing but the backdrop is painted, not even the empty track.
        if (total <= 0) return;
        using (GraphicsPath track = Theme.RoundedRect(bar, barHeight / 2f))
        {
            using (SolidBrush trackBrush = new SolidBrush(Color.FromArgb(232, 238, 247)))
                g.FillPath(trackBrush, track);
            GraphicsState state = g.Save();
            g.SetClip(track);
            float left = bar.X;
            for (int i = 0; i < 4; i++)
            {
                if (counts[i] <= 0) continue;
                // Each segment takes its share of the width. For example, counts 3,1,0,0 on a
                // 200-wide bar give 150 and 50. The extra 0.6 pixels overlap the next segment to
                // hide antialiasing seams, and the track clip keeps the overshoot inside the
                // rounded ends.
                float w = (float)(bar.Width * (counts[i] / (double)total));
                using (SolidBrush b = new SolidBrush(Colors[i])) g.FillRectangle(b, left, bar.Y, w + 0.6f, bar.Height);
                left += w;
            }
            g.Restore(state);
        }
    }
}

internal static class DialogKit
{
    /// <summary>系统 DPI 缩放系数（100%=1.0，125%=1.25，150%=1.5…）。把“绝对像素”改成 S(基准值) 之后，
    /// 高分屏/高缩放下对话框和界面就会按比例变大，而不是挤成一团。默认 100% 的机器结果一模一样。
    /// 手动微调：运行前设环境变量 NUMCUBE_UI_SCALE=1.15（比如觉得自动算出来不舒服时用）。</summary>
    private static float scale;
    /// <summary>
    /// On first access the scale is taken from the desktop's horizontal DPI divided by 96, falling
    /// back to 1 if that fails. A parsable NUMCUBE_UI_SCALE then overrides it. Because the result
    /// is clamped to at least 1, the value stays positive and is never recomputed; for example,
    /// "0.8" becomes 1.
    /// </summary>
    public static float Scale
    {
        get
        {
            if (scale <= 0)
            {
                try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) { scale = g.DpiX / 96f; } }
                catch { scale = 1f; }
                string env = Environment.GetEnvironmentVariable("NUMCUBE_UI_SCALE");
                float parsed;
                if (!string.IsNullOrEmpty(env) && float.TryParse(env, NumberStyles.Float,
                        CultureInfo.InvariantCulture, out parsed)) scale = parsed;
                if (scale < 1f) scale = 1f;
            }
            return scale;
        }
    }

    /// <summary>基准值按当前缩放放大：S(610) 在 125% 屏上是 762。</summary>
    public static int S(int value) { return (int)Math.Round(value * Scale); }

    /// <summary>统一的对话框外壳：钳住到工作区、可缩放、最小尺寸（全部按 DPI 放大）、只有关闭按钮。</summary>
    public static Form NewForm(string title, int width, int height, int minWidth, int minHeight)
    {
        Form form = new Form
        {
            Text = title + " - 快客号码魔方",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.Sizable,
            MaximizeBox = true,
            MinimizeBox = false,
            ShowInTaskbar = false,
            Font = Theme.Ui(9.5f),
            AutoScaleMode = AutoScaleMode.None
        };
        // Sizes are fitted to the working area of the screen under the cursor, keeping 40 pixels
        // of horizontal room and 80 (60 for the minimum) of vertical room. On a small screen this
        // can shrink a dialog below its scaled base size.
        Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
        form.ClientSize = new Size(Math.Min(S(width), work.Width - 40), Math.Min(S(height), work.Height - 80));
        form.MinimumSize = new Size(Math.Min(S(minWidth), work.Width - 40), Math.Min(S(minHeight), work.Height - 60));
        Theme.PrepareDialog(form, false);
        return form;
    }

    public static GlassTable Table(int columns, int rows)
    {
        // Row and column styles are left to the caller, and the transparent background lets the
        // glass backdrop show through.
        return new GlassTable { Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows,
            Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.Transparent };
    }

    public static GlassFlow Flow()
    {
        return new GlassFlow { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0), BackColor = Color.Transparent };
    }

    public static CardPanel Card(string title, string hint = null)
    {
        // Only the right margin is scaled, leaving a DPI-aware gap between cards side by side.
        return new CardPanel { Title = title, Hint = hint ?? "", Dock = DockStyle.Fill, Margin = new Padding(0, 0, S(10), 8) };
    }

    /// <summary>无标题的操作栏卡片（把同步/选择/筛选/搜索包进同一张玻璃面——复用 CardPanel 不带标题栏的变体）。</summary>
    public static CardPanel Bar()
    {
        return new CardPanel { HeaderVisible = false, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 8) };
    }

    public static SoftButton Button(string text, SoftButtonKind kind = SoftButtonKind.Normal)
    {
        // AutoSize=true 关键：DPI 放大文字后按钮随文字变宽，不会把“覆盖已有 Excel”这种字挤得显示不全
        return new SoftButton { Text = text, Kind = kind, AutoSize = true, MinimumSize = new Size(0, S(32)), Height = S(32),
            Font = Theme.Ui(9.5f), Margin = new Padding(S(3), S(3), S(3), 0), Padding = new Padding(12, 0, 12, 0) };
    }

    public static CheckBox Check(string text, bool value)
    {
        return new CheckBox { Text = text, Checked = value, AutoSize = true, BackColor = Color.Transparent, ForeColor = Theme.Text,
            Font = Theme.Ui(9.5f), Margin = new Padding(0, S(6), S(18), 0), Cursor = Cursors.Hand };
    }

    public static Label Caption(string text, bool bold)
    {
        return new Label { Text = text, AutoSize = true, BackColor = Color.Transparent, ForeColor = Theme.Text,
            Font = bold ? Theme.UiBold(9.5f) : Theme.Ui(9.5f), Margin = new Padding(0, S(8), S(12), 0) };
    }

    public static Label Line(string text, Color color, ContentAlignment align = ContentAlignment.MiddleLeft)
    {
        return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = align, BackColor = Color.Transparent, ForeColor = color,
            Font = Theme.Ui(9.5f), AutoEllipsis = true, Margin = new Padding(0) };
    }

    /// <summary>
    /// Because VirtualMode is on, the caller has to set VirtualListSize and handle
    /// RetrieveVirtualItem, or the list shows no rows.
    /// </summary>
    public static ListView SegmentList()
    {
        // 虚拟模式 + 关网格线：号段很多时打开对话框也不卡
        ListView list = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, VirtualMode = true, FullRowSelect = true,
            MultiSelect = false, GridLines = false, HideSelection = false, BorderStyle = BorderStyle.FixedSingle,
            Font = Theme.Ui(9.5f), Margin = new Padding(0), BackColor = Theme.Surface, ForeColor = Theme.Text
        };
        list.Columns.Add("选择", S(52));
        list.Columns.Add("七位号段", S(100));
        list.Columns.Add("运营商", S(118));
        list.Columns.Add("省份", S(92));
        list.Columns.Add("城市", S(120));
        return list;
    }

    public static TreeView AreaTree(SegmentDatabase db)
    {
        TreeView tree = new TreeView
        {
            Dock = DockStyle.Fill, CheckBoxes = true, HideSelection = false, BorderStyle = BorderStyle.FixedSingle,
            Font = Theme.Ui(9.5f), Margin = new Padding(0), BackColor = Theme.Surface, ForeColor = Theme.Text
        };
        // Each key in db.Areas becomes a province node with its cities as children. Only city
        // nodes get a Tag built by AreaCriteria.Key, so a null Tag marks a province.
        foreach (KeyValuePair<string, List<string>> pair in db.Areas)
        {
            TreeNode child = new TreeNode(pair.Key);
            foreach (string city in pair.Value)
                child.Nodes.Add(new TreeNode(city) { Tag = AreaCriteria.Key(pair.Key, city) });
            tree.Nodes.Add(child);
        }
        return tree;
    }

    /// <summary>号码段页"搜索"框：输入时在树里定位第一个匹配的省份或城市，省得鼠标再去树里找一遍。</summary>
    public static void LinkAreaSearch(TextBox box, TreeView tree)
    {
        box.TextChanged += delegate
        {
            // Blank or whitespace input does nothing, and the current selection stays. Matching is
            // a case-insensitive substring test.
            string key = box.Text.Trim();
            if (key.Length == 0) return;
            // The first hit in tree order wins, and a province is tested before its own cities.
            // For example, a key that matches both a province name and a later city selects the
            // province.
            foreach (TreeNode parent in tree.Nodes)
            {
                if (parent.Text.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tree.SelectedNode = parent;
                    parent.EnsureVisible();
                    return;
                }
                foreach (TreeNode child in parent.Nodes)
                {
                    if (child.Text.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The parent is expanded so the selected city is visible. Nodes expanded
                        // by earlier searches are never collapsed.
                        parent.Expand();
                        tree.SelectedNode = child;
                        child.EnsureVisible();
                        return;
                    }
                }
            }
        };
    }

    public static Label FieldLabel(string text)
    {
        return new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent, ForeColor = Theme.Text2, Font = Theme.UiBold(9),
            AutoEllipsis = true, Margin = new Padding(0) };
    }

    /// <summary>
    /// The caption row has a fixed scaled height of 22, and the input fills the remaining 40. The
    /// width argument is used as given, not passed through S.
    /// </summary>
    public static Control Field(string caption, Control input, int width)
    {
        GlassTable p = new GlassTable
        {
            ColumnCount = 1, RowCount = 2, Width = width, Height = S(22) + S(40),
            Margin = new Padding(0, 0, S(14), 0), Padding = new Padding(0), BackColor = Color.Transparent
        };
        p.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        p.RowStyles.Add(new RowStyle(SizeType.Absolute, S(22)));
        p.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        input.Dock = DockStyle.Fill;
        // 胶囊输入框自带内边距，只对其他输入控件加上边距
        if (!(input is InputBox)) input.Margin = new Padding(0, S(5), 0, 0);
        p.Controls.Add(FieldLabel(caption), 0, 0);
        p.Controls.Add(input, 0, 1);
        return p;
    }

    public static ComboBox Choice(params string[] items)
    {
        ComboBox box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
            Font = Theme.Ui(10f), BackColor = Color.White, ForeColor = Theme.Text };
        box.Items.AddRange(items);
        // Selecting index 0 needs at least one item; with an empty list WinForms throws
        // ArgumentOutOfRangeException.
        box.SelectedIndex = 0;
        return box;
    }
}

}
