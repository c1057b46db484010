/*
 * Builds a filter panel that narrows segment database records by carrier category, a numeric
 * prefix and chosen areas, plus the two custom-painted controls it uses. ScopeFilter lays out a
 * one-column table holding captions, a wrapping row of ChipCheck toggles, a digits-only InputBox,
 * a search box that drives an AreaList, and select-all and clear buttons. Carrier toggles, prefix
 * edits and area selection changes raise Changed, after which callers run Match to get the
 * filtered records. ChipCheck draws a pill-shaped checkbox, and InputBox wraps a borderless
 * TextBox in a rounded frame. Both call Glass.PaintBehind in place of painting a background.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NumCube
{
    // ───────── 筛选面板 ─────────
    internal sealed class ScopeFilter
    {
        public readonly GlassTable Root;
        /// <summary>
        /// Up to seven digits, which Match tests as the start of each record's Segment.
        /// </summary>
        public readonly InputBox Prefix = new InputBox { DigitsOnly = true, MaxLength = 7 };
        public readonly AreaList Areas;
        /// <summary>
        /// Chip captions double as filter values: Match compares them with
        /// NumberGenerator.CarrierCategory results, so a caption that differs from those strings
        /// would never match any record.
        /// </summary>
        private readonly ChipCheck[] carriers;
        private readonly SegmentDatabase db;
        /// <summary>
        /// Search typing only sets Areas.Query and raises nothing here directly; Changed comes from
        /// chips, the prefix box and Areas.SelectionChanged.
        /// </summary>
        public event EventHandler Changed;

        public ScopeFilter(SegmentDatabase database, string prefixCaption, string prefixPlaceholder)
        {
            db = database;
            Root = DialogKit.Table(1, 8);
            Root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Rows go caption, chips, caption, prefix, caption, search, area bar, and the eighth
            // row takes the rest for the list. The 86 chip row fits two wrapped chip lines: 34
            // height plus 8 bottom margin is 42, and two lines are 84.
            int[] fixedHeights = { DialogKit.S(26), DialogKit.S(86), DialogKit.S(28), DialogKit.S(42), DialogKit.S(34), DialogKit.S(42), DialogKit.S(42) };
            foreach (int height in fixedHeights)
            {
                Root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            }
            Root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            GlassFlow line = DialogKit.Flow();
            line.WrapContents = true;
            carriers = new[]
            {
                new ChipCheck("中国移动", true), new ChipCheck("中国联通", true),
                new ChipCheck("中国电信", true), new ChipCheck("虚拟运营商", true)
            };
            foreach (ChipCheck chip in carriers)
            {
                line.Controls.Add(chip);
                chip.CheckedChanged += delegate { Raise(); };
            }
            Prefix.Placeholder = prefixPlaceholder;
            Prefix.Dock = DockStyle.Fill;
            // InputBox raises TextChanged only after stripping non-digits, so Changed never
            // reports half-filtered text.
            Prefix.TextChanged += delegate { Raise(); };

            Areas = new AreaList(db) { Dock = DockStyle.Fill, Font = Theme.Ui(9.5f) };
            InputBox search = new InputBox { Placeholder = "搜索省份或城市", Dock = DockStyle.Fill };
            search.TextChanged += delegate { Areas.Query = search.Text; };
            GlassTable areaBar = DialogKit.Table(3, 1);
            areaBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            areaBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            areaBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            areaBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            SoftButton all = DialogKit.Button("全选", SoftButtonKind.Normal);
            SoftButton none = DialogKit.Button("清空", SoftButtonKind.Normal);
            all.Margin = new Padding(0, DialogKit.S(4), DialogKit.S(6), 0);
            none.Margin = new Padding(0, DialogKit.S(4), DialogKit.S(6), 0);
            Label areaInfo = DialogKit.Line("未选择", Theme.TextMuted, ContentAlignment.MiddleRight);
            areaBar.Controls.Add(all, 0, 0);
            areaBar.Controls.Add(none, 1, 0);
            areaBar.Controls.Add(areaInfo, 2, 0);
            all.Click += delegate { Areas.SelectAll(); };
            none.Click += delegate { Areas.ClearSelection(); };
            Areas.SelectionChanged += delegate
            {
                // N0 adds group separators in the current culture, e.g. 1234 selected cities shows
                // as 1,234 in many cultures.
                areaInfo.Text = Areas.Selected.Count == 0 ? "未选择" : "已选 " + Areas.Selected.Count.ToString("N0") + " 个城市";
                Raise();
            };

            Root.Controls.Add(DialogKit.FieldLabel("运营商"), 0, 0);
            Root.Controls.Add(line, 0, 1);
            Root.Controls.Add(DialogKit.FieldLabel(prefixCaption), 0, 2);
            Root.Controls.Add(Prefix, 0, 3);
            Root.Controls.Add(DialogKit.FieldLabel("地区（不选＝全国）"), 0, 4);
            Root.Controls.Add(search, 0, 5);
            Root.Controls.Add(areaBar, 0, 6);
            Root.Controls.Add(Areas, 0, 7);
        }

        private void Raise() { if (Changed != null) Changed(this, EventArgs.Empty); }

        /// <summary>
        /// True when at least one chip is checked; when false, Match returns an empty list.
        /// </summary>
        public bool AnyCarrier { get { foreach (ChipCheck chip in carriers) if (chip.Checked) return true; return false; } }

        /// <summary>
        /// Builds a new list in db.Records order. No checked carrier means no results without
        /// scanning, no selected area means every area, and a blank prefix means any segment.
        /// </summary>
        public List<SegmentRecord> Match()
        {
            HashSet<string> picks = new HashSet<string>(StringComparer.Ordinal);
            foreach (ChipCheck chip in carriers) if (chip.Checked) picks.Add(chip.Text);
            List<SegmentRecord> result = new List<SegmentRecord>();
            if (picks.Count == 0) return result;
            HashSet<string> areas = Areas.Selected;
            string prefix = Prefix.Text.Trim();
            foreach (SegmentRecord r in db.Records)
            {
                // A record passes the area test only if the key built from its province and city
                // is in the selection set.
                if (areas.Count > 0 && !areas.Contains(AreaCriteria.Key(r.Province, r.City))) continue;
                if (!picks.Contains(NumberGenerator.CarrierCategory(r.Carrier))) continue;
                // Ordinal prefix test: with prefix 139, segment 1390571 passes and 1380571 does
                // not.
                if (prefix.Length > 0 && !r.Segment.StartsWith(prefix, StringComparison.Ordinal)) continue;
                result.Add(r);
            }
            return result;
        }
    }

    // ───────── 复选胶囊（纯绘制） ─────────
    internal sealed class ChipCheck : Control
    {
        private bool isChecked;
        private bool hover;
        public event EventHandler CheckedChanged;

        public ChipCheck(string text, bool value = false)
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
            // Font is set before Text, so the size fitted on the text change is measured with the
            // bold font.
            Font = Theme.UiBold(9.5f);
            Cursor = Cursors.Hand;
            TabStop = true;
            isChecked = value;
            Margin = new Padding(0, 0, DialogKit.S(8), DialogKit.S(8));
            Text = text;
            FitToText();
        }

        public bool Checked
        {
            get { return isChecked; }
            // Assigning the same value does nothing, so CheckedChanged fires only on a real
            // change, including one set from code.
            set { if (isChecked == value) return; isChecked = value; Invalidate(); if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty); }
        }

        private void FitToText()
        {
            Size measured = TextRenderer.MeasureText(Text ?? "", Font, new Size(int.MaxValue, 100), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // The label starts at S(34), after the box drawn at S(12) with width S(15). OnPaint's
            // label rectangle is Width minus S(40), which comes to the measured width plus about
            // S(6).
            Size = new Size(measured.Width + DialogKit.S(46), DialogKit.S(34));
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); FitToText(); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        /// <summary>
        /// Takes focus first so Space can toggle the chip afterwards.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); Focus(); Checked = !Checked; }
        protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); if (e.KeyCode == Keys.Space) { Checked = !Checked; e.Handled = true; } }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        /// <summary>
        /// The backdrop comes from what lies behind the control, so a move needs a repaint.
        /// </summary>
        protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); Invalidate(); }
        /// <summary>
        /// Left empty because OnPaint draws the backdrop itself through Glass.PaintBehind.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent) { }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Glass.PaintBehind(this, g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The half-pixel offset puts the 1px outline on pixel centres, and a radius of half
            // the height makes both ends fully round.
            RectangleF body = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            using (GraphicsPath path = Theme.RoundedRect(body, body.Height / 2f))
            {
                // The checked colour wins over hover, and hover over the plain surface.
                using (SolidBrush fill = new SolidBrush(isChecked ? Theme.AccentSoft : (hover ? Theme.AccentTint : Theme.Surface)))
                    g.FillPath(fill, path);
                using (Pen line = new Pen(isChecked ? Theme.Accent : (hover ? Color.FromArgb(180, 201, 236) : Theme.BorderStrong), 1f))
                    g.DrawPath(line, path);
            }
            // 勾选框
            int size = DialogKit.S(15);
            // Centred vertically: at 100% scale the height is 34 and the box 15, so the top is (34
            // − 15) / 2 = 9.5.
            RectangleF box = new RectangleF(DialogKit.S(12), (Height - size) / 2f, size, size);
            using (GraphicsPath boxPath = Theme.RoundedRect(box, 3.5f))
            {
                using (SolidBrush fill = new SolidBrush(isChecked ? Theme.Accent : Theme.Surface))
                    g.FillPath(fill, boxPath);
                using (Pen line = new Pen(isChecked ? Theme.Accent : Color.FromArgb(160, 172, 194), 1.2f))
                    g.DrawPath(line, boxPath);
            }
            if (isChecked)
            {
                // Stroke is size/8 but never below 1.6, e.g. 15/8 = 1.875.
                using (Pen mark = new Pen(Color.White, Math.Max(1.6f, size / 8f)))
                {
                    mark.StartCap = LineCap.Round; mark.EndCap = LineCap.Round; mark.LineJoin = LineJoin.Round;
                    // The tick's three points are fractions of the box size, so it scales with
                    // DPI.
                    g.DrawLines(mark, new[] { new PointF(box.X + size * 0.22f, box.Y + size * 0.52f), new PointF(box.X + size * 0.43f, box.Y + size * 0.72f), new PointF(box.X + size * 0.78f, box.Y + size * 0.3f) });
                }
            }
            TextRenderer.DrawText(g, Text, Font, new Rectangle(DialogKit.S(34), 0, Width - DialogKit.S(40), Height), isChecked ? Theme.Accent : Theme.Text2, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    // ───────── 单行输入框（纯白底 + 圆角边） ─────────
    internal sealed class InputBox : Control
    {
        public readonly TextBox Box = new TextBox
        {
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            ForeColor = Theme.Text
        };
        private bool digitsOnly;
        private string placeholder = "";

        public InputBox()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Font = Theme.Ui(10f);
            Box.Font = Font;
            Height = DialogKit.S(38);
            Margin = new Padding(0);
            Controls.Add(Box);
            // Focus changes repaint the frame, which swaps border colour and halo.
            Box.GotFocus += delegate { Invalidate(); };
            Box.LostFocus += delegate { Invalidate(); };
            // Placeholder text can only reach the native box once its handle exists, so it is
            // applied again on creation.
            Box.HandleCreated += delegate { ApplyPlaceholder(); };
            Box.KeyPress += delegate(object s, KeyPressEventArgs e)
            {
                // Blocks typed non-digits but lets control characters through, such as Backspace
                // and Ctrl+V. Pasted text is cleaned in TextChanged.
                if (digitsOnly && !char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true;
            };
            Box.TextChanged += delegate
            {
                // Catches paste, assigned text and Unicode digits that char.IsDigit let through.
                // Setting Box.Text re-enters this handler with clean text, which raises
                // OnTextChanged once; the outer call returns to avoid a second event.
                if (digitsOnly && Box.Text.Any(c => c < '0' || c > '9'))
                {
                    int cursor = Box.SelectionStart;
                    Box.Text = new string(Box.Text.Where(c => c >= '0' && c <= '9').ToArray());
                    // The caret goes back to its old index, clamped to the shorter text.
                    Box.SelectionStart = Math.Min(cursor, Box.Text.Length);
                    return;
                }
                OnTextChanged(EventArgs.Empty);
            };
        }

        /// <summary>
        /// Null is stored as an empty string.
        /// </summary>
        public override string Text { get { return Box.Text; } set { Box.Text = value ?? ""; } }
        /// <summary>
        /// Only affects later input; text already in the box is not refiltered when this is
        /// switched on.
        /// </summary>
        public bool DigitsOnly { get { return digitsOnly; } set { digitsOnly = value; } }
        public int MaxLength { get { return Box.MaxLength; } set { Box.MaxLength = value; } }
        public string Placeholder { get { return placeholder; } set { placeholder = value ?? ""; ApplyPlaceholder(); } }
        public HorizontalAlignment TextAlign { get { return Box.TextAlign; } set { Box.TextAlign = value; } }
        /// <summary>
        /// Parses as long, so out-of-int-range input clamps instead of failing, e.g. 99999999999
        /// with max 500 gives 500. Empty or non-numeric text returns fallback, which is not
        /// clamped.
        /// </summary>
        public int ReadInt(int fallback, int min, int max)
        {
            long value;
            if (!long.TryParse(Box.Text.Trim(), out value)) return fallback;
            return (int)Math.Max(min, Math.Min(max, value));
        }

        private void ApplyPlaceholder()
        {
            if (!Box.IsHandleCreated) return;
            // Any exception from the native call is ignored, leaving the box without a placeholder
            // but still usable.
            try { SendMessage(Box.Handle, 0x1501, new IntPtr(1), placeholder); } catch { }
        }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int inset = DialogKit.S(12);
            // Centres the TextBox vertically with S(12) side insets; the top stays at least 2 and
            // the width at least 10. For height 38 and preferred height 20, the top is 9.
            Box.SetBounds(inset, Math.Max(2, (Height - Box.PreferredHeight) / 2), Math.Max(10, Width - inset * 2), Box.PreferredHeight);
        }
        /// <summary>
        /// A click on the frame around the TextBox focuses the TextBox.
        /// </summary>
        protected override void OnClick(EventArgs e) { base.OnClick(e); Box.Focus(); }
        protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); Invalidate(); }
        protected override void OnPaintBackground(PaintEventArgs pevent) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Glass.PaintBehind(this, g);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // When focused, a soft halo fills the full bounds. The white body, inset by 2.5, then
            // leaves a thin ring of it visible.
            bool focused = Box.Focused;
            if (focused)
            {
                using (GraphicsPath halo = Theme.RoundedRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 10))
                using (SolidBrush b = new SolidBrush(Theme.AccentSoft)) g.FillPath(b, halo);
            }
            RectangleF body = new RectangleF(2.5f, 2.5f, Width - 5, Height - 5);
            using (GraphicsPath path = Theme.RoundedRect(body, 8))
            {
                using (SolidBrush fill = new SolidBrush(Color.White)) g.FillPath(fill, path);
                using (Pen line = new Pen(focused ? Theme.Accent : Theme.BorderStrong, 1f)) g.DrawPath(line, path);
            }
        }
    }
}
