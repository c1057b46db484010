/*
 * Shows a filterable, scrollable checklist of provinces and their cities, each with a stock count,
 * and keeps the set of chosen city keys. The constructor counts db.Records per province/city key
 * and attaches those counts to the cities listed in db.Areas. Provinces and their cities are then
 * ordered by count, largest first. Rebuild flattens the provinces into the rows list using the
 * current query and the set of expanded provinces. RowAt, OnPaint and the mouse handlers all index
 * that list, so any change to the query or to the expanded set must go through Rebuild.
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
    /// The page's 按省份/城市 view: provinces with their cities, stock counts and checkboxes.
    /// Checking a province row checks or clears all of its cities.
    /// </summary>
    internal sealed class AreaList : Control
    {
        /// <summary>
        /// Total is the sum of its cities' Count values and is filled in only by the constructor.
        /// </summary>
        private sealed class Province
        {
            public string Name;
            public int Total;
            public readonly List<City> Cities = new List<City>();
        }

        private sealed class City
        {
            public string Name;
            /// <summary>
            /// Key comes from AreaCriteria.Key(province, city); it is the value stored in selected
            /// and looked up in the stock table.
            /// </summary>
            public string Key;
            public int Count;
        }

        /// <summary>
        /// One line of the flattened display list; a province row and each of its city rows point
        /// at the same Province.
        /// </summary>
        private sealed class Row
        {
            public Province Province;
            public City City; // null on a province row
        }

        private readonly List<Province> provinces = new List<Province>();
        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Holds city keys only; a province's checkbox state is worked out from its cities when
        /// painting, not stored.
        /// </summary>
        private readonly HashSet<string> selected = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Province names the user has expanded; a province can also show its cities without being
        /// in this set while a query matches only some of them.
        /// </summary>
        private readonly HashSet<string> open = new HashSet<string>(StringComparer.Ordinal);
        private readonly VScrollBar bar = new VScrollBar { Dock = DockStyle.Right, Visible = false };
        /// <summary>
        /// Follows whether the content is taller than the control; ScrollY reads 0 while this is
        /// false, so a leftover bar.Value is ignored.
        /// </summary>
        private bool barOn;
        private string query = "";
        /// <summary>
        /// Index into rows, or -1 for none; it is reset when the bar scrolls because a different
        /// row now sits under the cursor.
        /// </summary>
        private int hoverRow = -1;
        public event EventHandler SelectionChanged;

        public AreaList(SegmentDatabase db)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = true;
            Controls.Add(bar);
            bar.ValueChanged += delegate { hoverRow = -1; Invalidate(); };
            // Number of records for each province/city key.
            Dictionary<string, int> stock = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (SegmentRecord record in db.Records)
            {
                string key = AreaCriteria.Key(record.Province, record.City);
                int count;
                stock[key] = stock.TryGetValue(key, out count) ? count + 1 : 1;
            }
            // Only cities listed in db.Areas become rows: a record whose key is not listed there
            // is never counted, and a listed city with no records gets 0.
            foreach (KeyValuePair<string, List<string>> pair in db.Areas)
            {
                Province province = new Province { Name = pair.Key };
                foreach (string city in pair.Value)
                {
                    string key = AreaCriteria.Key(pair.Key, city);
                    int count;
                    stock.TryGetValue(key, out count);
                    province.Cities.Add(new City { Name = city, Key = key, Count = count });
                    province.Total += count;
                }
                // Descending by count; List.Sort is not stable, so cities with equal counts have
                // no fixed order.
                province.Cities.Sort((a, b) => b.Count.CompareTo(a.Count));
                provinces.Add(province);
            }
            provinces.Sort((a, b) => b.Total.CompareTo(a.Total));
            Rebuild();
        }

        /// <summary>The chosen city keys (every city of a checked province included).</summary>
        public HashSet<string> Selected { get { return selected; } }

        private int RowHeight { get { return DialogKit.S(34); } }

        public string Query
        {
            get { return query; }
            set
            {
                // A null value is stored as empty and the text is trimmed, so a value of only
                // spaces turns the filter off.
                query = (value ?? "").Trim();
                // Jumps back to the top so that a shorter filtered list is not left scrolled past
                // its end.
                if (barOn) bar.Value = 0;
                Rebuild();
            }
        }

        public void SelectAll()
        {
            foreach (Province province in provinces)
                foreach (City city in province.Cities) selected.Add(city.Key);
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

        private void Rebuild()
        {
            rows.Clear();
            foreach (Province province in provinces)
            {
                // When the province name matches (or there is no query), all its cities count as
                // visible; otherwise only cities whose names contain the query do.
                bool provinceHit = query.Length == 0 || province.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
                List<City> visible = provinceHit ? province.Cities : province.Cities.Where(x => x.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                if (visible.Count == 0) continue;
                rows.Add(new Row { Province = province });
                // City rows are added when the province is expanded, or when the query matched
                // some of its cities but not the province name itself, so those matches are always
                // shown.
                if (!open.Contains(province.Name) && !(query.Length > 0 && !provinceHit)) continue;
                foreach (City city in visible)
                    rows.Add(new Row { Province = province, City = city });
            }
            UpdateScroll();
            Invalidate();
        }

        private void UpdateScroll()
        {
            // The extra 2 pixels leave room for the 1-pixel border at the top and bottom. For
            // example, 20 rows at a height of 34 give 682.
            long content = (long)rows.Count * RowHeight + 2;
            bool on = content > Height;
            barOn = on;
            bar.Visible = on;
            if (!on) return;
            bar.Minimum = 0;
            bar.LargeChange = Math.Max(1, Height);
            bar.SmallChange = RowHeight;
            bar.Maximum = (int)content;
            // This is the highest Value a user can reach on a WinForms scroll bar. With Maximum
            // 682 and LargeChange 300, cap is 383, and 383 + 300 covers the full 682.
            int cap = Math.Max(0, bar.Maximum - bar.LargeChange + 1);
            if (bar.Value > cap) bar.Value = cap;
        }

        private int ScrollY { get { return barOn ? bar.Value : 0; } }

        protected override void OnResize(EventArgs e) { base.OnResize(e); UpdateScroll(); }

        protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); Invalidate(); }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int under = RowAt(e.Y);
            if (under != hoverRow)
            {
                hoverRow = under;
                Cursor = under >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverRow != -1) { hoverRow = -1; Invalidate(); }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (!barOn) return;
            int cap = Math.Max(0, bar.Maximum - bar.LargeChange + 1);
            // Each wheel notch moves three rows: a positive Delta (wheel up) lowers Value. The
            // result is clamped to 0..cap.
            bar.Value = Math.Max(0, Math.Min(cap, bar.Value - Math.Sign(e.Delta) * RowHeight * 3));
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            if (e.Button != MouseButtons.Left) return;
            int index = RowAt(e.Y);
            if (index < 0) return;
            Row row = rows[index];
            // On a province row, a click in the left strip of width S(34) toggles expansion
            // instead of the checkbox.
            if (row.City == null && e.X < DialogKit.S(34))
            {
                // The disclosure arrow expands or collapses the section.
                if (!open.Add(row.Province.Name)) open.Remove(row.Province.Name);
                Rebuild();
                return;
            }
            if (row.City != null)
            {
                if (!selected.Add(row.City.Key)) selected.Remove(row.City.Key);
            }
            else
            {
                // If every city of the province is chosen, the click clears them all; otherwise it
                // chooses them all. This includes cities hidden by the current query.
                bool all = row.Province.Cities.All(x => selected.Contains(x.Key));
                foreach (City city in row.Province.Cities)
                    if (all) selected.Remove(city.Key); else selected.Add(city.Key);
            }
            Changed();
        }

        private int RowAt(int y)
        {
            // The 1 undoes the top border offset. With a row height of 34 and no scroll, y = 70
            // gives (70 - 1) / 34 = 2, the third row.
            int index = (y - 1 + ScrollY) / RowHeight;
            return y < 1 || index < 0 || index >= rows.Count ? -1 : index; // y 0..1 is the top edge
        }

        protected override void OnPaintBackground(PaintEventArgs pevent) { }

        private void DrawCheck(Graphics g, RectangleF mark, int state)
        {
            using (GraphicsPath path = Theme.RoundedRect(mark, 3.5f))
            {
                using (SolidBrush fill = new SolidBrush(state == 0 ? Color.White : Theme.Accent)) g.FillPath(fill, path);
                using (Pen edge = new Pen(state == 0 ? Color.FromArgb(160, 172, 194) : Theme.Accent, 1.2f)) g.DrawPath(edge, path);
            }
            float d = mark.Width;
            using (Pen tick = new Pen(Color.White, Math.Max(1.6f, d / 8f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                if (state == 1)
                    g.DrawLines(tick, new[] { new PointF(mark.X + d * 0.22f, mark.Y + d * 0.52f), new PointF(mark.X + d * 0.43f, mark.Y + d * 0.72f), new PointF(mark.X + d * 0.78f, mark.Y + d * 0.3f) });
                else if (state == 2)
                    g.DrawLine(tick, mark.X + d * 0.25f, mark.Y + d * 0.5f, mark.X + d * 0.75f, mark.Y + d * 0.5f);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Glass.PaintBehind(this, g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            GraphicsPath outer = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 10f);
            // The white rounded fill is also the clip, so row backgrounds and text never paint
            // past the rounded corners.
            using (SolidBrush fill = new SolidBrush(Color.White)) g.FillPath(fill, outer);
            g.SetClip(outer);
            int w = Width - (barOn ? bar.Width : 0), row = RowHeight, top = ScrollY;
            if (rows.Count == 0)
            {
                TextRenderer.DrawText(g, "没有匹配的地区", Font, new Rectangle(0, 0, w, Math.Min(Height, row * 2)), Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping);
            }
            // Only rows that intersect the visible area are drawn; last may include one partly
            // visible row below the bottom edge.
            int first = Math.Max(0, top / row);
            int last = Math.Min(rows.Count - 1, (top + Height) / row);
            using (Pen divider = new Pen(Color.FromArgb(238, 242, 248)))
            using (SolidBrush soft = new SolidBrush(Theme.SurfaceAlt))
            using (SolidBrush tint = new SolidBrush(Theme.AccentTint))
            using (SolidBrush muted = new SolidBrush(Theme.TextMuted))
            using (Font captionFont = Theme.Ui(8.5f))
            {
                for (int index = first; index <= last; index++)
                {
                    Row item = rows[index];
                    int y = 1 + index * row - top;
                    bool isCity = item.City != null;
                    if (index == hoverRow) g.FillRectangle(tint, 1, y, w - 2, row);
                    else if (isCity) g.FillRectangle(soft, 1, y, w - 2, row);
                    g.DrawLine(divider, 1, y + row - 1, w - 2, y + row - 1);
                    int left = DialogKit.S(12);
                    if (!isCity)
                    {
                        // Uses the same condition Rebuild uses to list cities, so the arrow points
                        // down exactly when city rows follow.
                        bool expanded = open.Contains(item.Province.Name) || (query.Length > 0 && item.Province.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0);
                        float ax = left + DialogKit.S(5), ay = y + row / 2f, ar = DialogKit.S(4);
                        PointF[] spine = expanded
                            ? new[] { new PointF(ax - ar, ay - ar * 0.6f), new PointF(ax + ar, ay - ar * 0.6f), new PointF(ax, ay + ar * 0.7f) }
                            : new[] { new PointF(ax - ar * 0.6f, ay - ar), new PointF(ax - ar * 0.6f, ay + ar), new PointF(ax + ar * 0.7f, ay) };
                        g.FillPolygon(muted, spine);
                        left = DialogKit.S(36);
                    }
                    else left = DialogKit.S(48);
                    int mark = DialogKit.S(15);
                    int state;
                    if (isCity) state = selected.Contains(item.City.Key) ? 1 : 0;
                    else
                    {
                        int chosen = item.Province.Cities.Count(c => selected.Contains(c.Key));
                        // 0 is empty, 1 is fully checked and 2 is mixed, so the province box shows
                        // a dash when only some of its cities are chosen.
                        state = chosen == 0 ? 0 : chosen == item.Province.Cities.Count ? 1 : 2;
                    }
                    DrawCheck(g, new RectangleF(left, y + (row - mark) / 2f, mark, mark), state);
                    left += mark + DialogKit.S(10);
                    string stock = (isCity ? item.City.Count : item.Province.Total).ToString("N0");
                    // The count is measured first so it can be right-aligned, and the name's width
                    // is reduced by that width (to no less than 10) so the two never overlap.
                    int stockWidth = TextRenderer.MeasureText(g, stock, captionFont, new Size(int.MaxValue, row), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                    TextRenderer.DrawText(g, stock, captionFont, new Rectangle(w - stockWidth - DialogKit.S(12), y, stockWidth + 2, row), Theme.TextMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, isCity ? item.City.Name : item.Province.Name, Font, new Rectangle(left, y, Math.Max(10, w - stockWidth - left - DialogKit.S(22)), row), Theme.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding);
                }
            }
            g.ResetClip();
            using (Pen edge = new Pen(Theme.Border, 1f)) g.DrawPath(edge, outer);
            outer.Dispose();
        }
    }
}
