/*
 * Shows a list of phone-number strings as a grid of fixed-height cells that scrolls only
 * horizontally, and handles selection, keyboard and mouse input for it. Items fill each column
 * from top to bottom: item index = column * displayRows + row. The values displayRows, cellWidth
 * and the scroll offset together drive painting, hit testing, snapping and scroll limits.
 * Selection is a base (everything, or one contiguous range) combined by XOR with a set of toggled
 * indexes, so a large selection needs no per-item storage. Each list replacement runs
 * ResetAfterItemsChanged, and Ctrl+V and Delete only raise events for a host to handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace NumCube
{
    /// <summary>
    /// Horizontal number matrix: one complete phone number per cell.
    /// Values flow down each column and then continue into the next column; narrow windows only
    /// reduce how many full columns are visible.
    /// Rows are always fixed-height.
    /// </summary>
    internal sealed class PhoneGrid : ScrollableControl
    {
        /// <summary>
        /// Every row uses this height, so a row is found by integer division of y, with no text
        /// measuring.
        /// </summary>
        private const int FixedRowHeight = 30;   // one phone number occupies exactly one fixed-height row
        private const int CellPadding = 14;      // keeps the number away from the cell borders

        public event EventHandler ItemsChanged;
        /// <summary>
        /// Raised on Ctrl+V; the grid itself inserts nothing.
        /// </summary>
        public event EventHandler PasteRequested;
        public event EventHandler SelectionChanged;
        /// <summary>
        /// Raised on the Delete key; the grid removes nothing itself, so removal is up to the
        /// handler.
        /// </summary>
        public event EventHandler DeleteRequested;

        // Items and selection state.
        private List<string> items = new List<string>();
        /// <summary>
        /// Indexes toggled against the base selection: an index counts as selected when exactly one
        /// of "in base" and "in this set" holds.
        /// </summary>
        private readonly HashSet<int> selected = new HashSet<int>();
        private bool allSelected;                 // whole set selected without materializing indexes
        /// <summary>
        /// Inclusive bounds; -1 means there is no range. rangeHigh may lie past the end of the
        /// list, so readers clamp it to Count - 1.
        /// </summary>
        private int rangeLow = -1, rangeHigh = -1; // selected contiguous range (consecutive shift+selection)
        /// <summary>
        /// anchorIndex is where Shift-click, Shift+arrow and drag ranges start; -1 turns Shift
        /// extension off.
        /// </summary>
        private int currentIndex = -1, anchorIndex = -1;
        private int hoverIndex = -1;
        private bool dragging;
        /// <summary>
        /// Shared by ToggleSort and ConsumeNextSortAscending; each call flips it.
        /// </summary>
        private bool nextSortAscending = true;    // next sort direction

        /// <summary>
        /// Recomputed by UpdateMetrics whenever the font changes; 150 only holds until the
        /// constructor's first measurement.
        /// </summary>
        private int cellWidth = 150;      // value-cell width measured from the longest phone number
        /// <summary>
        /// Only used as the row count when the control has no height yet.
        /// </summary>
        private readonly int minimumRows;
        private int displayRows;
        /// <summary>
        /// Set while OnScroll writes a snapped position back, so the scroll event that write may
        /// raise is ignored.
        /// </summary>
        private bool snappingScroll;

        public PhoneGrid(int rows)
        {
            minimumRows = Math.Max(1, rows);
            displayRows = minimumRows;
            Dock = DockStyle.Fill;
            AutoScroll = true;
            // There is no vertical scrolling; rows that do not fit are handled by UpdateRows
            // reducing displayRows instead.
            VerticalScroll.Enabled = false;
            VerticalScroll.Visible = false;
            BackColor = Theme.Surface;
            ForeColor = Theme.Text;
            Font = Theme.Mono(10.5f);
            AccessibleRole = AccessibleRole.Table;
            AccessibleName = "号码横向矩阵";
            AccessibleDescription = "号码自上而下排列，放满后向右扩展；使用底部横向滚动条浏览。";
            TabStop = true;
            // Every pixel is painted in OnPaint into a double buffer, so background erasing is
            // skipped.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Must run after Font is set so cellWidth matches the monospace font before the first
            // layout.
            UpdateMetrics();
        }

        public int DisplayRows { get { return displayRows; } }

        /// <summary>Fixed height of every number row; never depends on measured text height.</summary>
        public int RowHeight { get { return FixedRowHeight; } }
        public int CellWidth { get { return cellWidth; } }
        public int Count { get { return items.Count; } }

        /// <summary>Read-only live view of the items (avoids copying when only counting).</summary>
        internal IList<string> ItemsView { get { return items; } }
        internal List<string> ItemsList { get { return items; } }

        public int PhoneColumnCount
        {
            // Ceiling division; for example, 25 items in 10 rows give (25 + 9) / 10 = 3 columns,
            // the last one holding 5 items.
            get { return items.Count == 0 ? 0 : (items.Count + displayRows - 1) / displayRows; }
        }

        /// <summary>
        /// Returns a copy, so callers can change it without affecting the grid.
        /// </summary>
        public List<string> GetItems()
        {
            return new List<string>(items);
        }

        public void SetItems(IEnumerable<string> values)
        {
            // Copies the sequence; a null value clears the grid.
            items = values == null ? new List<string>() : values.ToList();
            ResetAfterItemsChanged();
        }

        /// <summary>Installs a list without copying it. The caller transfers ownership.</summary>
        internal void SetItemsOwned(List<string> values)
        {
            items = values ?? new List<string>();
            ResetAfterItemsChanged();
        }

        /// <summary>
        /// For callers that changed the list from ItemsList in place: it runs the same reset as a
        /// replacement, dropping any selection indexes that may no longer match.
        /// </summary>
        internal void NotifyItemsMutated()
        {
            ResetAfterItemsChanged();
        }

        /// <summary>
        /// Clears selection, hover and drag, puts the caret on item 0 (or -1 when empty) and
        /// scrolls back to the first column before raising events.
        /// </summary>
        private void ResetAfterItemsChanged()
        {
            ClearSelectionState();
            currentIndex = items.Count == 0 ? -1 : 0;
            anchorIndex = -1;
            hoverIndex = -1;
            dragging = false;
            AutoScrollPosition = Point.Empty;
            UpdateScrollArea();
            Invalidate();
            if (ItemsChanged != null) ItemsChanged(this, EventArgs.Empty);
            // Raised after ItemsChanged even if nothing had been selected, so listeners can
            // refresh any counts.
            RaiseSelectionChanged();
        }

        public void ClearItems()
        {
            SetItems(new string[0]);
        }

        /// <summary>
        /// Hands out the current direction and flips it without sorting, for callers that sort the
        /// items themselves.
        /// </summary>
        public bool ConsumeNextSortAscending()
        {
            bool value = nextSortAscending;
            nextSortAscending = !nextSortAscending;
            return value;
        }

        /// <summary>
        /// Uses an ordinal sort, so strings compare by character code; for example "+86..." sorts
        /// before "1...". Returns the label of the direction that was just applied.
        /// </summary>
        public string ToggleSort()
        {
            bool ascending = nextSortAscending;
            items = ascending
                ? items.OrderBy(x => x, StringComparer.Ordinal).ToList()
                : items.OrderByDescending(x => x, StringComparer.Ordinal).ToList();
            nextSortAscending = !nextSortAscending;
            ResetAfterItemsChanged();
            return ascending ? "升序" : "降序";
        }

        // ---- selection (index-based selection set) ----
        private void ClearSelectionState()
        {
            selected.Clear();
            allSelected = false;
            rangeLow = -1;
            rangeHigh = -1;
        }

        /// <summary>
        /// The base selection: everything when allSelected, otherwise the inclusive range, if one
        /// is set.
        /// </summary>
        private bool InBase(int index)
        {
            return allSelected || (rangeLow >= 0 && index >= rangeLow && index <= rangeHigh);
        }

        /// <summary>
        /// XOR with the toggle set: Ctrl-clicking inside a range or after Select All deselects that
        /// item, and clicking outside the base adds it.
        /// </summary>
        private bool IsSelected(int index)
        {
            bool baseHit = InBase(index);
            return baseHit != selected.Contains(index);
        }

        private void RaiseSelectionChanged()
        {
            if (SelectionChanged != null) SelectionChanged(this, EventArgs.Empty);
        }

        public int SelectedCount
        {
            get
            {
                int total = items.Count;
                if (total == 0) return 0;
                // Base count first; the range is clamped to the list. For example, range 3..7
                // gives 5; toggles {5, 9} then give 5 - 1 + 1 = 5.
                long count = allSelected ? total
                           : (rangeLow >= 0 ? Math.Max(0, Math.Min(rangeHigh, total - 1) - rangeLow + 1) : 0);
                // Toggles outside the list are skipped; a toggle inside the base removes one, and
                // any other toggle adds one.
                foreach (int index in selected)
                {
                    if (index < 0 || index >= total) continue;
                    if (InBase(index)) count--; else count++;
                }
                return (int)Math.Max(0L, count);
            }
        }

        /// <summary>
        /// Builds the selected indexes in ascending order, which TakeSelected's single merge pass
        /// depends on.
        /// </summary>
        private List<int> SelectedIndices()
        {
            int total = items.Count;
            var set = new List<int>();
            if (total == 0) return set;
            if (allSelected)
            {
                for (int i = 0; i < total; i++)
                    if (!selected.Contains(i)) set.Add(i);
                return set;
            }
            // Toggled indexes outside the base are extra selections, sorted so that those below
            // the range can be emitted before it and the rest after it.
            var extra = selected.Where(x => x >= 0 && x < total && !InBase(x)).ToList();
            extra.Sort();
            int p = 0;
            while (p < extra.Count && extra[p] < rangeLow) set.Add(extra[p++]);
            // Range members are emitted unless a toggle removed them.
            if (rangeLow >= 0)
            {
                int hi = Math.Min(rangeHigh, total - 1);
                for (int i = rangeLow; i <= hi; i++) if (!selected.Contains(i)) set.Add(i);
            }
            while (p < extra.Count) set.Add(extra[p++]);
            return set;
        }

        /// <summary>
        /// Items come back in list order, not in the order they were clicked.
        /// </summary>
        public List<string> GetSelected()
        {
            var indices = SelectedIndices();
            var result = new List<string>(indices.Count);
            foreach (int i in indices) result.Add(items[i]);
            return result;
        }

        /// <summary>Selection when non-empty, otherwise the whole set.</summary>
        public List<string> SelectedOrAll()
        {
            var sel = GetSelected();
            return sel.Count > 0 ? sel : GetItems();
        }

        /// <summary>
        /// Marks everything through the allSelected flag instead of adding every index; an empty
        /// list stays unselected.
        /// </summary>
        public void SelectAll()
        {
            ClearSelectionState();
            allSelected = items.Count > 0;
            currentIndex = items.Count == 0 ? -1 : Math.Max(0, currentIndex);
            Invalidate();
            RaiseSelectionChanged();
        }

        public void ClearSelection()
        {
            ClearSelectionState();
            Invalidate();
            RaiseSelectionChanged();
        }

        /// <summary>Select every item matching <paramref name="match"/> and scroll it into view.</summary>
        public int SelectWhere(Predicate<string> match)
        {
            // The base is empty after the clear, so each match is added straight to the toggle set
            // and selected.Count is the number of matches.
            ClearSelectionState();
            int first = -1;
            for (int i = 0; i < items.Count; i++)
            {
                if (!match(items[i])) continue;
                selected.Add(i);
                if (first < 0) first = i;
            }
            if (first >= 0)
            {
                currentIndex = first;
                anchorIndex = first;
                EnsureCurrentVisible();
            }
            Invalidate();
            RaiseSelectionChanged();
            return selected.Count;
        }

        /// <summary>Remove and return the selection (used by 提取选中).</summary>
        public List<string> TakeSelected()
        {
            // Splits the list in one pass by walking the sorted indexes with pointer p beside i.
            var indices = SelectedIndices();
            var picked = new List<string>(indices.Count);
            if (indices.Count == 0) return picked;
            var remaining = new List<string>(Math.Max(0, items.Count - indices.Count));
            int p = 0;
            for (int i = 0; i < items.Count; i++)
            {
                if (p < indices.Count && indices[p] == i) { picked.Add(items[i]); p++; }
                else remaining.Add(items[i]);
            }
            // 视口号段不变：从第一个被抽走的位置所在列开始
            int firstColumn = displayRows <= 0 ? 0 : indices[0] / displayRows;
            // This reset moves the caret to 0 and the scroll to the first column, so the next
            // lines restore the view.
            SetItemsOwned(remaining);
            if (remaining.Count > 0)
            {
                // Puts the caret at the top of the column that held the first removed item. For
                // example, with the first removed index 23 and 10 rows, it goes to column 2, index
                // 20, clamped to the new last item.
                currentIndex = Math.Min(remaining.Count - 1, firstColumn * displayRows);
                EnsureCurrentVisible();
                Invalidate();
            }
            return picked;
        }

        public string CurrentItem
        {
            get { return currentIndex >= 0 && currentIndex < items.Count ? items[currentIndex] : null; }
        }

        // ---- rendering (custom row painting, no flicker) ----
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.SurfaceAlt);
            // AutoScrollPosition.X is zero or negative, so it is negated to get the scrolled pixel
            // offset.
            int scrollX = -AutoScrollPosition.X;
            int totalHeight = displayRows * FixedRowHeight;
            int firstColumn = Math.Max(0, scrollX / cellWidth);
            // Integer division counts a partly visible right-hand column, so it is painted too; it
            // is clamped to the last column that exists.
            int lastColumn = Math.Min(PhoneColumnCount - 1, (scrollX + ClientSize.Width) / cellWidth);

            using (var selectedInactiveBrush = new SolidBrush(Color.FromArgb(214, 229, 255)))
            using (var hoverBrush = new SolidBrush(Theme.AccentSoft))
            using (var subtleGridPen = new Pen(Color.FromArgb(240, 243, 248)))
            using (var focusPen = new Pen(Theme.Accent, 1f))
            {
                for (int column = firstColumn; column <= lastColumn; column++)
                {
                    int left = column * cellWidth - scrollX;
                    // Draws a separator at each column's left edge, except when the first visible
                    // column starts at x = 0, where the frame already lies.
                    if (column > firstColumn || left > 0)
                        g.DrawLine(subtleGridPen, left, 0, left, totalHeight - 1);

                    for (int row = 0; row < displayRows; row++)
                    {
                        int index = column * displayRows + row; // vertical flow: IDs are natural rows
                        // Only the last column can be short, so the row loop stops at the end of
                        // the list.
                        if (index >= items.Count) break;

                        var cell = new Rectangle(left, row * FixedRowHeight, cellWidth, FixedRowHeight);
                        bool rowSelected = IsSelected(index);
                        // A selected fill takes precedence over hover. The caret's outline is
                        // drawn on top only while the control has focus.
                        if (rowSelected || index == hoverIndex)
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            using (var highlightPath = Theme.RoundedRect(new RectangleF(
                                cell.Left + 4.5f, cell.Top + 3.5f, cell.Width - 9f, cell.Height - 7f), 5f))
                            {
                                g.FillPath(rowSelected ? selectedInactiveBrush : hoverBrush, highlightPath);
                                if (Focused && index == currentIndex)
                                    g.DrawPath(focusPen, highlightPath);
                            }
                            g.SmoothingMode = SmoothingMode.None;
                        }
                        else if (Focused && index == currentIndex)
                        {
                            g.SmoothingMode = SmoothingMode.AntiAlias;
                            using (var activePath = Theme.RoundedRect(new RectangleF(
                                cell.Left + 4.5f, cell.Top + 3.5f, cell.Width - 9f, cell.Height - 7f), 5f))
                                g.DrawPath(focusPen, activePath);
                            g.SmoothingMode = SmoothingMode.None;
                        }

                        // Text starts CellPadding in from the left and is vertically centred in
                        // the fixed row; NoPrefix keeps '&' characters literal.
                        TextRenderer.DrawText(g, items[index] ?? "", Font,
                            new Rectangle(cell.Left + CellPadding, cell.Top, cell.Width - CellPadding, cell.Height),
                            ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                }
            }

            using (var frame = new Pen(Theme.Border))
                g.DrawRectangle(frame, 0, 0, Math.Max(0, ClientSize.Width - 1), Math.Max(0, ClientSize.Height - 1));
        }

        private int HitTest(int x, int y)
        {
            // Points below the last row, or outside the client area, hit nothing.
            if (x < 0 || x >= ClientSize.Width || y < 0 || y >= displayRows * FixedRowHeight) return -1;
            // Adds the scrolled offset back. For example, x = 40 with the view scrolled 300px and
            // cellWidth 150 gives column (40 + 300) / 150 = 2.
            int column = (x - AutoScrollPosition.X) / cellWidth;
            int row = y / FixedRowHeight;
            // Computed in long so a large column times the row count cannot overflow before the
            // range check.
            long index = (long)column * displayRows + row;
            return index >= 0 && index < items.Count ? (int)index : -1;
        }

        // ---- input ----
        private void SelectRange(int from, int to)
        {
            // A range replaces every earlier toggle and Select All. The anchor itself is kept, so
            // repeated Shift-clicks pivot around the same item.
            ClearSelectionState();
            rangeLow = Math.Min(from, to);
            rangeHigh = Math.Max(from, to);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            int hit = HitTest(e.X, e.Y);
            if (hit < 0) return;

            if (e.Button == MouseButtons.Right)
            {
                // A right-click on an unselected item selects only that item; a right-click inside
                // the selection leaves it as it is.
                if (!IsSelected(hit))           // preserve existing selection
                {
                    ClearSelectionState();
                    selected.Add(hit);
                    anchorIndex = hit;
                    currentIndex = hit;
                    Invalidate();
                    RaiseSelectionChanged();
                }
                return;
            }

            if (e.Button != MouseButtons.Left) return;
            bool ctrl = (ModifierKeys & Keys.Control) == Keys.Control;
            bool shift = (ModifierKeys & Keys.Shift) == Keys.Shift;
            currentIndex = hit;
            // Shift extends only from a valid anchor; otherwise it falls through to Ctrl or plain
            // click handling.
            if (shift && anchorIndex >= 0 && anchorIndex < items.Count)
            {
                SelectRange(anchorIndex, hit);                          // consecutive range
            }
            else if (ctrl)
            {
                // HashSet.Add returns false when the index is already present, so this toggles it.
                if (!selected.Add(hit)) selected.Remove(hit);           // toggle (noncontiguous)
                anchorIndex = hit;
            }
            else
            {
                ClearSelectionState();
                selected.Add(hit);                                      // plain: single start
                anchorIndex = hit;
                // Only a plain click starts a drag; OnMouseMove turns later moves into a range
                // from this anchor.
                dragging = true;
            }
            Invalidate();
            RaiseSelectionChanged();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = HitTest(e.X, e.Y);
            // While dragging, hover tracking pauses and the event is consumed even when the
            // pointer is off every item.
            if (dragging && e.Button == MouseButtons.Left)
            {
                if (hit >= 0 && hit != currentIndex && anchorIndex >= 0)
                {
                    currentIndex = hit;
                    // Moving back onto the anchor collapses the selection to that single item
                    // instead of a one-item range.
                    if (hit == anchorIndex)
                    {
                        ClearSelectionState();
                        selected.Add(hit);
                    }
                    else
                    {
                        SelectRange(anchorIndex, hit);
                    }
                    Invalidate();
                    RaiseSelectionChanged();
                }
                return;
            }
            // Repaints only when the hovered index changes, so hovering within one cell does not
            // trigger painting.
            if (hit != hoverIndex)
            {
                hoverIndex = hit;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            dragging = false;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hoverIndex != -1) { hoverIndex = -1; Invalidate(); }
        }

        // Let Left/Right/Up/Down keys reach OnKeyDown instead of navigating focus.
        protected override bool IsInputKey(Keys keyData)
        {
            // Ctrl+A, C and V and the navigation and editing keys are claimed here so that
            // OnKeyDown receives them.
            Keys key = keyData & Keys.KeyCode;
            if ((keyData & Keys.Control) == Keys.Control
                && (key == Keys.A || key == Keys.C || key == Keys.V))
                return true;
            if (key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down
                || key == Keys.Home || key == Keys.End || key == Keys.Prior || key == Keys.Next
                || key == Keys.Space || key == Keys.Delete || key == Keys.Escape)
                return true;
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                SelectAll();
                e.Handled = true;
            }
            else if (e.Control && e.KeyCode == Keys.C)
            {
                try
                {
                    // Copies the selection, or every item when nothing is selected, one per line;
                    // clipboard failures are logged instead of thrown.
                    var copy = SelectedOrAll();
                    if (copy.Count > 0)
                        Clipboard.SetText(string.Join(Environment.NewLine, copy.ToArray()));
                }
                catch (Exception ex)
                {
                    AppLog.Error("号码网格复制失败", ex);
                }
                e.Handled = true;
            }
            else if (e.Control && e.KeyCode == Keys.V)
            {
                if (PasteRequested != null) PasteRequested(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Delete)
            {
                if (DeleteRequested != null) DeleteRequested(this, EventArgs.Empty);
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                ClearSelection();
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Space && currentIndex >= 0)
            {
                // Space toggles the caret item, keeping the rest of the selection.
                if (!selected.Add(currentIndex)) selected.Remove(currentIndex);
                Invalidate();
                RaiseSelectionChanged();
                e.Handled = true;
            }
            else if (MoveCurrent(e.KeyCode, e.Control, e.Shift))
                e.Handled = true;
            // Runs for every key, handled or not, so KeyDown handlers attached from outside still
            // fire.
            base.OnKeyDown(e);
        }

        protected override void OnScroll(ScrollEventArgs se)
        {
            base.OnScroll(se);
            // Ignores the scroll event raised by this method's own snapped write.
            if (snappingScroll) return;
            if (se.ScrollOrientation == ScrollOrientation.VerticalScroll)
            {
                // Any vertical scroll is pushed back to y = 0 at the current x.
                AutoScrollPosition = new Point(-AutoScrollPosition.X, 0);
            }
            else
            {
                // Snap horizontal scrolling to whole number columns, never beyond the final column.
                int maxX = MaxHorizontalOffset();
                // Rounds to the nearest column and clamps to MaxHorizontalOffset. For example, an
                // offset of 220 with cellWidth 150 gives round(1.47) = 1, so 150.
                int snapped = Math.Max(0, Math.Min(maxX,
                    ((int)Math.Round(-AutoScrollPosition.X / (double)cellWidth)) * cellWidth));
                if (snapped != -AutoScrollPosition.X)
                {
                    snappingScroll = true;
                    AutoScrollPosition = new Point(snapped, 0);
                    snappingScroll = false;
                }
            }
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Wheel up (positive Delta) scrolls left.
            int direction = e.Delta > 0 ? -1 : 1;
            // Shift+wheel moves a page of fully visible columns; a plain notch moves two columns.
            int columnsPerNotch = (ModifierKeys & Keys.Shift) == Keys.Shift
                ? Math.Max(1, FullColumnViewportWidth() / cellWidth)
                : 2;
            int x = Math.Max(0, Math.Min(MaxHorizontalOffset(),
                -AutoScrollPosition.X + direction * columnsPerNotch * cellWidth));
            AutoScrollPosition = new Point(x, 0);
            // The content moved under a pointer that stayed still, so hover is recomputed at the
            // same point.
            hoverIndex = HitTest(e.X, e.Y);
            Invalidate();
        }

        // Keep rows the same height while changing how many rows fit at once as the window grows/shrinks.
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            UpdateRows();
            UpdateScrollArea();
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            Invalidate();
        }

        /// <summary>
        /// Left empty because OnPaint clears the whole surface itself.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent) { }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            UpdateMetrics();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // A pending hover or drag is dropped whenever the enabled state changes.
            hoverIndex = -1;
            dragging = false;
            Invalidate();
        }

        private void UpdateMetrics()
        {
            if (Font == null) return;
            var proposed = new Size(int.MaxValue, int.MaxValue);
            // Measures a fixed sample digit string once; with a monospace font this gives the
            // width of one number of that length.
            int textWidth = TextRenderer.MeasureText("88888888888", Font, proposed,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // Adds padding on both sides plus a 6px margin, with at least 60px. For example, text
            // 100px wide gives 28 + 100 + 6 = 134.
            cellWidth = Math.Max(60, CellPadding * 2 + textWidth + 6);
            UpdateScrollArea();
            Invalidate();
        }

        private void UpdateRows()
        {
            // Leaves room for the horizontal scroll bar and the 2px frame before counting rows.
            int available = Height - SystemInformation.HorizontalScrollBarHeight - 2;
            int visible = Math.Max(1, available / FixedRowHeight);
            // Before the first layout Height is 0, which would give 1 row, so the requested row
            // count is used instead.
            if (Height <= 0) visible = minimumRows;
            // Row height remains fixed. Expanding the window only changes how many rows fit.
            if (visible == displayRows) return;
            // Saves the first visible item so the same numbers stay in view after the rows change.
            // For example, column 2 with 10 rows gives index 20, and with 12 rows index 20 is in
            // column 1, so x = 150.
            int firstVisibleIndex = Math.Max(0, -AutoScrollPosition.X / Math.Max(1, cellWidth)) * displayRows;
            displayRows = visible;
            UpdateScrollArea();
            // Scroll limits depend on the new column count, so UpdateScrollArea must run before
            // this clamp.
            int x = Math.Max(0, Math.Min(MaxHorizontalOffset(),
                firstVisibleIndex / displayRows * cellWidth));
            AutoScrollPosition = new Point(x, 0);
            Invalidate();
        }

        private int FullColumnViewportWidth()
        {
            // At least one column is counted even when the window is narrower than a cell.
            int fullColumns = Math.Max(1, ClientSize.Width / Math.Max(1, cellWidth));
            return fullColumns * cellWidth;
        }

        private int MaxHorizontalOffset()
        {
            // Lets the last column sit at the right edge of the fully visible area. For example, 5
            // columns of 150 in a 400px view (2 full columns = 300) give 750 - 300 = 450.
            return Math.Max(0, PhoneColumnCount * cellWidth - FullColumnViewportWidth());
        }

        private void UpdateScrollArea()
        {
            // Adds the partial-column leftover so the scroll bar can reach MaxHorizontalOffset. In
            // the example above, 750 + 100 = 850 wide, minus the 400px client width, is 450.
            int remainder = Math.Max(0, ClientSize.Width - FullColumnViewportWidth());
            long width = (long)PhoneColumnCount * cellWidth + remainder;
            // Clamped below int.MaxValue, since the width is computed in long for huge lists.
            AutoScrollMinSize = new Size((int)Math.Max(0L, Math.Min(int.MaxValue - 1L, width)), 0);
            VerticalScroll.Enabled = false;
            VerticalScroll.Visible = false;
        }

        private bool MoveCurrent(Keys key, bool control, bool shift)
        {
            // Returns false for keys it does not handle, so OnKeyDown leaves them unhandled.
            if (items.Count == 0) return false;
            if (currentIndex < 0) currentIndex = 0;
            // Up and Down stay within a column: at row 0 or the last row the target does not
            // change, but the key still counts as handled.
            int row = currentIndex % displayRows;
            // Page Up and Page Down move one screen of fully visible columns. For example, 3
            // columns of 10 rows is 30 items.
            int fullColumns = Math.Max(1, FullColumnViewportWidth() / cellWidth);
            long target = currentIndex;
            // Left and Right move one whole column; moves past either end are clamped to the first
            // or last item.
            if (key == Keys.Left) target -= displayRows;
            else if (key == Keys.Right) target += displayRows;
            else if (key == Keys.Up && row > 0) target -= 1;
            else if (key == Keys.Down && row < displayRows - 1) target += 1;
            else if (key == Keys.Prior) target -= (long)fullColumns * displayRows;
            else if (key == Keys.Next) target += (long)fullColumns * displayRows;
            else if (key == Keys.Home) target = 0;
            else if (key == Keys.End) target = items.Count - 1;
            else return false;

            // The clamp happens after the target is computed in long, so a large page step cannot
            // overflow.
            currentIndex = (int)Math.Max(0L, Math.Min(items.Count - 1L, target));
            // Without Shift or Ctrl the selection becomes the caret item and the anchor moves.
            // With Ctrl only the caret moves, leaving the selection alone.
            if (shift && anchorIndex >= 0 && anchorIndex < items.Count)
            {
                // Shift motion adjusts a consecutive range from its anchor.
                SelectRange(anchorIndex, currentIndex);
                RaiseSelectionChanged();
            }
            else if (!control)
            {
                ClearSelectionState();
                selected.Add(currentIndex);
                anchorIndex = currentIndex;
                RaiseSelectionChanged();
            }
            EnsureCurrentVisible();
            Invalidate();
            return true;
        }

        private void EnsureCurrentVisible()
        {
            // Scrolls only as far as needed: left to the caret's column if it is off to the left,
            // or just far enough to bring it fully inside the full-column area on the right.
            if (currentIndex < 0) return;
            int viewX = -AutoScrollPosition.X;
            // The caret's column times the cell width gives the column's left edge in content
            // pixels.
            int x = currentIndex / displayRows * cellWidth;
            int viewportWidth = FullColumnViewportWidth();
            if (x < viewX) AutoScrollPosition = new Point(x, 0);
            else if (x + cellWidth > viewX + viewportWidth)
                AutoScrollPosition = new Point(Math.Min(MaxHorizontalOffset(), x + cellWidth - viewportWidth), 0);
        }
    }
}
