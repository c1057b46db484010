/*
 * Builds and shows a modal WinForms dialog that collects the settings for generating lucky phone
 * numbers. The left column holds the segment scope filter. The right column holds the pattern
 * board and custom tails, optional include and exclude conditions, and a footer with the target
 * count, sort order and buttons. Two closures keep the labels current: refresh re-runs the scope
 * match into a shared segment list, and updateSummary rebuilds the summary line and the condition
 * hint. The generate handler validates the input, copies every control's state and the matched
 * segments into a LuckyNumberOptions, and closes with OK. Show then returns that object, or null
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NumCube
{
    internal static class LuckyNumberDialog
    {
        /// <summary>
        /// Pattern ids handed to PatternBoard.SelectOnly when the common-patterns button is
        /// clicked.
        /// </summary>
        private static readonly string[] Hot = new[] { "AAA", "AAAA", "AABB", "ABAB", "ABBA", "ABCD" };

        /// <summary>
        /// Maps a scope combo's index to a NiceScope in the order the combos list their items: 1
        /// gives Tail6 and 2 gives WholeNumber. Every other index, including 0 and -1 when nothing
        /// is selected, falls back to Tail4.
        /// </summary>
        private static NiceScope ScopeOf(ComboBox combo)
        {
            return combo.SelectedIndex == 1 ? NiceScope.Tail6 : combo.SelectedIndex == 2 ? NiceScope.WholeNumber : NiceScope.Tail4;
        }

        /// <summary>
        /// Counts custom tails by splitting on ASCII and full-width commas, spaces and semicolons,
        /// the enumeration comma, line breaks and tabs, then keeping tokens of 1 to 7 digits. Null
        /// counts as empty and gives 0. For "888, 1314，abc" the tokens are "888", "1314" and "abc",
        /// so the result is 2. Invalid tokens are skipped silently, and a repeated tail is counted
        /// each time.
        /// </summary>
        private static int CountTails(string text)
        {
            int count = 0;
            foreach (string item in (text ?? "").Split(new[] { ',', '，', ' ', '　', ';', '；', '、', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The explicit '0'..'9' range accepts only ASCII digits, so full-width or other
                // Unicode digits make a token not count.
                if (item.Length >= 1 && item.Length <= 7 && item.All(c => c >= '0' && c <= '9'))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>打开「靓号生成」界面，收集生成靓号所用的选项。</summary>
        /// <param name="db">号段数据库。</param>
        /// <returns>点取消返回 null；点生成靓号后返回当前选项。</returns>
        public static LuckyNumberOptions Show(IWin32Window owner, SegmentDatabase db)
        {
            Func<int, int> S = DialogKit.S;
            int width = 1240, height = 830;
            int minWidth = 1040, minHeight = 660;
            // The using block disposes the form after ShowDialog returns. The result object is
            // built before the form closes, so it is still usable afterwards.
            using (Form form = DialogKit.NewForm("靓号生成", width, height, minWidth, minHeight))
            {
                // The fixed S(336) first column holds the scope card, and the percent column gives
                // all remaining width to the right-hand stack.
                GlassTable layout = DialogKit.Table(2, 1);
                layout.Padding = new Padding(S(16), S(14), S(16), S(6));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, S(336)));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

                CardPanel scopeCard = DialogKit.Card("号码范围");
                scopeCard.Step = 1;
                scopeCard.Margin = new Padding(0, 0, S(14), 6);
                ScopeFilter scope = new ScopeFilter(db, "号段前缀", "如 139，留空不限");
                scopeCard.Controls.Add(scope.Root);

                // The three rows are the pattern card, which takes the leftover height, then the
                // conditions card and the footer bar, which get fixed heights.
                GlassTable right = DialogKit.Table(1, 3);
                right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                right.RowStyles.Add(new RowStyle(SizeType.Absolute, 76 + S(138)));
                right.RowStyles.Add(new RowStyle(SizeType.Absolute, 32 + S(66)));

                CardPanel styleCard = DialogKit.Card("靓号形态", "命中任意一种即可");
                styleCard.Step = 2;
                styleCard.Margin = new Padding(0, 0, 0, 10);
                SoftButton hotChips = DialogKit.Button("常用靓号"), allAaaa = DialogKit.Button("全部连号");
                SoftButton allAbcd = DialogKit.Button("全部顺子"), clear = DialogKit.Button("清空");
                foreach (SoftButton button in new[] { hotChips, allAaaa, allAbcd, clear })
                {
                    button.Margin = new Padding(0);
                }
                styleCard.AddHeaderControls(hotChips, allAaaa, allAbcd, clear);

                GlassTable style = DialogKit.Table(1, 3);
                style.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                style.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                style.RowStyles.Add(new RowStyle(SizeType.Absolute, S(28)));
                style.RowStyles.Add(new RowStyle(SizeType.Absolute, S(40)));

                GlassPanel board = new GlassPanel();
                board.Dock = DockStyle.Fill;
                board.AutoScroll = true;
                board.Margin = new Padding(0);
                board.BackColor = Color.Transparent;

                PatternBoard patternBoard = new PatternBoard();
                // Top docking with a fixed height inside the AutoScroll panel lets the board
                // scroll when the card is shorter than S(300).
                patternBoard.Dock = DockStyle.Top;
                patternBoard.Font = Theme.Ui(9.5f);
                patternBoard.Height = S(300);
                // "AAAA" starts selected, so the summary shows one pattern on first display rather
                // than the empty-selection text.
                patternBoard.SetPatterns(NiceNumberEngine.Patterns, new[] { "AAAA" });
                board.Controls.Add(patternBoard);

                InputBox custom = new InputBox();
                custom.Placeholder = "如 888, 1314, 520";
                custom.Dock = DockStyle.Fill;

                style.Controls.Add(board, 0, 0);
                style.Controls.Add(DialogKit.FieldLabel("自定义尾号（可与上面同时使用，多个用逗号分隔）"), 0, 1);
                style.Controls.Add(custom, 0, 2);
                styleCard.Controls.Add(style);

                CardPanel moreCard = DialogKit.Card("附加条件", "可选，未设置");
                moreCard.Step = 3;
                moreCard.Margin = new Padding(0, 0, 0, 10);

                GlassTable more = DialogKit.Table(1, 2);
                more.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                more.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
                more.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));

                GlassFlow includeRow = DialogKit.Flow();

                InputBox contains = new InputBox();
                contains.DigitsOnly = true;
                contains.MaxLength = 7;
                contains.Placeholder = "如 88";
                ComboBox containsScope = DialogKit.Choice("后四位", "后六位", "整号");
                InputBox perSegment = new InputBox();
                perSegment.DigitsOnly = true;
                perSegment.MaxLength = 5;
                // The text "0" is read back as 0, which the field label and the summary treat as
                // no per-segment limit.
                perSegment.Text = "0";
                ChipCheck needLucky = new ChipCheck("后四位须含 6 / 8 / 9");
                needLucky.Margin = new Padding(0, S(24), 0, 0);
                includeRow.Controls.Add(DialogKit.Field("必须包含数字串", contains, S(132)));
                includeRow.Controls.Add(DialogKit.Field("包含范围", containsScope, S(104)));
                includeRow.Controls.Add(DialogKit.Field("每个号段最多取（0＝不限）", perSegment, S(176)));
                includeRow.Controls.Add(needLucky);

                GlassFlow digitRow = new GlassFlow();
                digitRow.WrapContents = false;
                digitRow.Margin = new Padding(0);
                digitRow.Padding = new Padding(0);
                digitRow.BackColor = Color.Transparent;
                // The chips are indexed by digit, so digitChips[4] is the chip the one-click no-4
                // button checks. Each chip's Text is its single digit, and the generate handler
                // reads that digit back as a char.
                ChipCheck[] digitChips = new ChipCheck[10];
                for (int d = 0; d < 10; d++)
                {
                    digitChips[d] = new ChipCheck(d.ToString());
                    digitChips[d].Margin = new Padding(0, S(3), S(5), 0);
                    digitRow.Controls.Add(digitChips[d]);
                }
                ComboBox excludeScope = DialogKit.Choice("后四位", "后六位", "整号");
                SoftButton no4 = DialogKit.Button("一键不含 4");
                no4.Margin = new Padding(0, S(25), 0, 0);
                GlassFlow excludeRow = DialogKit.Flow();
                // The field width is ten times chip 0's width plus each chip's S(5) right margin,
                // which assumes every chip is as wide as chip 0.
                excludeRow.Controls.Add(DialogKit.Field("排除数字", digitRow, digitChips[0].Width * 10 + S(5) * 10));
                excludeRow.Controls.Add(DialogKit.Field("排除范围", excludeScope, S(104)));
                excludeRow.Controls.Add(no4);

                more.Controls.Add(includeRow, 0, 0);
                more.Controls.Add(excludeRow, 0, 1);
                moreCard.Controls.Add(more);

                GlassTable footer = DialogKit.Table(5, 1);
                footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                footer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

                GlassTable summaryBox = DialogKit.Table(1, 2);
                summaryBox.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                summaryBox.RowStyles.Add(new RowStyle(SizeType.Percent, 54f));
                summaryBox.RowStyles.Add(new RowStyle(SizeType.Percent, 46f));

                Label summary = DialogKit.Line("", Theme.Text, ContentAlignment.BottomLeft);
                summary.Font = Theme.UiBold(10.5f);
                Label match = DialogKit.Line("", Theme.TextMuted);
                summaryBox.Controls.Add(summary, 0, 0);
                summaryBox.Controls.Add(match, 0, 1);

                InputBox target = new InputBox();
                target.DigitsOnly = true;
                target.MaxLength = 7;
                target.Text = "10000";
                ComboBox sort = DialogKit.Choice("吉利度优先", "随机", "升序", "降序");
                SoftButton generate = DialogKit.Button("生成靓号", SoftButtonKind.Primary);
                generate.Font = Theme.UiBold(10.5f);
                generate.MinimumSize = new Size(S(124), S(44));
                generate.Margin = new Padding(S(4), S(18), 0, 0);
                SoftButton cancel = DialogKit.Button("取消");
                cancel.DialogResult = DialogResult.Cancel;
                cancel.MinimumSize = new Size(S(76), S(44));
                cancel.Margin = new Padding(S(8), S(18), 0, 0);

                footer.Controls.Add(summaryBox, 0, 0);
                footer.Controls.Add(DialogKit.Field("目标数量", target, S(128)), 1, 0);
                footer.Controls.Add(DialogKit.Field("排序", sort, S(128)), 2, 0);
                footer.Controls.Add(generate, 3, 0);
                footer.Controls.Add(cancel, 4, 0);

                CardPanel bar = DialogKit.Bar();
                bar.Tinted = true;
                bar.Margin = new Padding(0, 0, 0, 6);
                bar.Controls.Add(footer);

                right.Controls.Add(styleCard, 0, 0);
                right.Controls.Add(moreCard, 0, 1);
                right.Controls.Add(bar, 0, 2);

                layout.Controls.Add(scopeCard, 0, 0);
                layout.Controls.Add(right, 1, 0);

                // Shared by refresh, which replaces it, and by the generate handler, which reads
                // it. Both closures capture the variable, so generate always sees the most recent
                // match.
                List<SegmentRecord> matched = new List<SegmentRecord>();
                // Reads only the controls and writes two labels. It is hooked to the pattern
                // board, custom tails, contains text, per-segment limit, lucky-digit chip and the
                // digit chips, but not to the scope combos, target or sort, none of which appear
                // in the summary.
                Action updateSummary = delegate
                {
                    int styles = patternBoard.SelectedCount;
                    int tails = CountTails(custom.Text);
                    // With 3 patterns and custom text "888,1314", this gives "已选 3 种形态，2 个自定义尾号".
                    // With no patterns and no valid tails, it shows the prompt instead.
                    summary.Text = styles == 0 && tails == 0 ? "还没有选择靓号形态" : "已选 " + styles + " 种形态" + (tails > 0 ? "，" + tails + " 个自定义尾号" : "");
                    List<string> conditions = new List<string>();
                    if (contains.Text.Length > 0) conditions.Add("含 " + contains.Text);
                    string excluded = string.Concat(digitChips.Where(x => x.Checked).Select(x => x.Text));
                    if (excluded.Length > 0) conditions.Add("不含 " + excluded);
                    if (needLucky.Checked) conditions.Add("须含 6/8/9");
                    // A zero limit means unlimited, so it adds no condition.
                    if (perSegment.ReadInt(0, 0, 10000) > 0) conditions.Add("每段最多 " + perSegment.ReadInt(0, 0, 10000));
                    moreCard.Hint = conditions.Count == 0 ? "可选，未设置" : string.Join(" · ", conditions.ToArray());
                };
                Action refresh = delegate
                {
                    matched = scope.Match();
                    // The carrier check comes first. Otherwise, if fewer segments match than the
                    // database holds, the count is shown with thousands separators. A full match
                    // reads as all segments nationwide.
                    match.Text = !scope.AnyCarrier ? "请至少选择一个运营商" : matched.Count < db.Records.Count
                        ? string.Format("号码范围：{0:N0} 个号段", matched.Count) : "号码范围：全国全部号段";
                };
                scope.Changed += delegate { refresh(); };
                patternBoard.SelectionChanged += delegate { updateSummary(); };
                custom.TextChanged += delegate { updateSummary(); };
                contains.TextChanged += delegate { updateSummary(); };
                perSegment.TextChanged += delegate { updateSummary(); };
                needLucky.CheckedChanged += delegate { updateSummary(); };
                foreach (ChipCheck digit in digitChips)
                {
                    digit.CheckedChanged += delegate { updateSummary(); };
                }
                hotChips.Click += delegate { patternBoard.SelectOnly(Hot); };
                allAaaa.Click += delegate { patternBoard.AddGroup("连号"); };
                allAbcd.Click += delegate { patternBoard.AddGroup("顺子号"); };
                clear.Click += delegate { patternBoard.ClearSelection(); };
                // Only checks chip 4 and leaves the other digit chips as they are.
                no4.Click += delegate { digitChips[4].Checked = true; };

                LuckyNumberOptions result = null;
                generate.Click += delegate(object sender, EventArgs e)
                {
                    // The checks run in order: a pattern or tail, then a non-empty segment scope,
                    // then a valid target. Each failure shows a message and returns, which leaves
                    // the dialog open and result still null.
                    if (patternBoard.SelectedCount == 0 && CountTails(custom.Text) == 0)
                    {
                        MessageBox.Show(form, "请至少选择一种靓号形态，或填写自定义尾号。", "靓号生成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    if (matched.Count == 0)
                    {
                        MessageBox.Show(form, "号码范围内没有号段，请调整运营商、地区或前缀。", "靓号生成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Targets below 1 are rejected with the message below, which gives the
                    // accepted range as 1 to 1,000,000.
                    int targets = target.ReadInt(0, 0, 1000000);
                    if (targets < 1)
                    {
                        MessageBox.Show(form, "请填写目标数量（1～1,000,000）。", "靓号生成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Sort index 1 selects Random, 2 Ascending and 3 Descending. Index 0, the
                    // first item, and any other index select Score.
                    NiceSortMode sortMode = sort.SelectedIndex == 1 ? NiceSortMode.Random : sort.SelectedIndex == 2 ? NiceSortMode.Ascending : sort.SelectedIndex == 3 ? NiceSortMode.Descending : NiceSortMode.Score;
                    result = new LuckyNumberOptions();
                    result.TargetCount = targets;
                    result.Generate = true;
                    result.FilterExisting = false;
                    // The raw text is passed on unparsed. CountTails is used here only for
                    // validation and the summary.
                    result.CustomSuffixes = custom.Text;
                    result.MaxPerSegment = perSegment.ReadInt(0, 0, 10000);
                    result.ContainsText = contains.Text;
                    result.ContainsScope = ScopeOf(containsScope);
                    result.ExcludedScope = ScopeOf(excludeScope);
                    result.RequireLuckyDigit = needLucky.Checked;
                    // Lucky-digit preference is switched on only when ranking by score.
                    result.PreferLuckyDigits = sortMode == NiceSortMode.Score;
                    result.SortMode = sortMode;
                    foreach (ChipCheck digit in digitChips)
                    {
                        // Text[0] is the chip's digit character, '0' through '9'.
                        if (digit.Checked) result.ExcludedDigits.Add(digit.Text[0]);
                    }
                    // These are the segments from the last refresh, which reflects the scope
                    // filter as it stood when generate was clicked.
                    foreach (SegmentRecord record in matched)
                    {
                        result.Segments.Add(record.Segment);
                    }
                    foreach (string id in patternBoard.SelectedIds)
                    {
                        result.Rules.Add(id);
                    }
                    // DialogResult is set before Close so that ShowDialog returns OK and Show
                    // returns result.
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                };

                form.Controls.Add(layout);
                // Escape triggers the cancel button, whose Cancel DialogResult closes the form
                // without building a result.
                form.CancelButton = cancel;
                // The change handlers fire only on later edits, so both closures run once here to
                // fill the labels before first display.
                refresh();
                updateSummary();
                // Result is non-null only on the OK path, because generate sets it before setting
                // OK. Closing by the cancel button, Escape or the title bar returns null.
                return form.ShowDialog(owner) == DialogResult.OK ? result : null;
            }
        }
    }
}
