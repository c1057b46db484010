/*
 * Builds the modal dialogs that collect filter, generation, export, comparison and settings
 * choices and hand them back to the caller as criteria objects, patterns or small integer codes.
 * Most filter dialogs keep one criteria object or pattern that every control edit rewrites, and
 * run it over the caller's sample to show a live match count through Preview. Carrier and area
 * counts run on BackgroundWorker threads; their completion callbacks update the still-open form
 * and are cancelled when it closes. The file comparison dialog reads two files on a worker, shows
 * the three result lists through virtual ListViews, and writes exports on a second worker.
 * BaseForm and DialogButton give every hand-laid dialog the same frame, font and button style.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;

namespace NumCube
{
    /// <summary>
    /// Each Show method builds a new form inside a using block, so the form and its child controls
    /// are disposed when the method returns. Every Show method except ShowFileComparison returns a
    /// value, and null, 0 or -1 means the user cancelled.
    /// </summary>
    internal static class FilterDialogs
    {
        /// <summary>
        /// One font instance shared by BaseForm, DialogButton and the bold title in ShowArea; it is
        /// static, so it lives for the whole process and is never disposed here.
        /// </summary>
        private static readonly Font UiFont = new Font("Microsoft YaHei UI", 9.5f);

        /// <summary>
        /// Returns an 11-character pattern where each position is a digit or '?', or null on
        /// cancel; MatchPosition is the matcher that reads it.
        /// </summary>
        public static string ShowPosition(IWin32Window owner, IList<string> sample)
        {
            using (Form f = BaseForm("按照号码数值", 610, 300))
            {
                // Four rows: the digit group (168 px), the preview line (34 px), a stretching
                // filler, and the button row (42 px) at the bottom.
                TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(14) };
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 168)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                GroupBox group = new GroupBox { Text = "移动符合下列条件的号码", Dock = DockStyle.Fill, Padding = new Padding(18, 16, 18, 10) };
                TableLayoutPanel inner = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
                inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                // One single-character box per position of an 11-digit mobile number; the index of
                // each box is its position in the pattern.
                TextBox[] digits = new TextBox[11];
                TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 11, RowCount = 1, Padding = new Padding(8, 4, 8, 4) };
                for (int i = 0; i < 11; i++) row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / 11));
                for (int i = 0; i < 11; i++)
                {
                    digits[i] = new TextBox { Dock = DockStyle.Fill, MaxLength = 1, TextAlign = HorizontalAlignment.Center, Margin = new Padding(4, 2, 4, 2) };
                    // The first position is fixed to "1" and read-only, so every pattern this
                    // dialog returns starts with '1'.
                    if (i == 0) { digits[i].Text = "1"; digits[i].ReadOnly = true; digits[i].BackColor = Color.WhiteSmoke; }
                    // Only digits and control keys such as Backspace get through; with MaxLength 1
                    // a box holds at most one digit.
                    digits[i].KeyPress += (s, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
                    row.Controls.Add(digits[i], i, 0);
                }
                Label hint = new Label { Text = "在需要控制的位置填写数字，空位代表任意值。\r\n示例：138?????888，可筛选 138 号段且尾号为 888 的号码。", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(70, 84, 103), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };
                inner.Controls.Add(row, 0, 0); inner.Controls.Add(hint, 0, 1);
                group.Controls.Add(inner);
                Label preview = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(35, 105, 210), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0) };
                Action update = () =>
                {
                    // Filled boxes give their digit and empty ones give '?': typing 3 and 8 into
                    // the second and third boxes yields "138????????".
                    string pattern = string.Concat(digits.Select(x => x.Text.Length == 1 ? x.Text : "?"));
                    // The preview counts, or estimates on large samples, how many sample numbers
                    // the current pattern matches.
                    preview.Text = Preview(sample, x => MatchPosition(x, pattern));
                };
                // Every box edit rebuilds the pattern and the preview, so the count always
                // reflects the boxes on screen.
                foreach (TextBox t in digits) t.TextChanged += (s, e) => update();
                // Runs once before showing, so the preview starts with the count for
                // "1??????????".
                update();
                FlowLayoutPanel buttonRow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
                // Button positions are passed as zero because the flow panel places them; with
                // RightToLeft flow the first added button, Cancel, sits rightmost.
                using (Button cancel = DialogButton("取消", DialogResult.Cancel, 0, 0)) using (Button ok = DialogButton("确定", DialogResult.OK, 0, 0))
                {
                    buttonRow.Controls.Add(cancel); buttonRow.Controls.Add(ok);
                    // The empty Panel takes the percent row so the buttons stay pinned to the
                    // bottom row.
                    panel.Controls.Add(group, 0, 0); panel.Controls.Add(preview, 0, 1); panel.Controls.Add(new Panel(), 0, 2); panel.Controls.Add(buttonRow, 0, 3);
                    f.Controls.Add(panel); f.AcceptButton = ok; f.CancelButton = cancel;
                    // On OK the pattern is rebuilt with the same rule the preview uses, so what
                    // was previewed is what is returned.
                    return f.ShowDialog(owner) == DialogResult.OK ? string.Concat(digits.Select(x => x.Text.Length == 1 ? x.Text : "?")) : null;
                }
            }
        }

        /// <summary>
        /// Returns the same CombinationCriteria instance that the live preview tests, filled from
        /// the checkboxes and inputs, or null on cancel.
        /// </summary>
        public static CombinationCriteria ShowCombination(IWin32Window owner, IList<string> sample)
        {
            using (Form f = BaseForm("按照组合特征", 610, 690))
            {
                // The only criteria object in the dialog; fill overwrites its fields on each
                // change and it is returned as-is on OK.
                CombinationCriteria c = new CombinationCriteria();
                // Fixed-size scrolling panel holding all conditions; the preview label and buttons
                // sit below it on the form.
                Panel panel = new Panel { AutoScroll = true, Location = new Point(14, 14), Size = new Size(565, 565), BorderStyle = BorderStyle.FixedSingle };
                CheckBox contains = new CheckBox { Text = "包含特定数字串", Location = new Point(20, 22), AutoSize = true }; TextBox containsText = new TextBox { Location = new Point(205, 18), Width = 170, MaxLength = 11 };
                // Run length is limited to 2–11, the shortest meaningful run up to the full number
                // length.
                CheckBox sequence = new CheckBox { Text = "至少包含连续号码长度", Location = new Point(20, 62), AutoSize = true }; NumericUpDown seqN = new NumericUpDown { Location = new Point(245, 58), Width = 70, Minimum = 2, Maximum = 11, Value = 3 };
                CheckBox digitCount = new CheckBox { Text = "至少包含某数字", Location = new Point(20, 102), AutoSize = true }; ComboBox digit = new ComboBox { Location = new Point(185, 98), Width = 55, DropDownStyle = ComboBoxStyle.DropDownList };
                // Items are the digits 0–9 and index 8 preselects "8", so SelectedItem is never
                // null when fill reads it.
                digit.Items.AddRange(Enumerable.Range(0, 10).Select(x => x.ToString()).ToArray()); digit.SelectedIndex = 8;
                NumericUpDown countN = new NumericUpDown { Location = new Point(280, 98), Width = 65, Minimum = 2, Maximum = 11, Value = 3 }; Label countL = new Label { Text = "至少出现次数", Location = new Point(355, 102), AutoSize = true };
                panel.Controls.AddRange(new Control[] { contains, containsText, sequence, seqN, digitCount, digit, countN, countL });
                // The order of these ten entries fixes the pattern codes built in fill; reordering
                // them changes which code each box produces.
                string[] names = { "末尾三位为 AAA", "末尾四位为 AAAA", "末尾五位为 AAAAA", "末尾六位为 AAAAAA", "末尾四位为 AABB", "末尾四位为 ABAB", "末尾四位为 ABCD", "末尾五位为 ABCDE", "末尾六位为 ABCDEF", "末尾七位为 ABCDEFG" };
                List<CheckBox> boxes = new List<CheckBox>();
                for (int i = 0; i < names.Length; i++)
                {
                    // Each pattern box sits 36 px below the previous one, starting under the three
                    // input rows.
                    CheckBox b = new CheckBox { Text = names[i], Location = new Point(20, 148 + i * 36), AutoSize = true };
                    boxes.Add(b); panel.Controls.Add(b);
                }
                Label preview = new Label { AutoSize = true, ForeColor = Color.FromArgb(35, 105, 210), Location = new Point(22, 592) };
                Action fill = () =>
                {
                    // Non-digits are stripped before storing, so an input of "1a38" is stored as
                    // "138".
                    c.UseContains = contains.Checked; c.ContainsText = new string(containsText.Text.Where(char.IsDigit).ToArray());
                    c.UseSequence = sequence.Checked; c.SequenceLength = (int)seqN.Value;
                    // Digit is the first character of the selected item text, which is always a
                    // single digit.
                    c.UseDigitCount = digitCount.Checked; c.Digit = digit.SelectedItem.ToString()[0]; c.DigitCount = (int)countN.Value;
                    // Patterns is cleared and rebuilt each time, so unchecking a box removes its
                    // code.
                    c.Patterns.Clear();
                    // Box index to code: 0–3 give "A3" to "A6" (AAA to AAAAAA), 4 gives "AABB", 5
                    // gives "ABAB", and 6–9 give "SEQ4" to "SEQ7" (ABCD to ABCDEFG, since 6−2 is
                    // 4).
                    for (int i = 0; i < boxes.Count; i++) if (boxes[i].Checked) c.Patterns.Add(i <= 3 ? "A" + (i + 3) : (i == 4 ? "AABB" : i == 5 ? "ABAB" : "SEQ" + (i - 2)));
                    // The label tells the user a number passes when it meets any selected
                    // condition; the count comes from c.Match over the sample.
                    preview.Text = "满足任一已选条件 · " + Preview(sample, c.Match);
                };
                // Every input except the caption label is wired through the change event that fits
                // its control type, so any edit reruns fill.
                foreach (Control x in new Control[] { contains, containsText, sequence, seqN, digitCount, digit, countN })
                {
                    if (x is CheckBox) ((CheckBox)x).CheckedChanged += (s, e) => fill(); else if (x is TextBox) ((TextBox)x).TextChanged += (s, e) => fill();
                    else if (x is NumericUpDown) ((NumericUpDown)x).ValueChanged += (s, e) => fill();
                    else if (x is ComboBox) ((ComboBox)x).SelectedIndexChanged += (s, e) => fill();
                }
                // Pattern boxes also rerun fill when checked or unchecked.
                foreach (CheckBox x in boxes) x.CheckedChanged += (s, e) => fill();
                // The initial run makes the criteria match the default control values even if OK
                // is pressed without any edit.
                fill();
                using (Button ok = DialogButton("确定", DialogResult.OK, 370, 610)) using (Button cancel = DialogButton("取消", DialogResult.Cancel, 470, 610))
                {
                    f.Controls.Add(panel); f.Controls.Add(preview); f.Controls.Add(ok); f.Controls.Add(cancel); f.AcceptButton = ok; f.CancelButton = cancel;
                    // Returns c itself on OK, holding the state from the last fill.
                    return f.ShowDialog(owner) == DialogResult.OK ? c : null;
                }
            }
        }

        /// <summary>
        /// Returns a CarrierCriteria holding the chosen carrier name or a custom number range, or
        /// null on cancel; range input is checked before the dialog may close with OK.
        /// </summary>
        public static CarrierCriteria ShowCarrier(IWin32Window owner, IList<string> sample, SegmentDatabase db)
        {
            using (Form f = BaseForm("按照号码类型", 570, 390))
            {
                GroupBox group = new GroupBox { Text = "请选择号码类型或范围", Location = new Point(15, 15), Size = new Size(525, 255) };
                // The first four entries are carrier names that get background counts; the fifth
                // is the custom range option, reached below as radios[4].
                string[] names = { "中国移动", "中国联通", "中国电信", "中国广电", "自定义范围" };
                List<RadioButton> radios = new List<RadioButton>();
                for (int i = 0; i < names.Length; i++)
                {
                    // The first four titles carry a counting placeholder until the background
                    // count replaces it.
                    string title = i < 4 ? names[i] + "  （统计中…）" : names[i];
                    // Tag keeps the bare name, so the criteria never picks up the count suffix
                    // added to the display text.
                    RadioButton r = new RadioButton { Text = title, Tag = names[i], Location = new Point(22, 35 + i * 40), AutoSize = true };
                    radios.Add(r); group.Controls.Add(r);
                }
                // Start and end numbers of the custom range; they are enabled only while the fifth
                // option is checked.
                TextBox from = new TextBox { Location = new Point(175, 190), Width = 135, MaxLength = 11 };
                Label dash = new Label { Text = "—", Location = new Point(318, 194), AutoSize = true };
                TextBox to = new TextBox { Location = new Point(345, 190), Width = 135, MaxLength = 11 };
                group.Controls.Add(from); group.Controls.Add(dash); group.Controls.Add(to);
                // Checking the first option before handlers are attached guarantees that First(x
                // => x.Checked) in update always finds a checked radio.
                radios[0].Checked = true;
                Label preview = new Label { Location = new Point(25, 284), AutoSize = true, ForeColor = Color.FromArgb(35, 105, 210) };
                // Mutated by update on each change and returned on OK, so the result equals what
                // the preview last tested.
                CarrierCriteria current = new CarrierCriteria();
                // Carrier comes from the checked radio's Tag and both range ends pass through
                // PhoneRules.Normalize, then the sample is rematched against current with the
                // segment database.
                Action update = () => { current.Carrier = Convert.ToString(radios.First(x => x.Checked).Tag); current.From = PhoneRules.Normalize(from.Text); current.To = PhoneRules.Normalize(to.Text); preview.Text = Preview(sample, x => current.Match(x, db)); };
                // CheckedChanged fires for the radio losing its check as well as the one gaining
                // it, so update runs twice per switch; the range boxes follow the fifth option.
                foreach (RadioButton r in radios) r.CheckedChanged += (s, e) => { from.Enabled = to.Enabled = radios[4].Checked; update(); };
                // The range boxes start disabled to match the default first option, and update
                // fills current and the preview before the form is shown.
                from.TextChanged += (s, e) => update(); to.TextChanged += (s, e) => update(); from.Enabled = to.Enabled = false; update();
                using (Button ok = DialogButton("确定", DialogResult.OK, 330, 310)) using (Button cancel = DialogButton("取消", DialogResult.Cancel, 430, 310))
                {
                    f.Controls.Add(group); f.Controls.Add(preview); f.Controls.Add(ok); f.Controls.Add(cancel); f.AcceptButton = ok; f.CancelButton = cancel;
                    // Blocks an OK close for a custom range unless both ends pass
                    // PhoneRules.IsMobile and From is not after To; for digit strings of equal
                    // length, ordinal order equals numeric order.
                    f.FormClosing += (s, e) => { if (f.DialogResult == DialogResult.OK && current.Carrier == "自定义范围" && (!PhoneRules.IsMobile(current.From) || !PhoneRules.IsMobile(current.To) || string.CompareOrdinal(current.From, current.To) > 0)) { e.Cancel = true; MessageBox.Show(f, "请输入有效的 11 位起止号码，并确保起始号码不大于结束号码。", "自定义范围", MessageBoxButtons.OK, MessageBoxIcon.Warning); } };
                    // 号段数量统计在后台执行，避免大样本下阻塞界面，并可随窗口关闭取消。
                    BackgroundWorker counter = StartCarrierCount(sample, db, names.Take(4).ToArray(), counts =>
                    {
                        // The worker may finish after the dialog has closed and been disposed; the
                        // callback then does nothing.
                        if (f.IsDisposed) return;
                        // Every name was seeded with 0 in the worker's dictionary, so this lookup
                        // never misses.
                        for (int i = 0; i < 4; i++) radios[i].Text = string.Format("{0}  （{1:N0} 条）", names[i], counts[names[i]]);
                    });
                    // Closing the form asks a still-running count to stop; its completion handler
                    // then skips the callback.
                    f.FormClosed += (s, e) => { if (counter.IsBusy) counter.CancelAsync(); };
                    // current is returned only on OK, after the FormClosing check has let the
                    // close through.
                    return f.ShowDialog(owner) == DialogResult.OK ? current : null;
                }
            }
        }

        /// <summary>
        /// Returns an AreaCriteria listing the checked cities as area keys, or null on cancel;
        /// province and city counts arrive from a background pass and reorder the tree.
        /// </summary>
        public static AreaCriteria ShowArea(IWin32Window owner, IList<string> sample, SegmentDatabase db)
        {
            using (Form f = BaseForm("按照地区", 640, 650))
            {
                Label title = new Label { Text = "请选择省份或城市（可多选）", Location = new Point(20, 16), AutoSize = true, Font = new Font(UiFont, FontStyle.Bold) };
                Label tip = new Label { Text = "展开省份可选择下属城市；勾选省份将选择该省全部城市。", Location = new Point(20, 45), AutoSize = true, ForeColor = Color.FromArgb(80, 94, 112) };
                TreeView tree = new TreeView { Location = new Point(20, 75), Size = new Size(590, 465), CheckBoxes = true, HideSelection = false, BorderStyle = BorderStyle.FixedSingle, FullRowSelect = true };
                // Sample count per area key; seeded with 0 for every tree city so direct lookups
                // work before the background pass ends.
                Dictionary<string, int> counts = new Dictionary<string, int>(StringComparer.Ordinal);
                // Flips to true once the counts have arrived, which drops the "still counting"
                // note from the selection summary.
                bool countsReady = false;
                // City node per area key, used to rewrite city labels once counts arrive.
                Dictionary<string, TreeNode> nodesByArea = new Dictionary<string, TreeNode>(StringComparer.Ordinal);
                // Province node per province name, used to write province totals once counts
                // arrive.
                Dictionary<string, TreeNode> parentsByProvince = new Dictionary<string, TreeNode>(StringComparer.Ordinal);
                // db.Areas supplies each province and its cities; the tree has exactly two levels.
                foreach (KeyValuePair<string, List<string>> p in db.Areas)
                {
                    // Province nodes carry the bare province name in Tag, while the text gets a
                    // placeholder until counting ends.
                    TreeNode pn = new TreeNode(p.Key + "  （统计中…）") { Tag = p.Key };
                    parentsByProvince[p.Key] = pn;
                    foreach (string c in p.Value)
                    {
                        // City nodes are keyed by AreaCriteria.Key of province and city, the same
                        // key StartAreaCount builds from segment records, so counts line up with
                        // nodes.
                        string key = AreaCriteria.Key(p.Key, c);
                        counts[key] = 0;
                        TreeNode cn = new TreeNode(c + "  （统计中…）") { Tag = key };
                        nodesByArea[key] = cn;
                        pn.Nodes.Add(cn);
                    }
                    tree.Nodes.Add(pn);
                }
                // Guards against re-entry: setting Checked inside AfterCheck raises AfterCheck
                // again.
                bool changing = false;
                tree.AfterCheck += (s, e) =>
                {
                    if (changing) return;
                    changing = true;
                    // A province check or uncheck is copied to all of its cities.
                    if (e.Node.Parent == null) foreach (TreeNode c in e.Node.Nodes) c.Checked = e.Node.Checked;
                    else { TreeNode p = e.Node.Parent; p.Checked = p.Nodes.Cast<TreeNode>().All(x => x.Checked); }
                    changing = false;
                };
                // Double-clicking a node expands or collapses it.
                tree.NodeMouseDoubleClick += (s, e) => e.Node.Toggle();
                Label selected = new Label { Location = new Point(22, 550), AutoSize = true, ForeColor = Color.FromArgb(35, 105, 210) };
                Action updateSelected = () =>
                {
                    // Only city nodes are counted; a checked province counts through its checked
                    // cities.
                    int areaCount = tree.Nodes.Cast<TreeNode>().SelectMany(x => x.Nodes.Cast<TreeNode>()).Count(x => x.Checked);
                    // Sums in long so large city totals cannot overflow int.
                    long total = tree.Nodes.Cast<TreeNode>().SelectMany(x => x.Nodes.Cast<TreeNode>()).Where(x => x.Checked).Sum(x => (long)counts[Convert.ToString(x.Tag)]);
                    selected.Text = string.Format("已选择 {0:N0} 个城市，共 {1:N0} 条号码{2}", areaCount, total, countsReady ? "" : "（数量统计中…）");
                };
                // This second handler has no re-entry guard, so the summary also refreshes on each
                // cascaded child change.
                tree.AfterCheck += (s, e) => updateSelected();
                updateSelected();
                using (Button ok = DialogButton("确定", DialogResult.OK, 410, 570)) using (Button cancel = DialogButton("取消", DialogResult.Cancel, 510, 570))
                {
                    f.Controls.AddRange(new Control[] { title, tip, tree, selected, ok, cancel }); f.AcceptButton = ok; f.CancelButton = cancel;
                    f.FormClosing += (s, e) =>
                    {
                        // OK is refused when no city is checked; a province alone cannot be
                        // checked without its cities here.
                        if (f.DialogResult == DialogResult.OK && !tree.Nodes.Cast<TreeNode>().SelectMany(x => x.Nodes.Cast<TreeNode>()).Any(x => x.Checked))
                        {
                            e.Cancel = true;
                            MessageBox.Show(f, "请至少选择一个省份或城市。", "按照地区", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    };
                    BackgroundWorker counter = StartAreaCount(sample, db, areaResult =>
                    {
                        if (f.IsDisposed) return;
                        // Copies every counted key, including areas with no tree node; those extra
                        // keys are never shown.
                        foreach (KeyValuePair<string, int> item in areaResult) counts[item.Key] = item.Value;
                        countsReady = true;
                        foreach (KeyValuePair<string, TreeNode> node in nodesByArea)
                        {
                            // The area key is split on the U+001F character and its second part is
                            // used as the city label.
                            string city = node.Key.Split('\u001F')[1];
                            node.Value.Text = string.Format("{0}  （{1:N0} 条）", city, counts.TryGetValue(node.Key, out int n) ? n : 0);
                        }
                        foreach (KeyValuePair<string, TreeNode> node in parentsByProvince)
                        {
                            // A province total is the sum of its city counts, in long.
                            long provinceTotal = node.Value.Nodes.Cast<TreeNode>().Sum(child => (long)counts[Convert.ToString(child.Tag)]);
                            node.Value.Text = string.Format("{0}  （{1:N0} 条）", node.Key, provinceTotal);
                        }
                        // Sorting after the labels are written puts the busiest provinces and
                        // cities first, then the summary is recomputed with real counts.
                        SortAreaNodesByCount(tree, counts); updateSelected();
                    });
                    // Stops a still-running area count when the dialog closes.
                    f.FormClosed += (s, e) => { if (counter.IsBusy) counter.CancelAsync(); };
                    // Cancel returns null before the tree is read.
                    if (f.ShowDialog(owner) != DialogResult.OK) return null;
                    AreaCriteria result = new AreaCriteria();
                    // Only checked city keys go into the result, so a checked province contributes
                    // through its cities.
                    foreach (TreeNode city in tree.Nodes.Cast<TreeNode>().SelectMany(x => x.Nodes.Cast<TreeNode>()).Where(x => x.Checked)) result.Areas.Add(Convert.ToString(city.Tag));
                    return result;
                }
            }
        }

        /// <summary>
        /// Reorders cities by count, highest first, then provinces by the sum of their city counts;
        /// ties fall back to ordinal order of the Tag value.
        /// </summary>
        internal static void SortAreaNodesByCount(TreeView tree, IDictionary<string,int> counts)
        {
            // A null tree is ignored; a null counts treats every count as 0, so ordering falls
            // back entirely to the Tag order.
            if (tree == null) return;
            // BeginUpdate suppresses repainting while nodes are removed and re-added; EndUpdate in
            // finally restores it even if sorting throws.
            tree.BeginUpdate();
            try
            {
                // Copying to a list first is needed because tree.Nodes is cleared before the
                // provinces are added back.
                List<TreeNode> provinces = tree.Nodes.Cast<TreeNode>().ToList();
                foreach (TreeNode province in provinces)
                {
                    // Cities missing from counts sort as 0; equal counts are ordered by area key.
                    TreeNode[] children = province.Nodes.Cast<TreeNode>().OrderByDescending(x => counts != null && counts.TryGetValue(Convert.ToString(x.Tag), out int count) ? count : 0).ThenBy(x => Convert.ToString(x.Tag), StringComparer.Ordinal).ToArray();
                    // The same TreeNode objects are re-added, so their Checked state and Tag
                    // survive the sort.
                    province.Nodes.Clear(); province.Nodes.AddRange(children);
                }
                // Province weight is the long sum of its city counts, with the province name as
                // tiebreaker.
                TreeNode[] ordered = provinces.OrderByDescending(x => x.Nodes.Cast<TreeNode>().Sum(child => counts != null && counts.TryGetValue(Convert.ToString(child.Tag), out int count) ? (long)count : 0L)).ThenBy(x => Convert.ToString(x.Tag), StringComparer.Ordinal).ToArray();
                tree.Nodes.Clear(); tree.Nodes.AddRange(ordered);
            }
            finally { tree.EndUpdate(); }
        }

        /// <summary>
        /// Counts sample numbers per carrier name on a background thread and passes the totals to
        /// completed only when the run neither failed nor was cancelled.
        /// </summary>
        private static BackgroundWorker StartCarrierCount(IList<string> sample, SegmentDatabase db, string[] names, Action<Dictionary<string,int>> completed)
        {
            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += (sender, e) =>
            {
                // Every name starts at 0, so names with no matches still appear in the result.
                Dictionary<string,int> result = names.ToDictionary(x => x, x => 0, StringComparer.Ordinal);
                for (int i = 0; i < sample.Count; i++)
                {
                    // The mask makes the cancellation check run at i = 0, 16384, 32768 and so on,
                    // rather than on every number.
                    if ((i & 0x3FFF) == 0 && worker.CancellationPending) { e.Cancel = true; return; }
                    // Numbers with no segment record in the database are not counted.
                    SegmentRecord r; if (!db.TryGet(sample[i], out r)) continue;
                    // A record is counted under the first name its carrier starts with, and the
                    // break stops it from being counted twice.
                    for (int j = 0; j < names.Length; j++) if (r.Carrier.StartsWith(names[j], StringComparison.Ordinal)) { result[names[j]]++; break; }
                }
                e.Result = result;
            };
            // RunWorkerAsync is called from the dialog's UI thread, so this handler runs there and
            // the callback may touch controls directly.
            worker.RunWorkerCompleted += (sender, e) => { if (!e.Cancelled && e.Error == null) completed((Dictionary<string,int>)e.Result); };
            worker.RunWorkerAsync();
            // The worker is returned so the dialog can cancel it on close.
            return worker;
        }

        /// <summary>
        /// Counts sample numbers per area key on a background thread; only areas with at least one
        /// number get an entry.
        /// </summary>
        private static BackgroundWorker StartAreaCount(IList<string> sample, SegmentDatabase db, Action<Dictionary<string,int>> completed)
        {
            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            worker.DoWork += (sender, e) =>
            {
                Dictionary<string,int> result = new Dictionary<string,int>(StringComparer.Ordinal);
                for (int i = 0; i < sample.Count; i++)
                {
                    // Cancellation is checked every 16384 numbers, as in StartCarrierCount.
                    if ((i & 0x3FFF) == 0 && worker.CancellationPending) { e.Cancel = true; return; }
                    SegmentRecord r; if (!db.TryGet(sample[i], out r)) continue;
                    // The key is built from the record's province and city with the same
                    // AreaCriteria.Key call the tree uses.
                    string key = AreaCriteria.Key(r.Province, r.City);
                    // The first hit of a key stores 1 and later hits add one.
                    int n; result[key] = result.TryGetValue(key, out n) ? n + 1 : 1;
                }
                e.Result = result;
            };
            worker.RunWorkerCompleted += (sender, e) => { if (!e.Cancelled && e.Error == null) completed((Dictionary<string,int>)e.Result); };
            worker.RunWorkerAsync();
            return worker;
        }

        /// <summary>
        /// Synchronous form of the carrier count, with the same first-prefix-wins rule and
        /// zero-seeded result, and no cancellation or progress.
        /// </summary>
        internal static Dictionary<string,int> CountCarriers(IList<string> sample, SegmentDatabase db, IEnumerable<string> carriers)
        {
            string[] names = carriers.ToArray(); Dictionary<string,int> result = names.ToDictionary(x => x, x => 0, StringComparer.Ordinal);
            foreach (string phone in sample)
            {
                SegmentRecord r; if (!db.TryGet(phone, out r)) continue;
                for (int i = 0; i < names.Length; i++) if (r.Carrier.StartsWith(names[i], StringComparison.Ordinal)) { result[names[i]]++; break; }
            }
            return result;
        }
        /// <summary>
        /// Compares position by position: "13812345888" matches "138?????888" because each non-'?'
        /// character is equal, while a pattern of another length always fails.
        /// </summary>
        public static bool MatchPosition(string phone, string pattern)
        {
            // Both strings must be exactly 11 characters long; a null pattern fails instead of
            // throwing.
            if (phone.Length != 11 || pattern == null || pattern.Length != 11) return false;
            for (int i = 0; i < 11; i++) if (pattern[i] != '?' && phone[i] != pattern[i]) return false;
            return true;
        }

        /// <summary>
        /// Lets the user pick segments from a filtered grid and a per-segment count, and returns
        /// them as NumberGenerationOptions, or null on cancel or when no generation was started.
        /// </summary>
        public static NumberGenerationOptions ShowNumberGenerator(IWin32Window owner, SegmentDatabase db)
        {
            using (Form f = DialogKit.NewForm("号码生成", 1220, 800, 1000, 620))
            {
                Func<int,int> S = DialogKit.S;
                // Two columns: the fixed-width scope filter on the left and the list plus picked
                // area on the right.
                TableLayoutPanel root = DialogKit.Table(2, 1);
                root.Padding = new Padding(S(16), S(14), S(16), S(6));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(336)));
                root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

                // 左侧：号段筛选
                CardPanel scopeCard = DialogKit.Card("筛选号段");
                scopeCard.Margin = new Padding(0, 0, S(14), 6);
                // The scope filter raises Changed when its settings change, and Match returns the
                // segment records it currently selects.
                ScopeFilter scope = new ScopeFilter(db, "号段前缀搜索", "如 139 或 1391234");
                scopeCard.Controls.Add(scope.Root);

                TableLayoutPanel right = DialogKit.Table(1, 2);
                right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                // The segment list takes the remaining height; the picked card has a fixed height.
                right.RowStyles.Add(new RowStyle(SizeType.Absolute, S(232)));

                CardPanel listCard = DialogKit.Card("号段列表");
                listCard.Margin = new Padding(0, 0, 0, 10);
                SoftButton selectAll = DialogKit.Button("全选当前列表"), clearVisible = DialogKit.Button("取消当前列表");
                selectAll.Margin = new Padding(0); clearVisible.Margin = new Padding(0);
                listCard.AddHeaderControls(selectAll, clearVisible);

                TableLayoutPanel list = DialogKit.Table(1, 2);
                list.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                list.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                list.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28)));
                // The grid displays the filtered segments and toggles membership in the bound set
                // when a row is clicked.
                SegmentGrid grid = new SegmentGrid { Dock = DockStyle.Fill, Font = Theme.Ui(9.5f), Margin = new Padding(0) };
                list.Controls.Add(grid, 0, 0);
                list.Controls.Add(DialogKit.Line("滚动可浏览全部号段。点击号段即选中并变色，再点一次取消。", Theme.TextMuted, ContentAlignment.BottomLeft), 0, 1);
                listCard.Controls.Add(list);

                CardPanel pickedCard = DialogKit.Card("已选号段");
                pickedCard.Margin = new Padding(0, 0, 0, 6);
                pickedCard.BadgeGood = true;
                pickedCard.Badge = "0 个";
                SoftButton clearPicked = DialogKit.Button("清空已选");
                clearPicked.Margin = new Padding(0);
                pickedCard.AddHeaderControls(clearPicked);

                TableLayoutPanel pickedBody = DialogKit.Table(1, 2);
                pickedBody.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                pickedBody.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                pickedBody.RowStyles.Add(new RowStyle(SizeType.Absolute, S(56)));
                ChipList chips = new ChipList { Dock = DockStyle.Fill, Font = Theme.Ui(9.5f), Margin = new Padding(0) };

                // Bottom row: caption, count box, unit, stretching estimate text, start button and
                // cancel button.
                TableLayoutPanel bottom = DialogKit.Table(6, 1);
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(124)));
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                Label perLabel = DialogKit.Caption("每个号段生成", true);
                perLabel.Margin = new Padding(0, S(24), S(10), 0);
                // Five digits at most, starting at 10000, the top of the accepted 1–10000 range.
                InputBox perBox = new InputBox { DigitsOnly = true, MaxLength = 5, Text = "10000", Dock = DockStyle.Fill, Margin = new Padding(0, S(14), 0, 0) };
                Label suffix = DialogKit.Caption("条", false);
                suffix.Margin = new Padding(S(8), S(24), S(14), 0);
                Label estimate = DialogKit.Line("", Theme.Text2, ContentAlignment.MiddleLeft);
                estimate.Margin = new Padding(0, S(12), 0, 0);
                SoftButton start = DialogKit.Button("生成号码", SoftButtonKind.Primary);
                start.Font = Theme.UiBold(10.5f); start.MinimumSize = new Size(S(124), S(42)); start.Margin = new Padding(S(8), S(12), 0, 0);
                SoftButton cancel = DialogKit.Button("取消");
                cancel.DialogResult = DialogResult.Cancel; cancel.MinimumSize = new Size(S(76), S(42)); cancel.Margin = new Padding(S(8), S(12), 0, 0);
                bottom.Controls.Add(perLabel, 0, 0); bottom.Controls.Add(perBox, 1, 0); bottom.Controls.Add(suffix, 2, 0);
                bottom.Controls.Add(estimate, 3, 0); bottom.Controls.Add(start, 4, 0); bottom.Controls.Add(cancel, 5, 0);

                pickedBody.Controls.Add(chips, 0, 0);
                pickedBody.Controls.Add(bottom, 0, 1);
                pickedCard.Controls.Add(pickedBody);

                right.Controls.Add(listCard, 0, 0);
                right.Controls.Add(pickedCard, 0, 1);

                root.Controls.Add(scopeCard, 0, 0);
                root.Controls.Add(right, 1, 0);

                // Replaced by each refresh; the select-all and clear-visible buttons act on
                // whatever list is displayed at that moment.
                List<SegmentRecord> displayed = new List<SegmentRecord>();
                // The selection set is shared by the grid (through Bind) and the handlers below;
                // after changing it outside the grid, the handlers call Invalidate so the grid
                // repaints.
                HashSet<string> selectedSegments = new HashSet<string>(StringComparer.Ordinal);
                grid.Bind(selectedSegments);
                // Reads the count box through ReadInt; elsewhere a result below 1 is treated as a
                // missing count.
                Func<int> perSegment = () => perBox.ReadInt(0, 1, 10000);
                Action updatePicked = () =>
                {
                    int n = selectedSegments.Count;
                    // The long cast comes before multiplying, so 300,000 segments × 10,000 gives
                    // 3,000,000,000 instead of overflowing int.
                    long total = (long)n * perSegment();
                    pickedCard.Badge = n.ToString("N0") + " 个";
                    // At most 300 chips are built; the names are sorted only while the set has
                    // 20,000 entries or fewer, otherwise the set's own order is used.
                    List<string> names = n <= 20000 ? selectedSegments.OrderBy(x => x, StringComparer.Ordinal).Take(300).ToList() : selectedSegments.Take(300).ToList();
                    chips.SetItems(names, n);
                    // Above 50,000,000 numbers the estimate turns to the danger colour; the start
                    // handler refuses the same limit.
                    bool tooMany = total > 50000000L;
                    estimate.ForeColor = tooMany ? Theme.Danger : Theme.Text2;
                    // Messages are chosen in order: nothing selected, no valid count, over the
                    // limit, or the segments × count = total summary.
                    estimate.Text = n == 0 ? "生成的号码会直接追加到原始号码区。" : perSegment() == 0 ? "请填写每个号段生成的条数（1～10000）。" : tooMany ? string.Format("共 {0:N0} 条，超过单次 5,000 万条上限，请减少号段或条数。", total) : string.Format("{0:N0} 个号段 × {1:N0} 条 ＝ 共 {2:N0} 条", n, perSegment(), total);
                };
                Action refresh = () =>
                {
                    // Reruns the scope match and rebinds the grid; the selection set is not
                    // touched, so selections hidden by a filter stay selected.
                    displayed = scope.Match();
                    grid.EmptyText = scope.AnyCarrier ? "没有匹配的号段，请调整左侧的运营商、地区或前缀" : "请至少选择一个运营商";
                    grid.SetItems(displayed);
                    // When the filter shows at least as many records as the database holds, the
                    // badge reads as all segments instead of a count.
                    listCard.Badge = displayed.Count >= db.Records.Count ? "全部号段" : string.Format("筛选出 {0:N0} 个号段", displayed.Count);
                };
                // Any scope change refreshes the list.
                scope.Changed += (sender, args) => refresh();
                // Clicks in the grid change the selection, so the badge, chips and estimate are
                // refreshed.
                grid.PickedChanged += (sender, args) => updatePicked();
                // Removing a chip deselects its segment and repaints the grid so its highlight
                // disappears.
                chips.RemoveRequested += segment =>
                {
                    selectedSegments.Remove(segment);
                    grid.Invalidate();
                    updatePicked();
                };
                // Adds every displayed segment; the set ignores duplicates.
                selectAll.Click += (sender, e) => { foreach (SegmentRecord r in displayed) selectedSegments.Add(r.Segment); grid.Invalidate(); updatePicked(); };
                // Removes only displayed segments, leaving selections outside the current filter
                // in place.
                clearVisible.Click += (sender, e) => { foreach (SegmentRecord r in displayed) selectedSegments.Remove(r.Segment); grid.Invalidate(); updatePicked(); };
                clearPicked.Click += (sender, e) => { selectedSegments.Clear(); grid.Invalidate(); updatePicked(); };
                perBox.TextChanged += (sender, e) => updatePicked();
                // Stays null unless the start handler passes every check, so a cancel returns
                // null.
                NumberGenerationOptions result = null;
                start.Click += (sender, e) =>
                {
                    // Checks run in order: a selection is required, then a count of at least 1,
                    // then the hard limit, then a confirmation for large runs.
                    if (selectedSegments.Count == 0) { MessageBox.Show(f, "请先在号段列表里点击选择号段。", "号码生成", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    int count = perSegment();
                    if (count < 1) { MessageBox.Show(f, "请填写每个号段生成的条数（1～10000）。", "号码生成", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    long total = (long)selectedSegments.Count * count;
                    // Exactly 5,000 segments × 10,000 = 50,000,000 is allowed, while 5,001
                    // segments at the same count are refused.
                    if (total > 50000000L) { MessageBox.Show(f, "预计生成 " + total.ToString("N0") + " 条，超过单次5,000万条安全上限。请减少号段或降低每段生成数量。", "生成数量过大", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                    // Totals from 2,000,001 up to 50,000,000 need a Yes to go on; any other answer
                    // returns and leaves the dialog open.
                    if (total > 2000000L && MessageBox.Show(f, "本次将生成 " + total.ToString("N0") + " 条号码，可能占用较多内存。是否继续？", "大批量生成确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    // Segments are added from the set, so each segment appears once in the result.
                    result = new NumberGenerationOptions { Count = count }; result.Segments.AddRange(selectedSegments);
                    // The start button has no DialogResult of its own, so the handler sets it and
                    // closes the form.
                    f.DialogResult = DialogResult.OK; f.Close();
                };
                // The initial refresh and updatePicked fill the grid, badges and estimate before
                // the form is shown.
                f.Controls.Add(root); f.CancelButton = cancel; refresh(); updatePicked();
                return f.ShowDialog(owner) == DialogResult.OK ? result : null;
            }
        }

        /// <summary>
        /// Asks for one integer within [min, max]; returns -1 on cancel.
        /// </summary>
        public static int ShowInteger(IWin32Window owner, string title, string label, int value, int min, int max)
        {
            using (Form f = BaseForm(title, 420, 190))
            {
                Label t = new Label { Text = label, Location = new Point(20, 25), AutoSize = true };
                // The initial value is clamped into range first, because NumericUpDown throws when
                // Value lies outside Minimum and Maximum.
                NumericUpDown n = new NumericUpDown { Location = new Point(22, 57), Width = 355, Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), ThousandsSeparator = true };
                Button ok = DialogButton("确定", DialogResult.OK, 220, 100);
                Button cancel = DialogButton("取消", DialogResult.Cancel, 310, 100);
                f.Controls.AddRange(new Control[] { t, n, ok, cancel }); f.AcceptButton = ok; f.CancelButton = cancel;
                // The value is always within min..max, so -1 is unambiguous only when min is above
                // -1.
                return f.ShowDialog(owner) == DialogResult.OK ? (int)n.Value : -1;
            }
        }

        /// <summary>
        /// Returns 1 for by province, 2 for by city, 3 for province plus city, or 0 on cancel.
        /// </summary>
        public static int ShowAreaUnit(IWin32Window owner)
        {
            using (Form f = BaseForm("按照区域导出", 400, 300))
            {
                GroupBox group = new GroupBox { Text = "设置分类单位", Location = new Point(15, 15), Size = new Size(365, 175) };
                RadioButton p = new RadioButton { Text = "按省导出", Checked = true, Location = new Point(25, 35), AutoSize = true };
                RadioButton c = new RadioButton { Text = "按市导出", Location = new Point(25, 78), AutoSize = true };
                RadioButton pc = new RadioButton { Text = "按省＋市导出", Location = new Point(25, 121), AutoSize = true };
                group.Controls.AddRange(new Control[] { p, c, pc });
                Button ok = DialogButton("确定", DialogResult.OK, 185, 210), cancel = DialogButton("取消", DialogResult.Cancel, 285, 210);
                f.Controls.Add(group); f.Controls.Add(ok); f.Controls.Add(cancel); f.AcceptButton = ok; f.CancelButton = cancel;
                if (f.ShowDialog(owner) != DialogResult.OK) return 0;
                // The province option is checked by default, so an OK without changes returns 1.
                return p.Checked ? 1 : c.Checked ? 2 : 3;
            }
        }

        /// <summary>
        /// Compares two phone files on a worker, shows intersection and each file's leftovers, and
        /// exports any of them to a timestamped folder; the dialog cannot close while a worker
        /// runs.
        /// </summary>
        public static void ShowFileComparison(IWin32Window owner, SegmentDatabase db)
        {
            using (Form f = BaseForm("文件处理 · 一键对比去重", 1040, 720))
            {
                GroupBox inputs = new GroupBox { Text = "选择两个号码文件", Location = new Point(16, 14), Size = new Size(1008, 170) };
                Label primaryLabel = new Label { Text = "主文件：", Location = new Point(24, 35), AutoSize = true };
                Label secondaryLabel = new Label { Text = "辅助文件：", Location = new Point(24, 78), AutoSize = true };
                TextBox primaryPath = new TextBox { Location = new Point(105, 30), Size = new Size(700, 29), ReadOnly = true };
                TextBox secondaryPath = new TextBox { Location = new Point(105, 73), Size = new Size(700, 29), ReadOnly = true };
                Button browsePrimary = DialogButton("浏览...", DialogResult.None, 820, 28);
                Button browseSecondary = DialogButton("浏览...", DialogResult.None, 820, 71);
                // The three export buttons stay disabled until a comparison has produced a result.
                Button compare = DialogButton("开始对比去重", DialogResult.None, 105, 118); compare.Size = new Size(145, 34);
                Button exportIntersection = DialogButton("导出交集", DialogResult.None, 270, 118); exportIntersection.Size = new Size(120, 34); exportIntersection.Enabled = false;
                Button exportDifferences = DialogButton("导出去交集", DialogResult.None, 410, 118); exportDifferences.Size = new Size(135, 34); exportDifferences.Enabled = false;
                Button exportAll = DialogButton("导出全部结果", DialogResult.None, 565, 118); exportAll.Size = new Size(145, 34); exportAll.Enabled = false;
                inputs.Controls.AddRange(new Control[] { primaryLabel, secondaryLabel, primaryPath, secondaryPath, browsePrimary, browseSecondary, compare, exportIntersection, exportDifferences, exportAll });

                // The latest comparison result, set only by a successful compare and read by the
                // lists and exports.
                FileComparisonResult current = null;
                // These sources are read on every list request, so the lists show empty arrays
                // before a compare and the new lists after one.
                Func<IList<string>> intersectionSource = () => current != null ? current.Intersection : (IList<string>)new string[0];
                Func<IList<string>> primaryOnlySource = () => current != null ? current.PrimaryOnly : (IList<string>)new string[0];
                Func<IList<string>> secondaryOnlySource = () => current != null ? current.SecondaryOnly : (IList<string>)new string[0];
                // One virtual list per result set; rows are produced on demand, so very large
                // results are not copied into ListViewItems.
                ListView intersectionList = BuildVirtualPhoneList(intersectionSource);
                ListView primaryOnlyList = BuildVirtualPhoneList(primaryOnlySource);
                ListView secondaryOnlyList = BuildVirtualPhoneList(secondaryOnlySource);
                TabControl tabs = new TabControl { Location = new Point(16, 195), Size = new Size(1008, 420) };
                TabPage intersectionTab = new TabPage("交集号码（0）"); intersectionTab.Controls.Add(intersectionList);
                TabPage primaryOnlyTab = new TabPage("主文件去交集（0）"); primaryOnlyTab.Controls.Add(primaryOnlyList);
                TabPage secondaryOnlyTab = new TabPage("辅助文件去交集（0）"); secondaryOnlyTab.Controls.Add(secondaryOnlyList);
                tabs.TabPages.AddRange(new[] { intersectionTab, primaryOnlyTab, secondaryOnlyTab });
                Label status = new Label { Text = "请选择两个 TXT 文件。", Location = new Point(20, 627), Size = new Size(995, 25), ForeColor = Color.FromArgb(55, 82, 118) };
                LiveProgressBar progress = new LiveProgressBar { Location = new Point(20, 654), Size = new Size(890, 28), StatusText = "0%" };
                Button close = DialogButton("关闭", DialogResult.Cancel, 922, 651);
                // Shared by compare and export, so the FormClosing check sees whichever worker ran
                // last.
                BackgroundWorker operation = null;
                // While busy, input, compare and close are disabled; the export buttons come back
                // only when a result exists.
                Action<bool> setBusy = busy =>
                {
                    compare.Enabled = browsePrimary.Enabled = browseSecondary.Enabled = !busy;
                    close.Enabled = !busy;
                    exportIntersection.Enabled = exportDifferences.Enabled = exportAll.Enabled = !busy && current != null;
                };
                // Writes the chosen file path into the given box; on cancel the box keeps its
                // previous value.
                Action<TextBox> browse = target =>
                {
                    using (OpenFileDialog dialog = new OpenFileDialog { Title = "选择号码 TXT 文件", Filter = "文本文件 (*.txt)|*.txt|CSV/日志 (*.csv;*.log)|*.csv;*.log", Multiselect = false })
                        if (dialog.ShowDialog(f) == DialogResult.OK) target.Text = dialog.FileName;
                };
                browsePrimary.Click += (sender, e) => browse(primaryPath);
                browseSecondary.Click += (sender, e) => browse(secondaryPath);

                compare.Click += (sender, e) =>
                {
                    // Both paths must name existing files before a worker starts.
                    if (!File.Exists(primaryPath.Text) || !File.Exists(secondaryPath.Text))
                    {
                        MessageBox.Show(f, "请分别选择有效的主文件和辅助文件。", "文件处理", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    progress.Value = 0; progress.StatusText = "0%"; status.Text = "正在读取主文件并识别有效手机号..."; setBusy(true);
                    // Paths are copied to locals on the UI thread so the worker never reads the
                    // text boxes.
                    string primaryFile = primaryPath.Text, secondaryFile = secondaryPath.Text;
                    // A new worker per run, since each run attaches its own handlers.
                    operation = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
                    operation.DoWork += delegate (object s, DoWorkEventArgs we)
                    {
                        // totalBytes starts at 1 and is kept at least 1, so the percentage math
                        // never divides by zero; if reading file sizes fails it stays 1.
                        long totalBytes = 1, doneBytes = 0;
                        int lastPercent = -1;
                        string phase = "正在读取主文件并识别有效手机号";
                        try { totalBytes = Math.Max(1L, new FileInfo(primaryFile).Length + new FileInfo(secondaryFile).Length); } catch { }
                        // Adds bytes read to the shared total and maps them onto 0–88 percent,
                        // leaving 90 and 100 for the compare step.
                        Action<long> reportBytes = n =>
                        {
                            long done = Interlocked.Add(ref doneBytes, n);
                            // With 1,000 total bytes and 440 read, 440 × 88 / 1000 gives 38
                            // percent.
                            int percent = (int)Math.Max(0, Math.Min(88, done * 88 / totalBytes));
                            // Exchange returns the old percent, so ReportProgress is only called
                            // when the percent changes.
                            if (Interlocked.Exchange(ref lastPercent, percent) != percent)
                                operation.ReportProgress(percent, string.Format("{0}… {1} / {2}", phase, TaskMeter.FormatBytes(Math.Min(done, totalBytes)), TaskMeter.FormatBytes(totalBytes)));
                        };
                        List<string> primary;
                        // ReadValidPhones polls the given function for cancellation and throws
                        // OperationCanceledException, which marks the run as cancelled.
                        try { primary = FileComparisonEngine.ReadValidPhones(primaryFile, db, () => operation.CancellationPending, reportBytes); }
                        catch (OperationCanceledException) { we.Cancel = true; return; }
                        // reportBytes reads phase when it runs, so reports from the second file
                        // carry the new text.
                        phase = "正在读取辅助文件并识别有效手机号";
                        List<string> secondary;
                        try { secondary = FileComparisonEngine.ReadValidPhones(secondaryFile, db, () => operation.CancellationPending, reportBytes); }
                        catch (OperationCanceledException) { we.Cancel = true; return; }
                        // A cancellation that arrives after the last read is still honoured before
                        // the compare starts.
                        if (operation.CancellationPending) { we.Cancel = true; return; }
                        // Reading takes 0–88 percent, the compare step reports 90, and completion
                        // reports 100.
                        operation.ReportProgress(90, "正在计算交集和去交集结果...");
                        we.Result = FileComparisonEngine.Compare(primary, secondary);
                        operation.ReportProgress(100, "对比完成");
                    };
                    // Runs on the UI thread; the percent is clamped to 0–100 before reaching the
                    // bar, and the message replaces the status text when present.
                    operation.ProgressChanged += delegate (object s, ProgressChangedEventArgs pe)
                    {
                        progress.Value = Math.Max(0, Math.Min(100, pe.ProgressPercentage));
                        progress.StatusText = progress.Value + "%";
                        if (pe.UserState != null) status.Text = Convert.ToString(pe.UserState);
                    };
                    // Error is checked before Cancelled, and Result is read only in the last
                    // branch, because reading Result after an error or cancel throws.
                    operation.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs we)
                    {
                        // Failures are logged and shown, and the previous result stays in place.
                        if (we.Error != null)
                        {
                            AppLog.Error("文件对比失败", we.Error);
                            status.Text = "对比失败：" + we.Error.Message;
                            MessageBox.Show(f, we.Error.Message, "文件对比失败");
                        }
                        else if (we.Cancelled)
                        {
                            status.Text = "文件对比已取消。";
                        }
                        else
                        {
                            // The new result replaces the old one, and each list's VirtualListSize
                            // is set so it asks for the right number of rows.
                            current = (FileComparisonResult)we.Result;
                            intersectionList.VirtualListSize = current.Intersection.Count;
                            primaryOnlyList.VirtualListSize = current.PrimaryOnly.Count;
                            secondaryOnlyList.VirtualListSize = current.SecondaryOnly.Count;
                            intersectionTab.Text = string.Format("交集号码（{0:N0}）", current.Intersection.Count);
                            primaryOnlyTab.Text = string.Format("主文件去交集（{0:N0}）", current.PrimaryOnly.Count);
                            secondaryOnlyTab.Text = string.Format("辅助文件去交集（{0:N0}）", current.SecondaryOnly.Count);
                            status.Text = string.Format("对比完成：主文件 {0:N0} 条，辅助文件 {1:N0} 条，交集 {2:N0} 条", current.PrimaryCount, current.SecondaryCount, current.Intersection.Count);
                            AppLog.Info(status.Text);
                        }
                        // Runs on every outcome, so the buttons are always re-enabled.
                        setBusy(false);
                    };
                    operation.RunWorkerAsync();
                };

                // Mode 1 exports the intersection, 2 exports both leftover sets, and 3 exports all
                // three.
                Action<int> startExport = mode =>
                {
                    if (current == null) return;
                    // ExportAccess.Ensure receives the number of lines this mode would write and
                    // the export stops when it returns false.
                    long wanted = ExportAccess.ComparisonCount(mode, current.Intersection.Count, current.PrimaryOnly.Count, current.SecondaryOnly.Count);
                    if (!ExportAccess.Ensure(owner, wanted)) return;
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "选择对比结果保存目录" })
                    {
                        if (dialog.ShowDialog(f) != DialogResult.OK) return;
                        // A new folder per export, named with the current time to the second.
                        string output = Path.Combine(dialog.SelectedPath, "号码对比_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                        progress.Value = 0; progress.StatusText = "0%"; status.Text = "正在导出对比结果..."; setBusy(true);
                        operation = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
                        operation.DoWork += delegate (object s, DoWorkEventArgs we)
                        {
                            // Runs on the worker thread, so folder creation errors come back
                            // through RunWorkerCompleted as Error.
                            Directory.CreateDirectory(output);
                            List<KeyValuePair<string, IList<string>>> files = new List<KeyValuePair<string, IList<string>>>();
                            if (mode == 1 || mode == 3) files.Add(new KeyValuePair<string, IList<string>>("交集号码-" + current.Intersection.Count + "个.txt", current.Intersection));
                            if (mode == 2 || mode == 3)
                            {
                                files.Add(new KeyValuePair<string, IList<string>>("主文件去交集-" + current.PrimaryOnly.Count + "个.txt", current.PrimaryOnly));
                                files.Add(new KeyValuePair<string, IList<string>>("辅助文件去交集-" + current.SecondaryOnly.Count + "个.txt", current.SecondaryOnly));
                            }
                            // Total lines over all chosen files, kept at least 1 for the
                            // percentage division.
                            long total = 0; foreach (var x in files) total += x.Value.Count; total = Math.Max(1, total);
                            long written = 0; int lastPercent = -1;
                            for (int i = 0; i < files.Count; i++)
                            {
                                // Cancellation is checked before each file and every 8192 lines
                                // within a file.
                                if (operation.CancellationPending) { we.Cancel = true; return; }
                                string path = Path.Combine(output, files[i].Key);
                                // Each file is written under a .partial name and renamed only
                                // after its writer closes, so a finished name always means a
                                // complete file.
                                string part = path + ".partial";
                                // UTF-8 with a byte order mark and a 1 MiB write buffer.
                                using (StreamWriter writer = new StreamWriter(part, false, new UTF8Encoding(true), 1 << 20))
                                {
                                    foreach (string phone in files[i].Value)
                                    {
                                        writer.WriteLine(phone);
                                        if ((++written & 0x1FFF) == 0)
                                        {
                                            if (operation.CancellationPending) { we.Cancel = true; return; }
                                            // Progress is reported only when the whole percent
                                            // changes.
                                            int percent = (int)(written * 100 / total); if (percent != lastPercent) { lastPercent = percent; operation.ReportProgress(percent); }
                                        }
                                    }
                                }
                                // The rename happens after the using block, so the writer has
                                // flushed and closed the file.
                                File.Move(part, path);
                                // One report per finished file, so small files that never reach
                                // the 8192-line mark still move the bar.
                                operation.ReportProgress((int)Math.Min(100, written * 100 / total));
                            }
                        };
                        // Progress updates both the bar and the status line with the percent.
                        operation.ProgressChanged += delegate (object s, ProgressChangedEventArgs pe) { progress.Value = Math.Max(0, Math.Min(100, pe.ProgressPercentage)); progress.StatusText = progress.Value + "%"; status.Text = "正在导出对比结果… " + progress.Value + "%"; };
                        // On cancel the status names the output folder, since files finished
                        // before the cancel stay there.
                        operation.RunWorkerCompleted += delegate (object s, RunWorkerCompletedEventArgs we)
                        {
                            if (we.Error != null) { AppLog.Error("对比结果导出失败", we.Error); status.Text = "导出失败：" + we.Error.Message; MessageBox.Show(f, we.Error.Message, "导出失败"); }
                            else if (we.Cancelled) status.Text = "导出已取消，已完成的文件保留在：" + output;
                            else { status.Text = "导出完成：" + output; AppLog.Info(status.Text); MessageBox.Show(f, "对比结果已导出到：\n" + output, "导出完成", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                            // Runs on every outcome, restoring the controls.
                            setBusy(false);
                        };
                        operation.RunWorkerAsync();
                    }
                };
                // Each export button passes its mode code to the same routine.
                exportIntersection.Click += (sender, e) => startExport(1);
                exportDifferences.Click += (sender, e) => startExport(2);
                exportAll.Click += (sender, e) => startExport(3);

                f.Controls.AddRange(new Control[] { inputs, tabs, status, progress, close });
                // Escape and the close button both map to Cancel, and close is disabled while
                // busy.
                f.CancelButton = close;
                // The title bar's close is refused the same way while a worker runs.
                f.FormClosing += (sender, e) => { if (operation != null && operation.IsBusy) e.Cancel = true; };
                // The dialog returns nothing; its results leave only through the exported files.
                f.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Creates a details ListView in virtual mode whose rows are read from the list that source
        /// returns at the moment each row is requested.
        /// </summary>
        private static ListView BuildVirtualPhoneList(Func<IList<string>> source)
        {
            ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, VirtualMode = true, FullRowSelect = true, GridLines = true, Font = new Font("Consolas", 10f) };
            list.Columns.Add("序号", 90); list.Columns.Add("手机号码", 220);
            list.RetrieveVirtualItem += delegate (object sender, RetrieveVirtualItemEventArgs e)
            {
                // source is called for every row, so the list follows changes to the captured
                // result.
                IList<string> items = source();
                // An index outside the current list gives an empty phone cell instead of throwing.
                string phone = e.ItemIndex >= 0 && e.ItemIndex < items.Count ? items[e.ItemIndex] : "";
                // The first column is the 1-based row number with thousands separators.
                e.Item = new ListViewItem(new[] { (e.ItemIndex + 1).ToString("N0"), phone });
            };
            return list;
        }

        /// <summary>
        /// Returns 1 to append extracted numbers, 2 to replace, 3 to merge with deduplication and
        /// sorting, or 0 on cancel.
        /// </summary>
        public static int ShowFileProcessMode(IWin32Window owner)
        {
            using (Form f = BaseForm("文件处理", 470, 285))
            {
                GroupBox group = new GroupBox { Text = "选择处理结果", Location = new Point(15, 15), Size = new Size(430, 165) };
                RadioButton append = new RadioButton { Text = "提取号码并追加到原始号码", Checked = true, Location = new Point(24, 34), AutoSize = true };
                RadioButton replace = new RadioButton { Text = "提取号码并替换原始号码", Location = new Point(24, 74), AutoSize = true };
                RadioButton merge = new RadioButton { Text = "合并现有号码，去重并升序整理", Location = new Point(24, 114), AutoSize = true };
                group.Controls.AddRange(new Control[] { append, replace, merge });
                Button ok = DialogButton("开始处理", DialogResult.OK, 255, 195), cancel = DialogButton("取消", DialogResult.Cancel, 355, 195);
                f.Controls.Add(group); f.Controls.Add(ok); f.Controls.Add(cancel); f.AcceptButton = ok; f.CancelButton = cancel;
                if (f.ShowDialog(owner) != DialogResult.OK) return 0;
                // Append is checked by default, so it is the fallback when neither other option is
                // checked.
                return replace.Checked ? 2 : merge.Checked ? 3 : 1;
            }
        }

        /// <summary>
        /// Returns an edited settings object on OK, or null on cancel; this method does not change
        /// current.
        /// </summary>
        public static AppSettings ShowSettings(IWin32Window owner, AppSettings current)
        {
            using (Form f = BaseForm("设置", 560, 330))
            {
                // All edits go into draft, and its fields are written only after OK.
                AppSettings draft = current.Clone();
                Label batch = new Label { Text = "分批导出每个文件数量", Location = new Point(25, 35), AutoSize = true };
                // The batch size is clamped to 100–10,000,000 before being assigned, since
                // NumericUpDown throws when Value is out of range.
                NumericUpDown batchBox = new NumericUpDown { Location = new Point(245, 30), Width = 250, Minimum = 100, Maximum = 10000000, ThousandsSeparator = true, Value = Math.Max(100, Math.Min(10000000, draft.BatchSize)) };
                Label black = new Label { Text = "黑名单文件", Location = new Point(25, 90), AutoSize = true };
                TextBox blackBox = new TextBox { Location = new Point(25, 120), Width = 390, Text = draft.BlacklistPath };
                Button browse = DialogButton("浏览...", DialogResult.None, 425, 117);
                browse.Click += (s, e) => { using (OpenFileDialog d = new OpenFileDialog { Filter = "黑名单 (*.txt;*.csv)|*.txt;*.csv" }) if (d.ShowDialog(f) == DialogResult.OK) blackBox.Text = d.FileName; };
                Label tip = new Label { Text = "设置会保存到本机用户目录，重启程序后继续生效。", Location = new Point(25, 170), AutoSize = true, ForeColor = Color.DimGray };
                Button reset = DialogButton("恢复默认", DialogResult.None, 25, 225);
                // Reset only changes the controls, setting the batch size to 100000 and clearing
                // the path; nothing is saved unless OK follows.
                reset.Click += (s, e) => { batchBox.Value = 100000; blackBox.Text = ""; };
                Button ok = DialogButton("保存", DialogResult.OK, 345, 225), cancel = DialogButton("取消", DialogResult.Cancel, 445, 225);
                f.Controls.AddRange(new Control[] { batch, batchBox, black, blackBox, browse, tip, reset, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                if (f.ShowDialog(owner) != DialogResult.OK) return null;
                // The blacklist path is trimmed, so a path of only spaces becomes empty.
                draft.BatchSize = (int)batchBox.Value; draft.BlacklistPath = blackBox.Text.Trim();
                return draft;
            }
        }
        /// <summary>
        /// Shared frame for the hand-laid dialogs: a fixed, centred, DPI-scaled window with no
        /// minimize or maximize box, using the executable's icon and theme colours.
        /// </summary>
        private static Form BaseForm(string title, int width, int height)
        {
            Form f = new Form
            {
                Text = title + " - 快客号码魔方",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(width, height),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false,
                Font = UiFont,
                AutoScaleMode = AutoScaleMode.Dpi,
                BackColor = Theme.Window, ForeColor = Theme.Text,
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)
            };
            // Theme.PrepareDialog runs on the finished form before it is returned.
            Theme.PrepareDialog(f, true);
            return f;
        }
        /// <summary>
        /// Creates a 90 × 32 themed button at the given position; OK buttons get the primary style
        /// and the rest the normal style.
        /// </summary>
        private static Button DialogButton(string text, DialogResult result, int x, int y)
        {
            return new SoftButton
            {
                Text = text,
                DialogResult = result,
                Location = new Point(x, y),
                Size = new Size(90, 32),
                Font = UiFont,
                Kind = result == DialogResult.OK ? SoftButtonKind.Primary : SoftButtonKind.Normal
            };
        }
        /// <summary>
        /// Gives an exact match count for samples up to 20,000 numbers and a sampled estimate above
        /// that, so the preview cost stays bounded.
        /// </summary>
        private static string Preview(IList<string> sample, Predicate<string> match)
        {
            if (sample.Count == 0) return "预计匹配：0 个";
            // Up to 20,000 numbers, every one is tested and the count is exact.
            if (sample.Count <= 20000) return "预计匹配：" + sample.Count(x => match(x)).ToString("N0") + " 个";
            // Larger samples test 20,000 evenly spaced numbers: for 100,000 numbers the step is 5,
            // so indices 0, 5, …, 99995 are checked.
            int hit = 0, check = 20000; double step = sample.Count / (double)check;
            // Math.Min keeps the computed index within the last valid position.
            for (int i = 0; i < check; i++) if (match(sample[Math.Min(sample.Count - 1, (int)(i * step))])) hit++;
            // The hit rate is scaled to the full sample: 300 hits × 100,000 / 20,000 gives an
            // estimate of 1,500.
            long estimate = (long)Math.Round(hit * (double)sample.Count / check);
            return "抽样预计匹配：约 " + estimate.ToString("N0") + " 个";
        }
    }
}
