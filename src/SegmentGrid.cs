/*
 * Two custom-painted WinForms controls for choosing number segments. SegmentGrid lays
 * SegmentRecord tiles out in as many columns as fit, scrolls them with its own VScrollBar, and
 * toggles a clicked tile's segment in the set given to Bind, raising PickedChanged after each
 * toggle. ChipList places a list of strings as fixed-size chips until the space runs out and
 * captions how many of the given total are left unplaced. Clicking a chip's close box raises
 * RemoveRequested with that string, and the list only changes when SetItems is called again. Both
 * controls paint a rounded panel after Glass.PaintBehind and leave background erasing empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NumCube
{
    internal sealed class SegmentGrid : Control
    {
        /// <summary>
        /// True while the scroll bar is in use; Relayout subtracts its width from the tile area and
        /// ScrollY reads 0 while it is off.
        /// </summary>
        private bool barOn;
        public event EventHandler PickedChanged;
        private readonly Font titleBold;
        /// <summary>
        /// Starts as an empty array so Count is 0 and painting shows EmptyText before SetItems is
        /// called.
        /// </summary>
        private IList<SegmentRecord> items = new SegmentRecord[0];
        private HashSet<string> picked = new HashSet<string>(StringComparer.Ordinal);
        private readonly VScrollBar bar = new VScrollBar { Dock = DockStyle.Right, Visible = false };
        /// <summary>
        /// Index of the tile under the pointer, or -1 for none; OnPaint compares it with each tile
        /// index to choose the border colour.
        /// </summary>
        private int hoverIndex = -1;
        private int columns = 1;
        private float tileWidth = 120;
        private readonly Font titleFont = Theme.Mono(10.5f);
        private readonly Font subFont = Theme.Ui(8f);
        private int Pad { get { return DialogKit.S(8); } }
        private int Gap { get { return DialogKit.S(6); } }
        private int TileHeight { get { return DialogKit.S(46); } }
        /// <summary>
        /// Distance from the top of one tile row to the top of the next, which is one tile plus one
        /// gap.
        /// </summary>
        private int RowPitch { get { return TileHeight + Gap; } }
        public string EmptyText = "没有匹配的号段，请调整左侧的运营商、地区或前缀";

        public SegmentGrid()
        {
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            titleBold = new Font(titleFont, FontStyle.Bold);
            TabStop = true;
            Controls.Add(bar);
            // Scrolling moves a different tile under a still pointer, so hover is dropped and the
            // grid repaints at the new offset.
            bar.ValueChanged += delegate { hoverIndex = -1; Invalidate(); };
        }

        /// <summary>
        /// The grid keeps the caller's set rather than a copy, so clicks add and remove entries
        /// directly in that set; null gives a private empty set instead.
        /// </summary>
        public void Bind(HashSet<string> pickedSet)
        {
            picked = pickedSet ?? new HashSet<string>(StringComparer.Ordinal);
            Invalidate();
        }

        /// <summary>
        /// Clears hover and recomputes layout before resetting the scroll position, so the bar's
        /// visibility already matches the new item count.
        /// </summary>
        public void SetItems(IList<SegmentRecord> values)
        {
            items = values ?? new SegmentRecord[0];
            hoverIndex = -1;
            Relayout();
            if (barOn) bar.Value = 0;
            Invalidate();
        }

        /// <summary>
        /// Fits as many columns of at least the minimum width as possible and shares the spare
        /// width among them. For example, with inner 400, gap 6 and minimum 126, (400+6)/(126+6)
        /// gives 3 columns, each (400-12)/3 ≈ 129.3 wide.
        /// </summary>
        private void Relayout()
        {
            int inner = Width - Pad * 2 - (barOn ? bar.Width : 0);
            int minWidth = DialogKit.S(126);
            columns = Math.Max(1, (inner + Gap) / (minWidth + Gap));
            tileWidth = (inner - (columns - 1) * Gap) / (float)columns;
            // Ceiling division, so 7 items in 3 columns gives 3 rows; long keeps the height
            // product from overflowing before it is clamped below.
            long rows = (items.Count + columns - 1) / columns;
            // Padding sits above and below the rows, but no gap follows the last row.
            long contentHeight = rows * RowPitch + Pad * 2 - Gap;
            bool needsBar = contentHeight > Height;
            // Showing or hiding the bar changes the usable width and so the column count, so the
            // layout is recomputed once under the new bar state.
            if (needsBar != barOn)
            {
                barOn = needsBar; bar.Visible = needsBar;
                Relayout();
                return;
            }
            if (needsBar)
            {
                bar.Minimum = 0;
                // One page step equals the visible height, so a page scroll moves one full view.
                bar.LargeChange = Math.Max(1, Height);
                bar.SmallChange = RowPitch;
                bar.Maximum = (int)Math.Min(int.MaxValue - 1, contentHeight);
                // A scroll bar's value can only reach Maximum - LargeChange + 1, so a value left
                // beyond that after the content shrinks is pulled back.
                int max = Math.Max(0, bar.Maximum - bar.LargeChange + 1);
                if (bar.Value > max) bar.Value = max;
            }
        }

        private int ScrollY { get { return barOn ? bar.Value : 0; } }

        /// <summary>
        /// Turns a client point into an item index by moving it into content coordinates, adding
        /// the scroll offset. It returns -1 in the padding, in the gaps, past the last column or
        /// past the last item. For example, x 140 with tiles 129.3 wide and gap 6 gives column 1,
        /// 4.7 pixels in.
        /// </summary>
        private int HitTest(Point point)
        {
            int x = point.X - Pad;
            int y = point.Y - Pad + ScrollY;
            if (x < 0 || y < 0) return -1;
            int column = (int)(x / (tileWidth + Gap));
            int row = y / RowPitch;
            if (column >= columns || x - column * (tileWidth + Gap) > tileWidth || y - row * RowPitch > TileHeight) return -1;
            long index = (long)row * columns + column;
            return index >= items.Count ? -1 : (int)index;
        }

        /// <summary>
        /// Only layout is redone here; the ResizeRedraw style already repaints on resize.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }
        /// <summary>
        /// OnPaint starts by drawing through Glass.PaintBehind for this control, so a move forces a
        /// repaint.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); Invalidate(); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int index = HitTest(e.Location);
            if (index != hoverIndex)
            {
                hoverIndex = index;
                Cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverIndex != -1) { hoverIndex = -1; Invalidate(); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Focus is taken before the button check, so any button press focuses the grid.
            Focus();
            if (e.Button != MouseButtons.Left) return;
            int index = HitTest(e.Location);
            if (index < 0) return;
            string segment = items[index].Segment;
            // HashSet.Add returns false when the segment is already present, so a second click on
            // the same tile removes it.
            if (!picked.Add(segment)) picked.Remove(segment);
            Invalidate();
            // The event fires after the set has changed, so handlers read the updated selection.
            if (PickedChanged != null) PickedChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each wheel notch scrolls three rows in the notch's direction; Math.Sign ignores the size
        /// of the delta. The result is clamped to the same reachable maximum as in Relayout, and
        /// setting the value fires ValueChanged, which clears hover and repaints.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (!barOn) return;
            int maximum = Math.Max(0, bar.Maximum - bar.LargeChange + 1);
            bar.Value = Math.Max(0, Math.Min(maximum, bar.Value - Math.Sign(e.Delta) * RowPitch * 3));
        }

        /// <summary>
        /// Left empty because OnPaint draws the whole surface, backdrop included.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent) { }

        /// <summary>
        /// The fonts are created by this control, including the bold copy built from titleFont, so
        /// it disposes all three.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                titleFont.Dispose();
                titleBold.Dispose();
                subFont.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Glass.PaintBehind(this, g);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            RectangleF outer = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            using (var path = Theme.RoundedRect(outer, 10))
            {
                using (var fill = new SolidBrush(Theme.SurfaceAlt)) g.FillPath(fill, path);
                using (var pen = new Pen(Theme.Border, 1)) g.DrawPath(pen, path);
                // Later drawing is clipped to the rounded panel, so tiles scrolled partly out of
                // view do not spill past its corners.
                g.SetClip(path);
            }
            if (items.Count == 0)
            {
                // The clip is dropped so the message can use the full client area, centred and
                // wrapped.
                g.ResetClip();
                TextRenderer.DrawText(g, EmptyText, Font, ClientRectangle, Theme.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                return;
            }
            int scroll = ScrollY;
            // Only rows that can be visible are drawn. For example, with scroll 300, pad 8, row
            // pitch 52 and height 200, rows 5 to 10 are visited; the extra row covers one cut off
            // at the bottom.
            int firstRow = Math.Max(0, (scroll - Pad) / RowPitch);
            int lastRow = (scroll + Height) / RowPitch + 1;
            for (int row = firstRow; row <= lastRow; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    long index = (long)row * columns + column;
                    // Past the last item, the break ends this row, and every later row breaks at
                    // its first column.
                    if (index >= items.Count) break;
                    var record = items[(int)index];
                    bool isSelected = picked.Contains(record.Segment);
                    // The half-pixel offset and one-pixel shrink put the 1-pixel outline on pixel
                    // centres inside the tile's slot.
                    RectangleF tile = new RectangleF(
                        Pad + column * (tileWidth + Gap) + 0.5f, Pad + row * RowPitch - scroll + 0.5f,
                        tileWidth - 1, TileHeight - 1);
                    using (var path = Theme.RoundedRect(tile, 8))
                    {
                        using (var fill = new SolidBrush(isSelected ? Theme.Accent : Color.White))
                            g.FillPath(fill, path);
                        // Selected and hovered tiles both get the accent border; only selection
                        // changes the fill.
                        using (var pen = new Pen(isSelected || index == hoverIndex ? Theme.Accent : Theme.Border, 1)) g.DrawPath(pen, path);
                    }
                    int textX = (int)tile.X + DialogKit.S(9);
                    int textW = (int)tile.Width - DialogKit.S(14);
                    TextRenderer.DrawText(g, record.Segment, titleBold, new Rectangle(textX, (int)tile.Y + DialogKit.S(5), textW, DialogKit.S(20)),
                        isSelected ? Color.White : Theme.Text,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
                    // The second line joins the record's city with the shortened carrier label.
                    string secondary = record.City + " · " + ShortCarrier(record.Carrier);
                    TextRenderer.DrawText(g, secondary, subFont,
                        new Rectangle(textX, (int)tile.Y + DialogKit.S(25), textW, DialogKit.S(17)),
                        isSelected ? Color.FromArgb(214, 230, 255) : Theme.TextMuted,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
                }
            }
            g.ResetClip();
        }

        /// <summary>
        /// Shortens the label returned by NumberGenerator.CarrierCategory: a null label becomes
        /// empty, a label starting with "中国" loses those two characters, "虚拟运营商" becomes "虚拟", and
        /// any other label is returned unchanged.
        /// </summary>
        internal static string ShortCarrier(string carrier)
        {
            string label = NumberGenerator.CarrierCategory(carrier) ?? "";
            if (label.StartsWith("中国", StringComparison.Ordinal)) return label.Substring(2);
            return label == "虚拟运营商" ? "虚拟" : label;
        }
    }
    internal sealed class ChipList : Control
    {
        public event Action<string> RemoveRequested;
        /// <summary>
        /// The strings offered for display; it may hold more entries than fit, and total is kept
        /// separately.
        /// </summary>
        private List<string> shown = new List<string>();
        private int total;
        /// <summary>
        /// Entry i is the rectangle for shown[i]; only the leading entries that fit get one, so the
        /// mouse handlers index shown through it.
        /// </summary>
        private readonly List<Rectangle> chipBounds = new List<Rectangle>();
        private int hoverChip = -1;
        /// <summary>
        /// True when the pointer is over the close box of the chip hoverChip points to.
        /// </summary>
        private bool hoverClose;
        private readonly Font chipFont;
        public string EmptyText = "还没有选择号段。在上面的号段列表里点击即可添加。";

        public ChipList()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            chipFont = new Font(Theme.MonoFamily, 9.5f, FontStyle.Bold, GraphicsUnit.Point);
        }

        /// <summary>
        /// count is the total reported by the caller rather than values.Count; it decides the empty
        /// message and the hidden-count caption.
        /// </summary>
        public void SetItems(List<string> values, int count)
        {
            shown = values ?? new List<string>();
            total = count;
            hoverChip = -1;
            Arrange();
            Invalidate();
        }

        /// <summary>
        /// Flows chips left to right and wraps when a chip would cross the right padding, unless it
        /// is the first chip in its row. Placement stops at the first chip that does not fit
        /// vertically, with 2 pixels of slack. For example, width 320, pad 10, chip 96 and gap 6
        /// put three chips per row, at x 10, 112 and 214.
        /// </summary>
        private void Arrange()
        {
            chipBounds.Clear();
            int pad = DialogKit.S(10), gap = DialogKit.S(6), height = DialogKit.S(26), width = DialogKit.S(96);
            int x = pad, y = pad;
            foreach (var segment in shown)
            {
                if (x + width > Width - pad && x > pad) { x = pad; y += height + gap; }
                if (y + height > Height - pad + 2) break;
                chipBounds.Add(new Rectangle(x, y, width, height));
                x += width + gap;
            }
        }

        /// <summary>
        /// The close box is a square inset 3 from the chip's right edge and centred vertically.
        /// </summary>
        private Rectangle CloseBox(Rectangle chip)
        {
            int size = DialogKit.S(20);
            return new Rectangle(chip.Right - size - DialogKit.S(3), chip.Top + (chip.Height - size) / 2, size, size);
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Arrange(); }
        protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); Invalidate(); }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = -1; bool close = false;
            for (int i = 0; i < chipBounds.Count; i++)
            {
                var bound = chipBounds[i];
                // Only the first chip containing the point counts, and close records whether the
                // point is also inside that chip's close box.
                if (bound.Contains(e.Location)) { hit = i; close = CloseBox(bound).Contains(e.Location); break; }
            }
            if (hit != hoverChip || close != hoverClose)
            {
                hoverChip = hit; hoverClose = close;
                // The hand cursor appears only over a close box, since the rest of a chip does
                // nothing on click.
                Cursor = close ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverChip != -1) { hoverChip = -1; hoverClose = false; Invalidate(); }
        }

        /// <summary>
        /// Only a left click inside a close box acts. The string is passed to RemoveRequested, and
        /// the control keeps its list until it receives a new one through SetItems.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            for (int i = 0; i < chipBounds.Count; i++)
            {
                if (CloseBox(chipBounds[i]).Contains(e.Location))
                {
                    if (RemoveRequested != null) RemoveRequested(shown[i]);
                    return;
                }
            }
        }

        protected override void OnPaintBackground(PaintEventArgs pevent) { }

        protected override void Dispose(bool disposing)
        {
            if (disposing) chipFont.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Glass.PaintBehind(this, g);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var path = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 10))
            {
                using (var fill = new SolidBrush(Theme.SurfaceAlt)) g.FillPath(fill, path);
                using (var pen = new Pen(Color.FromArgb(238, 242, 248), 1)) g.DrawPath(pen, path);
            }
            // The empty message depends on total, not on shown; a nonzero total with no placed
            // chips draws only the hidden-count caption.
            if (total == 0)
            {
                TextRenderer.DrawText(g, EmptyText, Font, new Rectangle(DialogKit.S(12), 0, Width - DialogKit.S(24), Height),
                    Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                return;
            }
            for (int i = 0; i < chipBounds.Count; i++)
            {
                var bounds = chipBounds[i];
                using (var path = Theme.RoundedRect(new RectangleF(bounds.X + 0.5f, bounds.Y + 0.5f, bounds.Width - 1, bounds.Height - 1), 7))
                using (var fill = new SolidBrush(Theme.AccentSoft)) g.FillPath(fill, path);
                Rectangle close = CloseBox(bounds);
                bool over = i == hoverChip && hoverClose;
                if (over)
                {
                    using (var path = Theme.RoundedRect(close, 5))
                    using (var accent = new SolidBrush(Theme.Accent)) g.FillPath(accent, path);
                }
                using (var pen = new Pen(over ? Color.White : Theme.Accent, 1.5f))
                {
                    pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    // The cross is drawn from the box centre with arms reaching 20% of the box
                    // width in each direction.
                    float cx = close.X + close.Width / 2f, cy = close.Y + close.Height / 2f;
                    float r = close.Width * 0.20f;
                    g.DrawLine(pen, cx - r, cy - r, cx + r, cy + r);
                    g.DrawLine(pen, cx + r, cy - r, cx - r, cy + r);
                }
                // The text rectangle stops short of the right end, so the label does not run into
                // the close box.
                TextRenderer.DrawText(g, shown[i], chipFont,
                    new Rectangle(bounds.X + DialogKit.S(9), bounds.Y, bounds.Width - DialogKit.S(30), bounds.Height),
                    Theme.Accent, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            // Counts every entry of total without a placed chip, both shown entries that did not
            // fit and any not in shown at all.
            int hidden = total - chipBounds.Count;
            if (hidden > 0)
            {
                string caption = "还有 " + hidden.ToString("N0") + " 个未显示";
                Size needed = TextRenderer.MeasureText(g, caption, Font, new Size(int.MaxValue, 100),
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // The caption sits at the bottom right on a patch of panel colour, so it stays
                // readable over any chip beneath it.
                Rectangle at = new Rectangle(Width - needed.Width - DialogKit.S(16), Height - needed.Height - DialogKit.S(8), needed.Width + DialogKit.S(8), needed.Height + 2);
                using (var fill = new SolidBrush(Theme.SurfaceAlt)) g.FillRectangle(fill, at);
                TextRenderer.DrawText(g, caption, Font, at, Theme.TextMuted,
                    TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
