/*
 * Lays out and paints selectable tiles for number patterns, grouped by category, and keeps the set
 * of selected pattern ids. SetPatterns builds the tiles: the fixed category list comes first, then
 * any other categories in the order they first appear. Arrange places the tiles in wrapping rows,
 * one block per group, records the top of each group for its label, and reports the total height
 * through ContentHeight. When docked to the top, the control resizes itself to that height. Clicks
 * toggle ids in the selection, and every selection change repaints the board and raises
 * SelectionChanged.
 */
namespace NumCube
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Linq;
    using System.Windows.Forms;

    /// <summary>
    /// Custom-painted board for 图案号码 tiles.
    /// </summary>
    internal sealed class PatternBoard : Control
    {
        private sealed class Tile
        {
            public string Id;
            public string Example;
            public string Group;
            /// <summary>
            /// Position in control coordinates, set by Arrange and used for hit testing and
            /// painting.
            /// </summary>
            public Rectangle Bounds;
        }

        private readonly List<Tile> tiles = new List<Tile>();
        /// <summary>
        /// Each group name paired with the y of its first tile row; the names are drawn in the left
        /// column.
        /// </summary>
        private readonly List<KeyValuePair<string, int>> groupLabels = new List<KeyValuePair<string, int>>();
        private readonly HashSet<string> selected = new HashSet<string>(StringComparer.Ordinal);
        private int contentHeight;
        private int hoverIndex = -1;
        private readonly Font titleFont = Theme.UiBold(10f);
        private readonly Font exampleFont = Theme.Mono(8.5f);

        public event EventHandler SelectionChanged;

        public PatternBoard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public int ContentHeight { get { return contentHeight; } }

        public ICollection<string> SelectedIds { get { return selected; } }

        public int SelectedCount { get { return selected.Count; } }

        public void SetPatterns(IList<INiceNumberPattern> patterns, IEnumerable<string> preselected)
        {
            tiles.Clear();
            selected.Clear();
            string[] orderedGroups = new string[] { "连号", "组合号", "循环号", "回文号", "顺子号" };
            // Distinct keeps the first occurrence, so the fixed groups keep their order even if no
            // pattern uses them, and the remaining categories follow in the order patterns lists
            // them.
            foreach (string group in orderedGroups.Concat(patterns.Select(x => x.Category)).Distinct().ToList())
            {
                foreach (INiceNumberPattern p in patterns)
                {
                    if (p.Category != group) continue;
                    tiles.Add(new Tile { Id = p.Id, Group = p.Category, Example = ExampleOf(p) });
                }
            }
            if (preselected != null)
                foreach (string id in preselected)
                    if (tiles.Any(x => x.Id == id)) selected.Add(id);
            Arrange();
            Invalidate();
        }

        /// <summary>
        /// Returns the text after the 例如 marker in the name when it is present. Otherwise the
        /// example is derived from the id shape: an id of one repeated character like "AAA" gives
        /// "666". An ascending pair like "AB" gives "12", and a descending pair like "BA" gives
        /// "76". The 7-character limit matches the length of the digit strings.
        /// </summary>
        private static string ExampleOf(INiceNumberPattern pattern)
        {
            string name = pattern.Name ?? "";
            int ei = name.IndexOf("例如", StringComparison.Ordinal);
            if (ei >= 0) return name.Substring(ei + 2).Trim();
            string id = pattern.Id ?? "";
            if (id.Length > 0 && id.All(c => c == id[0])) return new string('6', id.Length);
            if (id.Length >= 2 && id.Length <= 7 && id[1] == id[0] + 1) return "1234567".Substring(0, id.Length);
            if (id.Length >= 2 && id.Length <= 7 && id[1] == id[0] - 1) return "7654321".Substring(0, id.Length);
            return "";
        }

        /// <summary>
        /// Restores the board to a saved selection. Preset ids that the board no longer
        /// holds are dropped, so a selection written by an older catalogue is harmless.
        /// </summary>
        public void SelectOnly(IEnumerable<string> ids)
        {
            selected.Clear();
            foreach (string id in ids)
                if (tiles.Any(x => x.Id == id)) selected.Add(id);
            Changed();
        }

        /// <summary>
        /// Adds the group's ids without clearing others, so groups accumulate.
        /// </summary>
        public void AddGroup(string group)
        {
            foreach (Tile t in tiles)
                if (t.Group == group) selected.Add(t.Id);
            Changed();
        }

        public void ClearSelection()
        {
            selected.Clear();
            Changed();
        }

        private void Changed()
        {
            Invalidate();
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        private void Arrange()
        {
            groupLabels.Clear();
            // Values are unscaled and pass through DialogKit.S. LeftColumn reserves space at the
            // left for the group labels.
            const int LeftColumn = 58, WidthMin = 86, TileHeight = 44, Gap = 8, RowGap = 8;
            int x = DialogKit.S(LeftColumn), groupGap = DialogKit.S(Gap), row = DialogKit.S(TileHeight), rowGap = DialogKit.S(RowGap);
            int left = x, y = 0, width;
            string lastGroup = null;
            foreach (Tile t in tiles)
            {
                // Each tile is at least WidthMin wide, or its id's text width plus 26 when that is
                // wider.
                width = Math.Max(DialogKit.S(WidthMin), TextRenderer.MeasureText(t.Id, titleFont, new Size(int.MaxValue, 100), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + DialogKit.S(26));
                if (t.Group != lastGroup)
                {
                    // Each new group starts on a fresh row, separated by groupGap. The first group
                    // stays at y = 0.
                    if (lastGroup != null) y += row + groupGap;
                    lastGroup = t.Group;
                    x = left;
                    groupLabels.Add(new KeyValuePair<string, int>(lastGroup, y));
                }
                else if (x + width > Width && x > left) { x = left; y += row + rowGap; }
                t.Bounds = new Rectangle(x, y, width, row);
                x += width + rowGap;
            }
            // Height is the bottom of the last row plus 2. With unscaled values, two one-row
            // groups give 52 + 44 + 2 = 98.
            int h = tiles.Count == 0 ? 0 : y + row + 2;
            // Setting Height triggers OnResize and another Arrange; that second pass finds the
            // same height and stops.
            if (h != contentHeight) { contentHeight = h; if (Dock == DockStyle.Top && Height != h) Height = h; }
        }

        /// <summary>
        /// Wrapping depends on Width, so the tiles are laid out again on every resize.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); Arrange(); }

        protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); Invalidate(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int under = -1;
            for (int i = 0; i < tiles.Count; i++) if (tiles[i].Bounds.Contains(e.Location)) { under = i; break; }
            if (under != hoverIndex) { hoverIndex = under; Cursor = under >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (hoverIndex != -1) { hoverIndex = -1; Invalidate(); } }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Only the first tile containing the point is toggled, and the handler returns right
            // after raising the change.
            foreach (Tile t in tiles) if (t.Bounds.Contains(e.Location)) { if (!selected.Add(t.Id)) selected.Remove(t.Id); Changed(); return; }
        }

        protected override void OnPaintBackground(PaintEventArgs pevent) { }

        protected override void Dispose(bool disposing)
        {
            // The board created both fonts in its field initialisers, so it disposes them here.
            if (disposing) { titleFont.Dispose(); exampleFont.Dispose(); }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Glass.PaintBehind(this, g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The label box is S(46) high against tiles S(44) high, so each label sits roughly
            // centred on its group's first row.
            foreach (KeyValuePair<string, int> label in groupLabels)
                TextRenderer.DrawText(g, label.Key, Font, new Rectangle(0, label.Value, DialogKit.S(56), DialogKit.S(46)), Theme.TextMuted, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            for (int i = 0; i < tiles.Count; i++)
            {
                Tile t = tiles[i];
                bool on = selected.Contains(t.Id);
                RectangleF r = new RectangleF(t.Bounds.X + 0.5f, t.Bounds.Y + 0.5f, t.Bounds.Width - 1, t.Bounds.Height - 1);
                using (GraphicsPath path = Theme.RoundedRect(r, 9f))
                {
                    using (SolidBrush fill = new SolidBrush(on ? Theme.Accent : Color.White)) g.FillPath(fill, path);
                    using (Pen ring = new Pen(on || i == hoverIndex ? Theme.Accent : Theme.BorderStrong, 1f)) g.DrawPath(ring, path);
                }
                int labelX = t.Bounds.X + DialogKit.S(12);
                TextRenderer.DrawText(g, t.Id, titleFont, new Rectangle(labelX, t.Bounds.Y + DialogKit.S(5), t.Bounds.Width - DialogKit.S(16), DialogKit.S(20)), on ? Color.White : Theme.Text, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // Tiles with no derived example show only their id.
                if (t.Example.Length > 0)
                    TextRenderer.DrawText(g, "例 " + t.Example, exampleFont, new Rectangle(labelX, t.Bounds.Y + DialogKit.S(25), t.Bounds.Width - DialogKit.S(16), DialogKit.S(17)), on ? Color.FromArgb(214, 230, 255) : Theme.TextMuted, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }
    }
}
