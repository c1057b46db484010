/*
 * Shows a modal dialog that groups a list of phone numbers by their first 3 to 7 digits and lets
 * the user tick groups before choosing an export or move action. Picking a digit count runs
 * compute, which counts the groups on a BackgroundWorker. Where the segment database has matches,
 * it also gathers carrier and location. When the worker completes, all groups are ticked and the
 * filtered, sorted view list is rebuilt; the virtual ListView draws only from that list. The local
 * closures share state: all rows, the view, the ticked codes and their total, and a generation
 * counter that voids stale worker callbacks. Show returns the ticked codes as a
 * SegmentExportChoice, or null on cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NumCube
{
    /// <summary>
    /// 前 3～7 位号段查看与导出窗口：查看号段列表、勾选、搜索，
    /// 并可将勾选结果「分别导出」或「合并导出」为一个文件，或执行调用方给出的移动操作。
    /// 大文件性能要点：
    /// 1. 列表是虚拟列表（VirtualMode），只会绘制可见行。
    /// 2. 号段统计在后台线程进行，每 32768 条回报一次进度；同一号段连续命中同一条数据库记录时跳过比较。
    /// 3. 切换位数或关闭窗口会取消进行中的统计，且用 generation 计数器丢弃迟到的结果。
    /// </summary>
    internal static class SegmentExplorerDialog
    {
        // ---------------- 一行号段 ----------------

        private sealed class Row
        {
            /// <summary>
            /// One group of numbers sharing the same first N digits; compute builds one per
            /// distinct code, and the -1 code collects every unrecognised number.
            /// </summary>
            public int Code;          // 前 N (3..7) 位号段编码；无法识别的为 -1
            public string Prefix;     // 前 N 位号码文本，用于显示与搜索
            public int Count;
            public string Carrier;    // 号段内首条命中记录的运营商；null 表示没有命中数据库记录
            public string Province;
            public string City;
            /// <summary>
            /// The Mixed flags start false, and the worker can only set them, never clear them.
            /// They record that a later, different database record disagreed with the first
            /// record's value.
            /// </summary>
            public bool MixedCarrier;
            public bool MixedProvince;
            public bool MixedCity;
            public SegmentRecord Last; // 上一条命中的数据库记录；相同记录直接跳过
        }

        /// <summary>
        /// Turns the first length characters into an integer, for example ("13812345678", 3) gives
        /// 138. Within one length, each digit prefix gets its own code, leading zeros included
        /// ("012" gives 12). A null string, one shorter than length, or any non-digit among those
        /// characters returns -1.
        /// </summary>
        internal static int PrefixCode(string phone, int length)
        {
            if (phone == null || phone.Length < length) return -1;
            int code = 0;
            for (int i = 0; i < length; i++)
            {
                int d = phone[i] - '0';
                if (d < 0 || d > 9) return -1;
                code = code * 10 + d;
            }
            return code;
        }

        /// <summary>
        /// Builds the form, wires every handler, and only then ticks the first length button so
        /// that the first count starts. It blocks in ShowDialog and returns the choice only when
        /// the dialog closes with OK.
        /// </summary>
        public static SegmentExportChoice Show(IWin32Window owner, IList<string> numbers, SegmentDatabase db, string sourceName, string moveText)
        {
            // The using block disposes the form and its child controls when Show returns,
            // including the early return through ShowDialog.
            using (Form f = new Form
            {
                Text = "按号段查看与导出 - 星帆号码魔方",
                StartPosition = FormStartPosition.CenterParent,
                ClientSize = new Size(980, 700),
                MinimumSize = new Size(820, 520),
                FormBorderStyle = FormBorderStyle.Sizable,
                MaximizeBox = true,
                MinimizeBox = false,
                ShowInTaskbar = false,
                Font = Theme.Ui(9.5f),
                AutoScaleMode = AutoScaleMode.Dpi,
                BackColor = Theme.Window,
                ForeColor = Theme.Text
            })
            {
            Theme.PrepareDialog(f, false);
            // Four rows: a fixed title block, a fixed toolbar, the list taking all remaining
            // height, and a fixed footer with the summary, progress and action buttons.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(16, 12, 16, 12), BackColor = Theme.Window };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 92));

            var intro = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            intro.Controls.Add(new Label { Text = "按号段查看与导出", AutoSize = true, Location = new Point(0, 0), Font = Theme.UiBold(13), ForeColor = Theme.Text });
            intro.Controls.Add(new Label { Text = string.Format("来源：{0}，共 {1:N0} 条。选择号段位数后勾选要处理的号段，数量实时联动。", sourceName, numbers.Count), AutoSize = true, Location = new Point(2, 32), ForeColor = Theme.TextMuted });

            // 位数 + 搜索
            var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0, 4, 0, 0) };
            top.Controls.Add(new Label { Text = "号段位数", AutoSize = true, Padding = new Padding(0, 8, 6, 0), Margin = new Padding(0), Font = Theme.UiBold(9.5f) });
            // Each button's Tag holds its digit count (3 to 7); the CheckedChanged handler reads
            // it back into length.
            RadioButton[] lengthButtons = new RadioButton[5];
            for (int i = 0; i < 5; i++)
            {
                var rb = new RadioButton
                {
                    Text = "前" + (3 + i) + "位",
                    Tag = 3 + i,
                    Appearance = Appearance.Button,
                    FlatStyle = FlatStyle.Flat,
                    AutoSize = false,
                    Size = new Size(64, 32),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Margin = new Padding(2, 2, 2, 2),
                    BackColor = Theme.Surface,
                    ForeColor = Theme.Text,
                    Cursor = Cursors.Hand
                };
                rb.FlatAppearance.BorderColor = Theme.BorderStrong;
                rb.FlatAppearance.CheckedBackColor = Theme.AccentSoft;
                rb.FlatAppearance.MouseOverBackColor = Theme.AccentSoft;
                lengthButtons[i] = rb;
                top.Controls.Add(rb);
            }
            top.Controls.Add(new Label { Text = "搜索号段", AutoSize = true, Padding = new Padding(18, 8, 6, 0), Margin = new Padding(0) });
            // MaxLength 7 matches the longest prefix length, so a search string can never be
            // longer than a full prefix.
            TextBox search = new TextBox { Width = 130, Margin = new Padding(0, 5, 10, 0), MaxLength = 7 };
            top.Controls.Add(search);

            SoftButton selectAll = MakeButton("全选当前", SoftButtonKind.Normal);
            SoftButton invert = MakeButton("反选当前", SoftButtonKind.Normal);
            SoftButton clear = MakeButton("全部取消", SoftButtonKind.Normal);
            top.Controls.Add(selectAll);
            top.Controls.Add(invert);
            top.Controls.Add(clear);

            // In VirtualMode the list holds no items of its own; every visible row is asked for
            // through RetrieveVirtualItem, and VirtualListSize must be kept equal to view.Count.
            ListView list = new ListView
            {
                Dock = DockStyle.Fill,
                VirtualMode = true,
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                GridLines = false,
                BorderStyle = BorderStyle.FixedSingle,
                Font = Theme.Ui(10),
                Margin = new Padding(0, 4, 0, 4),
                BackColor = Theme.Surface,
                ForeColor = Theme.Text
            };
            list.Columns.Add("选择", 60, HorizontalAlignment.Center);
            list.Columns.Add("号段 ▲▼", 130);
            list.Columns.Add("号码数量 ▲▼", 140, HorizontalAlignment.Right);
            list.Columns.Add("占比", 90, HorizontalAlignment.Right);
            list.Columns.Add("运营商", 150);
            list.Columns.Add("归属地", 330);

            // 底部：摘要 + 进度 + 按钮
            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            bottom.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var statusRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
            Label summary = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = Theme.UiBold(10),
                ForeColor = Theme.Text,
                AutoEllipsis = true,
                Text = "正在统计号段…"
            };
            LiveProgressBar progress = new LiveProgressBar
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 10, 0, 10),
                StatusText = ""
            };
            statusRow.Controls.Add(summary, 0, 0);
            statusRow.Controls.Add(progress, 1, 0);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0, 4, 0, 0) };
            SoftButton cancel = MakeButton("取消", SoftButtonKind.Normal);
            SoftButton exportSeparate = MakeButton("分别导出（每个号段一个文件）", SoftButtonKind.Primary);
            SoftButton exportMerged = MakeButton("合并导出为一个文件", SoftButtonKind.Normal);
            // The move action appears only when the caller passes non-empty text; otherwise the
            // button stays hidden.
            SoftButton move = MakeButton(moveText ?? "", SoftButtonKind.Normal);
            move.Visible = !string.IsNullOrEmpty(moveText);
            actions.Controls.Add(cancel);
            actions.Controls.Add(exportSeparate);
            actions.Controls.Add(exportMerged);
            actions.Controls.Add(move);

            bottom.Controls.Add(statusRow, 0, 0);
            bottom.Controls.Add(actions, 0, 1);

            root.Controls.Add(intro, 0, 0);
            root.Controls.Add(top, 0, 1);
            root.Controls.Add(list, 0, 2);
            root.Controls.Add(bottom, 0, 3);
            f.Controls.Add(root);

            // ---------------- 交互状态 ----------------
            var allRows = new List<Row>();        // 当前位数下所有号段
            var view = new List<Row>();           // 搜索过滤后的可见号段
            // Ticks are stored by segment code rather than by list index, so they survive sorting
            // and search filtering; -1 is a valid key for the unrecognised group.
            var checkedCodes = new HashSet<int>();
            // Running total of numbers in the ticked segments. toggle adjusts it step by step;
            // bulk changes rebuild it through recount.
            long checkedCount = 0;
            int length = 3;
            // Bumped by each compute and by FormClosing; a callback whose captured generation no
            // longer matches belongs to a superseded or closed run and does nothing.
            int generation = 0;
            bool computing = false;
            // Starts sorted by count, largest first; only column 1 (prefix) and column 2 (count)
            // are sortable.
            int sortColumn = 2;
            bool sortAscending = false;
            BackgroundWorker counter = null;
            SegmentExportChoice result = null;

            // Action buttons need a finished count and at least one tick; the select buttons need
            // only a finished count. While computing it stops before touching the summary text, so
            // the progress message stays.
            Action updateSummary = delegate
            {
                bool enabled = !computing;
                exportSeparate.Enabled = exportMerged.Enabled = move.Enabled = (enabled && checkedCodes.Count > 0);
                selectAll.Enabled = invert.Enabled = clear.Enabled = enabled;
                if (computing) return;
                // Percentage of the whole input, for example 1,500 ticked numbers out of 6,000
                // shows 25.0; an empty input gives 0 rather than dividing by zero.
                double pct = numbers.Count == 0 ? 0 : checkedCount * 100.0 / numbers.Count;
                summary.Text = checkedCodes.Count == 0
                    ? string.Format("共 {0:N0} 个号段，尚未勾选。单击某一行即可勾选。", allRows.Count)
                    : string.Format("已勾选 {0:N0} / {1:N0} 个号段 · {2:N0} 条号码（占 {3}%）",
                        checkedCodes.Count, allRows.Count, checkedCount, pct.ToString("0.0"));
            };

            // Sums Count over all rows whose code is ticked, including rows hidden by the search,
            // so the total always reflects every tick.
            Action recount = delegate
            {
                long total = 0;
                foreach (Row r in allRows)
                    if (checkedCodes.Contains(r.Code))
                        total += r.Count;
                checkedCount = total;
            };

            // Rebuilds view from allRows using an ordinal prefix match, for example "139" keeps
            // 1390 through 1399 at length 4. It then sorts, resizes the virtual list and repaints.
            Action refreshView = delegate
            {
                string onlyDigits = search.Text.Trim();
                view.Clear();
                foreach (Row r in allRows)
                    if (onlyDigits.Length == 0 || r.Prefix.StartsWith(onlyDigits, StringComparison.Ordinal))
                        view.Add(r);
                if (sortColumn == 1)
                    view.Sort(delegate(Row a, Row b) { return sortAscending ? string.CompareOrdinal(a.Prefix, b.Prefix) : string.CompareOrdinal(b.Prefix, a.Prefix); });
                else
                    view.Sort(delegate(Row a, Row b)
                    {
                        // Ties on count fall back to ascending prefix, so equal-count rows keep a
                        // stable order whichever direction is chosen.
                        int o = sortAscending ? a.Count.CompareTo(b.Count) : b.Count.CompareTo(a.Count);
                        if (o == 0) return string.CompareOrdinal(a.Prefix, b.Prefix);
                        return o;
                    });
                list.VirtualListSize = view.Count;
                list.Invalidate();
            };

            Action compute = null;
            compute = delegate
            {
                // The generation and length are captured now; later clicks change the shared
                // variables, but this run keeps its own copies.
                int myGeneration = ++generation;
                int wantedLength = length;
                // CancelAsync only asks the old worker to stop at its next check; any result it
                // still delivers is dropped by the generation test.
                if (counter != null && counter.IsBusy) counter.CancelAsync();
                computing = true;
                allRows.Clear();
                view.Clear();
                // Ticks are reset because codes from another prefix length mean different
                // segments.
                checkedCodes.Clear();
                checkedCount = 0;
                list.VirtualListSize = 0;
                summary.Text = "正在统计号段…";
                progress.Visible = true;
                progress.SetPercent(0);
                progress.StatusText = "0%";
                updateSummary();

                // A fresh worker per run; counter always points at the newest one so FormClosing
                // and the next compute can cancel it.
                BackgroundWorker bw = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
                counter = bw;
                bw.DoWork += delegate(object s, DoWorkEventArgs e)
                {
                    Dictionary<int, Row> groups = new Dictionary<int, Row>();
                    int total = numbers.Count;
                    for (int i = 0; i < total; i++)
                    {
                        // Masking with 32767 is true when i is a multiple of 32768, so
                        // cancellation and progress are checked only that often rather than for
                        // every number.
                        if ((i & 32767) == 0)
                        {
                            if (bw.CancellationPending) { e.Cancel = true; return; }
                            // The long cast keeps i * 100 from overflowing for very large lists;
                            // for example i = 65536 of 200000 reports 32. Math.Max avoids dividing
                            // by zero.
                            bw.ReportProgress((int)((long)i * 100 / Math.Max(1, total)));
                        }
                        string phone = numbers[i];
                        int prefixCode = SegmentExplorerDialog.PrefixCode(phone, wantedLength);
                        Row row;
                        // The first number seen for a code creates its row. Its Prefix is that
                        // number's first N characters, or the unrecognised label for code -1.
                        if (!groups.TryGetValue(prefixCode, out row))
                        {
                            row = new Row { Code = prefixCode, Prefix = prefixCode < 0 ? "（无法识别）" : phone.Substring(0, wantedLength) };
                            groups.Add(prefixCode, row);
                        }
                        row.Count++;
                        SegmentRecord rec;
                        // Rows whose numbers never match the database keep Carrier, Province and
                        // City null, which the list shows as unknown.
                        if (db != null && db.TryGet(phone, out rec))
                        {
                            // 同一条特征对象 = 同一个数据库记录：跳过全部逐条解析
                            if (!object.ReferenceEquals(rec, row.Last))
                            {
                                string carrier = NumberGenerator.CarrierCategory(rec.Carrier);
                                // The first matched record sets the row's values; each later,
                                // different record is only compared against them to raise the
                                // Mixed flags.
                                if (row.Last == null)
                                {
                                    row.Carrier = carrier;
                                    row.Province = rec.Province;
                                    row.City = rec.City;
                                }
                                else
                                {
                                    // The carrier is compared after mapping through
                                    // CarrierCategory, so records whose raw carrier text maps to
                                    // the same category do not mark the row mixed.
                                    if (!row.MixedCarrier && row.Carrier != carrier) row.MixedCarrier = true;
                                    if (!row.MixedProvince && row.Province != rec.Province) row.MixedProvince = true;
                                    if (!row.MixedCity && row.City != rec.City) row.MixedCity = true;
                                }
                                row.Last = rec;
                            }
                        }
                    }
                    // The result is a snapshot list handed to the UI thread; the dictionary itself
                    // is never shared.
                    e.Result = groups.Values.ToList();
                };
                bw.ProgressChanged += delegate(object s, ProgressChangedEventArgs e)
                {
                    // Progress from a superseded run or a disposed form is ignored, so an old
                    // worker cannot move the bar of a newer count.
                    if (myGeneration != generation || f.IsDisposed) return;
                    progress.SetPercent(e.ProgressPercentage);
                    progress.StatusText = e.ProgressPercentage + "%";
                };
                bw.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e)
                {
                    // Only the newest run on a live form reaches the code below; it clears
                    // computing and hides the bar before looking at the outcome.
                    if (myGeneration != generation || f.IsDisposed) return;   // 窗口已关闭或已开始更晚的统计：丢弃
                    computing = false;
                    progress.Visible = false;
                    if (e.Error != null)
                    {
                        AppLog.Error("号段统计失败", e.Error);
                        updateSummary();
                        summary.Text = "号段统计失败：" + e.Error.Message;
                        return;
                    }
                    // A cancelled run that is still current leaves the list empty and just
                    // re-enables the controls.
                    if (e.Cancelled) { updateSummary(); return; }
                    allRows.AddRange((List<Row>)e.Result);
                    // Every segment starts ticked after a count, so the default choice is all
                    // numbers.
                    foreach (Row r in allRows) checkedCodes.Add(r.Code);
                    recount();
                    refreshView();
                    updateSummary();
                };
                bw.RunWorkerAsync();
            };

            // Out-of-range indexes get a blank six-cell item rather than an exception, so a
            // repaint that asks past the end of view still works.
            list.RetrieveVirtualItem += delegate(object s, RetrieveVirtualItemEventArgs e)
            {
                if (e.ItemIndex < 0 || e.ItemIndex >= view.Count)
                {
                    e.Item = new ListViewItem(new[] { "", "", "", "", "", "" });
                    return;
                }
                Row r = view[e.ItemIndex];
                // Unknown takes priority, then the mixed wording, then the single value; for
                // example a province with several cities shows as the province followed by the
                // several-cities note.
                string carrier = r.Carrier == null ? "未知" : (r.MixedCarrier ? "多个运营商" : r.Carrier);
                string area = r.Province == null ? "未知" : (r.MixedProvince ? "多个省份" : (r.MixedCity ? r.Province + "（多个城市）" : r.Province + " " + r.City));
                double pct = numbers.Count == 0 ? 0 : r.Count * 100.0 / numbers.Count;
                bool selected = checkedCodes.Contains(r.Code);
                ListViewItem item = new ListViewItem(new[] { selected ? "☑" : "☐", r.Prefix, r.Count.ToString("N0"), pct.ToString("0.00") + "%", carrier, area });
                if (selected) item.BackColor = Color.FromArgb(244, 246, 250);
                e.Item = item;
            };

            // Ignored during a count and for indexes outside view; otherwise it flips one row's
            // tick and redraws only that row.
            Action<int> toggle = delegate(int index)
            {
                if (computing || index < 0 || index >= view.Count) return;
                Row r = view[index];
                // HashSet.Add returns false when the code is already present, and that case
                // becomes a removal, so one call toggles and keeps checkedCount in step.
                if (checkedCodes.Add(r.Code)) checkedCount += r.Count; else { checkedCodes.Remove(r.Code); checkedCount -= r.Count; }
                list.RedrawItems(index, index, false);
                updateSummary();
            };
            // A left click on any cell of a row toggles it; clicks on empty space find no item and
            // do nothing.
            list.MouseClick += delegate(object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                ListViewItem hit = list.GetItemAt(e.X, e.Y);
                if (hit != null) toggle(hit.Index);
            };
            // Space toggles the focused selection; SuppressKeyPress keeps the ListView from also
            // handling the key.
            list.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode != Keys.Space || list.SelectedIndices.Count == 0) return;
                toggle(list.SelectedIndices[0]);
                e.Handled = true;
                e.SuppressKeyPress = true;
            };
            list.ColumnClick += delegate(object s, ColumnClickEventArgs e)
            {
                if (computing || (e.Column != 1 && e.Column != 2)) return;
                if (sortColumn == e.Column) sortAscending = !sortAscending;
                else { sortColumn = e.Column; sortAscending = e.Column == 1; }
                refreshView();
            };

            // During a count allRows is empty, so filtering waits; RunWorkerCompleted applies the
            // current search text when it rebuilds the view.
            search.TextChanged += delegate { if (!computing) refreshView(); };
            selectAll.Click += delegate
            {
                // Only rows in the filtered view are added, but recount then totals ticks across
                // all rows.
                foreach (Row r in view) checkedCodes.Add(r.Code);
                recount();
                list.Invalidate();
                updateSummary();
            };
            invert.Click += delegate
            {
                foreach (Row r in view)
                    if (!checkedCodes.Add(r.Code)) checkedCodes.Remove(r.Code);
                recount();
                list.Invalidate();
                updateSummary();
            };
            // Clears every tick, visible or not, so the total can be set to zero directly without
            // a recount.
            clear.Click += delegate
            {
                checkedCodes.Clear();
                checkedCount = 0;
                list.Invalidate();
                updateSummary();
            };

            foreach (RadioButton rb in lengthButtons)
            {
                // A per-iteration copy so each handler reads its own button rather than a shared
                // loop variable.
                RadioButton current = rb;
                current.CheckedChanged += delegate
                {
                    // The buttons share a container, so checking one unchecks another and fires
                    // this handler for both; only the newly checked button starts a count.
                    if (!current.Checked) return;
                    length = (int)current.Tag;
                    // The search is cleared before recomputing so that a prefix typed for one
                    // length does not filter segments of another.
                    search.Clear();
                    compute();
                };
            }

            // Refuses while counting or with nothing ticked, which matches the disabled buttons,
            // then copies the ticks into the result before closing with OK.
            Action<int> finish = delegate(int action)
            {
                if (computing || checkedCodes.Count == 0) return;
                SegmentExportChoice choice = new SegmentExportChoice();
                choice.Action = action;
                choice.Length = length;
                // All is true only when every segment at this length is ticked, regardless of the
                // search filter.
                choice.All = checkedCodes.Count == allRows.Count;
                choice.Count = checkedCount;
                choice.SegmentCount = checkedCodes.Count;
                // Codes are copied in HashSet enumeration order, which follows neither the sort
                // nor the view.
                foreach (int code in checkedCodes) choice.Codes.Add(code);
                result = choice;
                f.DialogResult = DialogResult.OK;
                f.Close();
            };
            exportSeparate.Click += delegate { finish(SegmentExportChoice.SeparateFiles); };
            exportMerged.Click += delegate { finish(SegmentExportChoice.MergedFile); };
            move.Click += delegate { finish(SegmentExportChoice.MoveToOther); };
            cancel.Click += delegate { f.DialogResult = DialogResult.Cancel; f.Close(); };
            // Escape triggers the cancel button, which closes with Cancel, so Show returns null.
            f.CancelButton = cancel;
            // This runs on every close, OK included, so no late worker callback touches controls
            // that the using block is about to dispose.
            f.FormClosing += delegate
            {
                generation++;            // 使迟到的回调失效
                if (counter != null && counter.IsBusy) counter.CancelAsync();
            };

            // Checking the first button fires its CheckedChanged handler and starts the first
            // count before the dialog appears; this must follow the handler wiring above.
            lengthButtons[0].Checked = true;
            return f.ShowDialog(owner) == DialogResult.OK ? result : null;
            }
        }

        /// <summary>
        /// Shared style for every dialog button: fixed 34-pixel height with automatic width from
        /// the text plus horizontal padding.
        /// </summary>
        private static SoftButton MakeButton(string text, SoftButtonKind kind)
        {
            return new SoftButton
            {
                Text = text,
                Kind = kind,
                AutoSize = true,
                MinimumSize = new Size(0, 34),
                Height = 34,
                Font = Theme.Ui(9.5f),
                Margin = new Padding(3, 2, 3, 2),
                Padding = new Padding(12, 0, 12, 0)
            };
        }
    }
}
