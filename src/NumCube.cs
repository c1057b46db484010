/*
 * Provides three owner-drawn WinForms controls that replace the system look with their own
 * painting. TransferArrowButton draws a rounded tile with an up or down arrow, coloured by its
 * direction, its Active flag and the mouse state. AspectFillPictureBox draws its image scaled to
 * fit, with an adjustable vertical placement. BrandedTabControl paints its own tab strip with
 * icons and an optional clickable site link. Each control keeps its hover, press and selection
 * state in fields that mouse events update, then calls Invalidate so OnPaint redraws from that
 * state; two of them call Glass.PaintBehind before their own fill.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.IO.Compression;
using System.Security.Cryptography;
namespace NumCube {
internal sealed class TransferArrowButton : Button {
    /// <summary>
    /// Chooses both the arrow direction and the colour scheme: upward gets a soft tint with accent
    /// ink, downward a solid accent with white ink.
    /// </summary>
    private readonly bool upward;
    private bool hover;
    private bool pressed;
    /// <summary>
    /// Separate from Enabled: live colours appear only when both are true, so an enabled but
    /// inactive button is drawn greyed while Enabled alone still governs input.
    /// </summary>
    private bool active;

    public TransferArrowButton(bool upward) {
        this.upward = upward;
        Text = "";
        // The accessible name is picked by direction because the button shows no text.
        AccessibleName = upward ? "移回原始号码" : "移到目标号码";
        AutoSize = false;
        Size = new Size(38, 30);
        // Setting Minimum and Maximum to the same Size pins the button at 38x30, so layout
        // containers cannot stretch or shrink it.
        MinimumSize = Size;
        MaximumSize = Size;
        Margin = new Padding(3, 2, 2, 2);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = Theme.Surface;
        Cursor = Cursors.Hand;
        TabStop = false;
        // UserPaint hands all drawing to OnPaint, and double buffering avoids flicker from the
        // frequent hover and press invalidations.
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.Selectable |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer,
            true
        );
    }

    public bool Active {
        get { return active; }
        set {
            // An unchanged value returns early, so repeated assignments cause no repaint.
            if (active == value) return;
            active = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        // The backdrop is painted first so the area outside the rounded path shows what lies
        // behind rather than a plain rectangle.
        Glass.PaintBehind(this, g);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var enabled = active && Enabled;
        Color fill;
        Color ink;
        if (!enabled) {
            fill = Color.FromArgb(238, 242, 248);
            ink = Color.FromArgb(176, 186, 204);
        } else if (upward) {
            fill = pressed
                ? Color.FromArgb(206, 224, 255)
                : hover
                    ? Color.FromArgb(220, 233, 255)
                    : Theme.AccentSoft;
            ink = Theme.Accent;
        } else {
            fill = pressed || hover ? Theme.AccentDark : Theme.Accent;
            ink = Color.White;
        }
        // The half-pixel inset with one pixel less width and height keeps the antialiased edge
        // inside the client area; the corner radius is 8.
        using (var path = Theme.RoundedRect(
            new RectangleF(0.5f, 0.5f, Width - 1, Height - 1),
            8
        ))
        using (var brush = new SolidBrush(fill)) {
            g.FillPath(brush, path);
        }
        float cx = Width / 2f;
        // Worked example for Height 30: arrow = min(8.1, 8) = 8 and half = 4.96. Upward gives tail
        // 7, tip 23 and head 11.96, so the two barbs meet at tail and the point is at the top.
        // Downward mirrors this to tail 23 and head 18.04.
        float arrow = Math.Min(Height * 0.27f, 8f);
        float half = arrow * 0.62f;
        float tail = upward ? Height / 2f - arrow : Height / 2f + arrow;
        float tip = upward ? Height / 2f + arrow : Height / 2f - arrow;
        float head = upward ? tail + half : tail - half;
        // The stroke width grows with height but never drops below 1.8; at Height 30 it is 2.
        using (var pen = new Pen(ink, Math.Max(1.8f, Height / 15f))) {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            pen.LineJoin = LineJoin.Round;
            g.DrawLine(pen, cx, tip, cx, tail);
            g.DrawLine(pen, cx, tail, cx - half, head);
            g.DrawLine(pen, cx, tail, cx + half, head);
        }
    }

    protected override void OnMouseEnter(EventArgs e) {
        base.OnMouseEnter(e);
        hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        hover = false;
        // Leaving also clears pressed, so dragging off while the button is held does not leave it
        // drawn pressed.
        pressed = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs mevent) {
        base.OnMouseDown(mevent);
        pressed = true;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs mevent) {
        base.OnMouseUp(mevent);
        pressed = false;
        Invalidate();
    }

    protected override void OnEnabledChanged(EventArgs e) {
        base.OnEnabledChanged(e);
        // Clearing hover and pressed on disable stops a re-enabled button from coming back in a
        // stale highlighted state.
        if (!Enabled) {
            hover = false;
            pressed = false;
        }
        Invalidate();
    }

    protected override void OnLocationChanged(EventArgs e) {
        base.OnLocationChanged(e);
        // The control repaints whenever it moves, not only when it is resized.
        Invalidate();
    }
}

// Scales the image to fit its area, centred horizontally and placed vertically by FocalY.
internal sealed class AspectFillPictureBox : PictureBox {
    /// <summary>
    /// Clamped to 0..1 at paint time: 0 places the image at the top of the spare space, 1 at the
    /// bottom, and the default 0.48 sits just above centre.
    /// </summary>
    public float FocalY { get; set; }

    public AspectFillPictureBox() {
        FocalY = 0.48f;
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer,
            true
        );
    }

    protected override void OnPaint(PaintEventArgs e) {
        e.Graphics.Clear(BackColor);
        // With no image or a zero-sized client area only the background is cleared, which avoids
        // dividing into a zero size.
        if (Image == null || ClientSize.Width <= 0 || ClientSize.Height <= 0) {
            return;
        }
        // Worked example: a 400x300 client and an 800x400 image give scale min(0.5, 0.75) = 0.5
        // and a 400x200 image. Then x = 0 and y = (300 - 200) * 0.48 = 48.
        float scale = Math.Min(
            ClientSize.Width / (float)Image.Width,
            ClientSize.Height / (float)Image.Height
        );
        float width = Image.Width * scale;
        float height = Image.Height * scale;
        float x = (ClientSize.Width - width) * 0.5f;
        float y = (ClientSize.Height - height)
            * Math.Max(0f, Math.Min(1f, FocalY));
        e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        e.Graphics.CompositingQuality = CompositingQuality.HighQuality;
        e.Graphics.DrawImage(Image, new RectangleF(x, y, width, height));
    }
}

// Owner-drawn tab strip: an icon plus a label per tab with a rounded-pill backdrop
// behind the selected and hovered tab, and a right-aligned website link.
internal sealed class BrandedTabControl : TabControl {
    /// <summary>
    /// Raised only when the left button is released inside the link area recorded by the last
    /// paint.
    /// </summary>
    public event EventHandler SiteClicked;

    /// <summary>
    /// -1 means no tab is hovered; TabAt returns the same value.
    /// </summary>
    private int hoverIndex = -1;
    private bool hoverSite;
    /// <summary>
    /// Rebuilt on every paint and left empty whenever the link is not drawn, so the mouse handlers
    /// hit-test exactly what was last drawn.
    /// </summary>
    private Rectangle siteBounds = Rectangle.Empty;
    private string siteText = "";

    public BrandedTabControl() {
        DrawMode = TabDrawMode.OwnerDrawFixed;
        SizeMode = TabSizeMode.Fixed;
        ItemSize = new Size(170, 52);
        Padding = new Point(0, 0);
        Appearance = TabAppearance.Normal;
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer,
            true);
    }

    public string SiteText {
        get { return siteText; }
        set {
            // A null value is stored as empty, which hides the link.
            siteText = value ?? "";
            Invalidate();
        }
    }

    protected override void OnPaintBackground(PaintEventArgs pevent) {
        // Skipped deliberately so the wallpaper behind shows through the frosted
        // surface instead of being covered by a filled rectangle.
    }

    protected override void OnPaint(PaintEventArgs e) {
        var g = e.Graphics;
        Glass.PaintBehind(this, g);
        // The strip ends two pixels below the first tab's bottom; with no tabs it falls back to
        // the item height plus 4.
        int stripBottom = TabCount > 0 ? GetTabRect(0).Bottom + 2 : ItemSize.Height + 4;
        using (var bg = new SolidBrush(Theme.Surface))
            g.FillRectangle(bg, 0, 0, Width, stripBottom);
        using (var divider = new Pen(Theme.Border))
            g.DrawLine(divider, 0, stripBottom, Width, stripBottom);

        int lastTabRight = 0;
        for (int i = 0; i < TabCount; i++) {
            Rectangle r = GetTabRect(i);
            lastTabRight = Math.Max(lastTabRight, r.Right);
            bool selected = i == SelectedIndex;
            bool hover = i == hoverIndex;

            if (selected || hover) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The pill is inset 5.5 px at the sides and 7.5 px top and bottom; a 170x52 tab
                // gives a 159x37 pill.
                using (var path = Theme.RoundedRect(
                    new RectangleF(r.Left + 5.5f, r.Top + 7.5f,
                        r.Width - 11, r.Height - 15), 10f))
                using (var fill = new SolidBrush(selected
                    ? Theme.Accent : Theme.AccentTint)) {
                    g.FillPath(fill, path);
                }
                g.SmoothingMode = SmoothingMode.None;
            }

            Color ink = selected ? Color.White : Theme.Text2;

            DrawNavIcon(g, i, new Rectangle(r.Left + 22, r.Top + (r.Height - 24) / 2, 24, 24), ink);
            // The label font is created and disposed for each tab on every paint.
            using (var labelFont = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold, GraphicsUnit.Point)) {
                // The label starts 54 px in, just right of the 24 px icon placed 22 px from the
                // tab's left edge.
                TextRenderer.DrawText(g, TabPages[i].Text, labelFont, new Rectangle(r.Left + 54, r.Top, r.Width - 58, r.Height), ink,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        siteBounds = Rectangle.Empty;
        if (siteText.Length == 0) {
            return;
        }
        using (var siteFont = new Font("Microsoft YaHei UI", 9.5f,
                   hoverSite ? FontStyle.Underline : FontStyle.Regular, GraphicsUnit.Point)) {
            string text = "官网  " + siteText;
            Size textSize = TextRenderer.MeasureText(g, text, siteFont,
                new Size(int.MaxValue, stripBottom),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // The extra 30 px covers the 16 px globe, the gap before the text at x + 24, and 6 px
            // of slack; the link ends 18 px from the right edge.
            int width = textSize.Width + 30;
            int x = Width - width - 18;
            // Example: a 600 px control, tabs ending at 510 and 80 px of text give width 110 and x
            // 472, which is below 534, so the link is skipped and siteBounds stays empty.
            if (x < lastTabRight + 24) {
                return; // Not enough room; skip rather than overlap the tabs.
            }
            siteBounds = new Rectangle(x, 0, width, stripBottom);
            Color linkColor = hoverSite ? Theme.Accent : Theme.TextMuted;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int cy = stripBottom / 2;
            // The globe is a 16 px circle, a horizontal equator and a narrow inner ellipse, all
            // centred vertically on the strip.
            using (var pen = new Pen(linkColor, 1.5f)) {
                g.DrawEllipse(pen, x, cy - 8, 16, 16);
                g.DrawLine(pen, x, cy, x + 16, cy);
                g.DrawEllipse(pen, x + 4.5f, cy - 8, 7, 16);
            }
            g.SmoothingMode = SmoothingMode.None;
            TextRenderer.DrawText(g, text, siteFont,
                new Rectangle(x + 24, 0, textSize.Width + 6, stripBottom), linkColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    private int TabAt(Point point) {
        // Returns the first tab whose rectangle holds the point, or -1.
        for (int i = 0; i < TabCount; i++) {
            if (GetTabRect(i).Contains(point)) {
                return i;
            }
        }
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        int idx = TabAt(e.Location);
        bool overSite = !siteBounds.IsEmpty && siteBounds.Contains(e.Location);
        // The control repaints only when the hovered tab or the link hover state changes, not on
        // every mouse move.
        if (idx == hoverIndex && overSite == hoverSite) {
            return;
        }
        hoverIndex = idx;
        hoverSite = overSite;
        // The hand cursor marks anything clickable, either a tab or the link.
        Cursor = overSite || idx >= 0 ? Cursors.Hand : Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e) {
        base.OnMouseLeave(e);
        // There is nothing to clear when nothing was hovered, so that case skips the repaint.
        if (hoverIndex == -1 && !hoverSite) {
            return;
        }
        hoverIndex = -1;
        hoverSite = false;
        Cursor = Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left && !siteBounds.IsEmpty && siteBounds.Contains(e.Location)
            && SiteClicked != null) {
            SiteClicked(this, EventArgs.Empty);
        }
    }

    protected override void OnSelectedIndexChanged(EventArgs e) {
        base.OnSelectedIndexChanged(e);
        Invalidate();
    }

    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        Invalidate();
    }

    /// <summary>
    /// Icons are chosen by tab position: 0 cube, 1 sheet, 3 headset, 4 magnifier, and any other
    /// index, including 2, the info glyph. Each icon uses fixed pixel offsets inside a 24x24 box.
    /// </summary>
    private static void DrawNavIcon(Graphics g, int index, Rectangle r, Color color) {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(color, 2.2f)) {
            pen.StartCap = LineCap.Round;
            pen.EndCap = LineCap.Round;
            switch (index) {
                case 0: // cube outline
                    Point[] outer = { new Point(r.Left+12,r.Top+2), new Point(r.Left+3,r.Top+7), new Point(r.Right-3,r.Top+7), new Point(r.Left+12,r.Bottom-2), new Point(r.Left+3,r.Top+17), new Point(r.Right-3,r.Top+17) };
                    g.DrawLine(pen, outer[0], outer[1]); g.DrawLine(pen, outer[0], outer[2]); g.DrawLine(pen, outer[1], outer[4]); g.DrawLine(pen, outer[2], outer[5]); g.DrawLine(pen, outer[4], outer[3]); g.DrawLine(pen, outer[5], outer[3]); g.DrawLine(pen, outer[0], outer[3]);
                    break;
                case 1: // sheet with a ring and handle
                    g.DrawRectangle(pen, r.Left+3, r.Top+3, 14, 17);
                    g.DrawLine(pen, r.Left+7, r.Top+7, r.Left+13, r.Top+7);
                    g.DrawEllipse(pen, r.Left+12, r.Top+11, 8, 8);
                    g.DrawLine(pen, r.Left+18, r.Top+18, r.Right-1, r.Bottom-1);
                    break;
                case 4: // magnifier
                    g.DrawEllipse(pen, r.Left + 2, r.Top + 3, 10, 10);
                    g.DrawLine(pen, r.Left + 10, r.Top + 11, r.Right - 2, r.Bottom - 2);
                    g.DrawLine(pen, r.Right - 7, r.Bottom - 7, r.Right - 3, r.Bottom - 11);
                    g.DrawLine(pen, r.Right - 3, r.Bottom - 3, r.Right, r.Bottom - 6);
                    break;
                case 3: // headset
                    // Sweeping 180 degrees from 180 draws only the upper half of the circle as the
                    // headband.
                    g.DrawArc(pen, r.Left + 3, r.Top + 3, 18, 18, 180, 180);
                    g.DrawRectangle(pen, r.Left + 2, r.Top + 11, 4, 8);
                    g.DrawRectangle(pen, r.Right - 6, r.Top + 11, 4, 8);
                    g.DrawLine(pen, r.Right - 3, r.Top + 19, r.Left + 13, r.Bottom - 1);
                    break;
                default: // info
                    g.DrawEllipse(pen, r.Left + 2, r.Top + 2, 20, 20);
                    // A pixel-unit font keeps the glyph at 12 px regardless of display DPI, so it
                    // stays inside the 20 px circle.
                    using (var glyphFont = new Font("Segoe UI", 12f, FontStyle.Bold, GraphicsUnit.Pixel)) {
                        TextRenderer.DrawText(g, "i", glyphFont, r, color,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                    break;
            }
        }
    }
}

}
