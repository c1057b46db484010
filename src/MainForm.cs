using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NumCube
{
    /// <summary>
    /// 主窗口：号码魔方（两个号码列表、生成与筛选）、文件处理、关于、联系客服、号码查询。
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The file is read from the application folder, not from the working directory.
        /// </summary>
        internal const string SegmentFile = "segments.tsv";

        internal readonly SegmentDatabase Database = new SegmentDatabase();
        internal AppSettings Settings;
        internal readonly PhoneGrid Original = new PhoneGrid(8), Target = new PhoneGrid(8);
        internal readonly LiveProgressBar Progress = new LiveProgressBar { Dock = DockStyle.Fill, StatusText = "就绪" };
        internal readonly Label StatusLine = DialogKit.Line("", Theme.Text2);
        internal readonly BrandedTabControl Tabs = new BrandedTabControl { Dock = DockStyle.Fill };
        internal readonly TextBox LookupInput = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = Theme.Mono(10.5f) };
        internal readonly ListView LookupList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, Font = Theme.Ui(9.5f) };
        internal readonly CarrierShareBar Share = new CarrierShareBar { Dock = DockStyle.Fill };
        internal readonly Label ShareCaption = DialogKit.Line("", Theme.Text2);
        private readonly Label aboutStatus = DialogKit.Line("", Theme.Text);
        private readonly TabPage supportPage = new TabPage("联系客服");

        /// <summary>
        /// AutoScaleMode is None because every size below goes through DialogKit.S. Automatic
        /// scaling would apply DPI a second time.
        /// </summary>
        public MainForm()
        {
            Text = "快客号码魔方";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            Font = Theme.Ui(9.5f);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            // The main window uses the primary screen, while dialogs from DialogKit.NewForm use
            // the screen under the cursor.
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            ClientSize = new Size(Math.Min(DialogKit.S(1280), work.Width - 40), Math.Min(DialogKit.S(820), work.Height - 60));
            MinimumSize = new Size(Math.Min(DialogKit.S(1000), work.Width - 40), Math.Min(DialogKit.S(640), work.Height - 60));

            // Settings and the segment database are loaded before the pages are built, because the
            // handlers and dialogs on those pages read them.
            Settings = SettingsStore.Load();
            Database.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SegmentFile));

            Tabs.SiteText = "vendor.example";
            Tabs.SiteClicked += delegate { Process.Start(new ProcessStartInfo("https://vendor.example/") { UseShellExecute = true }); };
            Tabs.TabPages.Add(Page("号码魔方", BuildCubePage()));
            Tabs.TabPages.Add(Page("文件处理", BuildFilePage()));
            Tabs.TabPages.Add(Page("关于", BuildAboutPage()));
            // The support page is kept in a field so ShowSupport can switch to it.
            supportPage.Controls.Add(BuildSupportPage());
            Tabs.TabPages.Add(Page(supportPage));
            Tabs.TabPages.Add(Page("号码查询", BuildLookupPage()));

            GlassTable bottom = DialogKit.Table(2, 1);
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = DialogKit.S(40);
            bottom.Padding = new Padding(DialogKit.S(16), DialogKit.S(6), DialogKit.S(16), DialogKit.S(6));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The status text gets a fixed S(330) column, and the progress bar takes the remaining
            // width.
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, DialogKit.S(330)));
            StatusLine.TextAlign = ContentAlignment.MiddleRight;
            bottom.Controls.Add(Progress, 0, 0);
            bottom.Controls.Add(StatusLine, 1, 0);
            // The Fill control is added first, so it is in front and is laid out last. The bottom
            // strip takes its height first and the tabs fill what remains. Swapping the order
            // would let the tabs run under the strip.
            Controls.Add(Tabs);
            Controls.Add(bottom);
            // This runs after StatusLine and aboutStatus exist, because it writes to both and may
            // show a reminder box.
            UpdateLicenseStatus();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Startup passes false, and the 检查更新 button passes true.
            UpdateChecker.CheckAsync(this, false);
        }

        private static TabPage Page(string title, Control content)
        {
            TabPage page = new TabPage(title);
            page.Controls.Add(content);
            return Page(page);
        }

        private static TabPage Page(TabPage page)
        {
            page.BackColor = Theme.Window;
            // The bottom padding is 0 so the lowest card reaches the status strip.
            page.Padding = new Padding(DialogKit.S(14), DialogKit.S(12), DialogKit.S(14), 0);
            return page;
        }

        internal void UpdateLicenseStatus()
        {
            string reminder;
            string status = ExportAccess.ReadStatus(true, out reminder);
            // Null means the licence is busy; the last text stays.
            if (status == null) return;
            // The status line and the about page always show the same licence text.
            StatusLine.Text = aboutStatus.Text = status;
            // Yes on the reminder opens the support tab. Any other answer only closes the box.
            if (reminder != null && MessageBox.Show(this, reminder, "专业版授权", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                ShowSupport();
        }

        internal void ShowSupport()
        {
            Tabs.SelectedTab = supportPage;
            Activate();
        }

        // ---------------- 号码魔方 ----------------

        private Control BuildCubePage()
        {
            // The rows are the toolbar (70), the original list, the arrow strip (40) and the
            // target list. The two lists share the remaining height equally.
            GlassTable root = DialogKit.Table(1, 4);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, DialogKit.S(70)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, DialogKit.S(40)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 50));

            CardPanel bar = DialogKit.Bar();
            GlassFlow tools = DialogKit.Flow();
            tools.Controls.Add(ToolButton("号码生成", SoftButtonKind.Primary, async delegate
            {
                NumberGenerationOptions options = FilterDialogs.ShowNumberGenerator(this, Database);
                // Null options mean the dialog was cancelled, so nothing is generated.
                if (options != null) await GenerateNumbers(options);
            }));
            tools.Controls.Add(ToolButton("靓号生成", SoftButtonKind.Primary, async delegate
            {
                LuckyNumberOptions options = LuckyNumberDialog.Show(this, Database);
                if (options != null) await GenerateLucky(options);
            }));
            // This empty label is only a 24px gap between the generate buttons and the filter
            // buttons.
            tools.Controls.Add(new Label { AutoSize = false, Width = DialogKit.S(24) });
            tools.Controls.Add(ToolButton("按照号码数值", SoftButtonKind.Normal, delegate
            {
                string pattern = FilterDialogs.ShowPosition(this, Original.ItemsView);
                // A null pattern means the dialog was cancelled.
                if (pattern != null) MoveMatches(x => FilterDialogs.MatchPosition(x, pattern));
            }));
            tools.Controls.Add(ToolButton("按照组合特征", SoftButtonKind.Normal, delegate
            {
                CombinationCriteria criteria = FilterDialogs.ShowCombination(this, Original.ItemsView);
                if (criteria != null) MoveMatches(criteria.Match);
            }));
            tools.Controls.Add(ToolButton("按照号码类型", SoftButtonKind.Normal, delegate
            {
                CarrierCriteria criteria = FilterDialogs.ShowCarrier(this, Original.ItemsView, Database);
                if (criteria != null) MoveMatches(x => criteria.Match(x, Database));
            }));
            tools.Controls.Add(ToolButton("按照地区", SoftButtonKind.Normal, delegate
            {
                AreaCriteria criteria = FilterDialogs.ShowArea(this, Original.ItemsView, Database);
                if (criteria != null) MoveMatches(x => criteria.Match(x, Database));
            }));
            bar.Controls.Add(tools);

            TransferArrowButton down = new TransferArrowButton(false), up = new TransferArrowButton(true);
            // down moves the selection from Original to Target, and up moves it back.
            down.Click += delegate { MoveSelected(Original, Target); };
            up.Click += delegate { MoveSelected(Target, Original); };
            GlassFlow arrows = DialogKit.Flow();
            arrows.Padding = new Padding(DialogKit.S(18), DialogKit.S(2), 0, 0);
            arrows.Controls.AddRange(new Control[] { down, DialogKit.Caption("移到目标号码", false), up, DialogKit.Caption("移回原始号码", false) });

            root.Controls.Add(bar, 0, 0);
            root.Controls.Add(ListCard("原始号码", Original, Target, down, "移到目标号码"), 0, 1);
            root.Controls.Add(arrows, 0, 2);
            root.Controls.Add(ListCard("目标号码", Target, Original, up, "移回原始号码"), 0, 3);
            return root;
        }

        private CardPanel ListCard(string title, PhoneGrid grid, PhoneGrid other, TransferArrowButton arrow, string moveText)
        {
            CardPanel card = DialogKit.Card(title, "Ctrl+V 粘贴 · Delete 删除选中 · Ctrl+A 全选 · Ctrl+C 复制");
            card.Margin = new Padding(0, 0, 0, 4);
            card.Badge = "0";
            // The badge shows the item count with group separators, for example "12,345".
            grid.ItemsChanged += delegate { card.Badge = grid.Count.ToString("N0"); };
            // The arrow lights up only while this list has a selection.
            grid.SelectionChanged += delegate { arrow.Active = grid.SelectedCount > 0; };
            // Only text on the clipboard is read. Phone numbers are extracted from it, and the
            // rest is dropped.
            grid.PasteRequested += delegate { if (Clipboard.ContainsText()) Append(grid, PhoneText.Extract(Clipboard.GetText())); };
            grid.DeleteRequested += delegate { grid.TakeSelected(); };
            SoftButton segments = DialogKit.Button("按号段查看");
            segments.Click += async delegate { await ExploreSegments(grid, other, title, moveText); };
            SoftButton sort = DialogKit.Button("排序");
            // The longer text widens the button; AddHeaderControls with no controls places the header again.
            sort.Click += delegate { sort.Text = "排序 · " + grid.ToggleSort(); card.AddHeaderControls(); card.Invalidate(); };
            SoftButton clear = DialogKit.Button("清空");
            clear.Click += delegate { grid.ClearItems(); };
            // Margins are cleared because PlaceHeaderControls positions the buttons itself.
            foreach (SoftButton button in new[] { segments, sort, clear }) button.Margin = new Padding(0);
            card.AddHeaderControls(segments, sort, clear);
            card.Controls.Add(grid);
            return card;
        }

        private SoftButton ToolButton(string text, SoftButtonKind kind, EventHandler click)
        {
            SoftButton button = DialogKit.Button(text, kind);
            button.Click += click;
            return button;
        }

        /// <summary>
        /// The list is edited directly and duplicates are kept. NotifyItemsMutated must follow
        /// every such edit.
        /// </summary>
        internal static void Append(PhoneGrid grid, IEnumerable<string> numbers)
        {
            grid.ItemsList.AddRange(numbers);
            grid.NotifyItemsMutated();
        }

        internal void MoveSelected(PhoneGrid from, PhoneGrid to)
        {
            List<string> moved = from.TakeSelected();
            // An empty selection leaves the target untouched.
            if (moved.Count > 0) Append(to, moved);
        }

        /// <summary>筛选：原始号码中符合条件的号码移到目标号码。</summary>
        internal void MoveMatches(Predicate<string> match)
        {
            // The count comes from the selection, so the status reports the matches moved out of
            // Original.
            int count = Original.SelectWhere(match);
            MoveSelected(Original, Target);
            Progress.StatusText = "已移动 " + count.ToString("N0") + " 个号码到目标号码";
        }

        internal async Task GenerateNumbers(NumberGenerationOptions options)
        {
            TaskMeter meter = new TaskMeter();
            meter.Busy("正在生成号码");
            // Environment.TickCount seeds the run, so each generation differs. A null result means
            // the work failed and was already reported.
            List<string> numbers = await RunWork(meter, () => NumberGenerator.Generate(options.Segments, options.Count, Environment.TickCount));
            if (numbers == null) return;
            Append(Original, numbers);
            Progress.StatusText = "号码生成完成：" + numbers.Count.ToString("N0") + " 个，已追加到原始号码";
        }

        internal async Task GenerateLucky(LuckyNumberOptions options)
        {
            TaskMeter meter = new TaskMeter();
            // The meter is staged against the requested count. Generated numbers are reported
            // through the progress callback.
            meter.Stage("正在生成靓号", options.TargetCount, MeterUnit.Items, 0, 100);
            // This callback runs inside the work, and the timer in RunWork reads the meter on the
            // UI thread.
            NiceGenerationReport report = await RunWork(meter, () => NiceNumberEngine.Generate(options, Environment.TickCount, null, p =>
            {
                meter.Set(p.Generated);
                meter.SetDetail("号段 " + p.SegmentsProcessed.ToString("N0") + " / " + p.SegmentTotal.ToString("N0"));
            }));
            if (report == null) return;
            // Only the numbers themselves are appended. Other fields of each result are discarded.
            Append(Original, report.Results.Select(x => x.Number));
            Progress.StatusText = "靓号生成完成：" + report.Results.Count.ToString("N0") + " 个，已追加到原始号码";
        }

        /// <summary>
        /// Runs work off the UI thread while the meter feeds the progress line. A failure is shown
        /// to the user and gives the default result.
        /// </summary>
        private async Task<T> RunWork<T>(TaskMeter meter, Func<T> work)
        {
            // All pages are disabled so no second job can start while this one runs. The finally
            // block always enables them again.
            foreach (TabPage page in Tabs.TabPages) page.Enabled = false;
            // This is the Windows Forms timer, so ShowMeter runs on the UI thread every 200ms.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += delegate { ShowMeter(meter); };
            timer.Start();
            // The first snapshot is shown immediately, without waiting for the first tick.
            ShowMeter(meter);
            try
            {
                T result = await Task.Run(work);
                // The final state is shown, then the bar is forced to 100% in case the last report
                // fell short.
                ShowMeter(meter);
                Progress.SetPercent(100);
                return result;
            }
            catch (Exception error)
            {
                AppLog.Error("操作失败", error);
                Progress.StatusText = "操作失败：" + error.Message;
                MessageBox.Show(this, error.Message, "快客号码魔方", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Callers use reference types or int? here, so the default is null and marks the
                // failure.
                return default(T);
            }
            finally
            {
                timer.Stop(); timer.Dispose();
                // ShowMeter may have turned the marquee on, and it would keep ticking after the
                // work ends.
                Progress.Marquee = false;
                foreach (TabPage page in Tabs.TabPages) page.Enabled = true;
            }
        }

        private void ShowMeter(TaskMeter meter)
        {
            MeterSnapshot s = meter.Read();
            Progress.Marquee = s.Indeterminate;
            Progress.SetPercent(s.Percent);
            Progress.StatusText = TaskMeter.Describe(s);
        }

        // ---------------- 文件处理 ----------------

        private Control BuildFilePage()
        {
            GlassTable root = DialogKit.Table(1, 3);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, DialogKit.S(112)));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, DialogKit.S(112)));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            CardPanel input = DialogKit.Card("导入与对比", "识别 TXT / CSV / 日志文件中的手机号码");
            GlassFlow inputs = DialogKit.Flow();
            inputs.Controls.Add(ToolButton("导入号码文件", SoftButtonKind.Primary, async delegate { await ImportFiles(); }));
            inputs.Controls.Add(ToolButton("一键对比去重", SoftButtonKind.Normal, delegate { FilterDialogs.ShowFileComparison(this, Database); }));
            input.Controls.Add(inputs);

            CardPanel output = DialogKit.Card("导出目标号码", "导出时自动排除黑名单文件中的号码");
            GlassFlow outputs = DialogKit.Flow();
            outputs.Controls.Add(ToolButton("导出号码", SoftButtonKind.Primary, async delegate { await ExportBatches(); }));
            outputs.Controls.Add(ToolButton("按区域导出", SoftButtonKind.Normal, async delegate { await ExportAreas(); }));
            output.Controls.Add(outputs);

            root.Controls.Add(input, 0, 0);
            root.Controls.Add(output, 0, 1);
            return root;
        }

        private async Task ImportFiles()
        {
            string[] files;
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "选择号码文件", Filter = "号码文件 (*.txt;*.csv;*.log)|*.txt;*.csv;*.log", Multiselect = true })
            {
                if (Directory.Exists(Settings.LastDirectory)) dialog.InitialDirectory = Settings.LastDirectory;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                files = dialog.FileNames;
            }
            // An OK result always carries at least one file, so files[0] exists. Its folder is
            // remembered for the next dialog.
            RememberDirectory(Path.GetDirectoryName(files[0]));
            // A mode of 0 means the choice was cancelled.
            int mode = FilterDialogs.ShowFileProcessMode(this);
            if (mode != 0) await ImportFiles(files, mode);
        }

        /// <summary>mode: 1 追加, 2 替换, 3 合并去重并升序。</summary>
        internal async Task ImportFiles(string[] files, int mode)
        {
            TaskMeter meter = new TaskMeter();
            List<string> found = await RunWork(meter, () =>
            {
                // The total size of all files is the stage total, so progress is counted in bytes
                // across every file. The sizes are read inside the work, off the UI thread.
                meter.Stage("正在识别号码文件", files.Sum(x => new FileInfo(x).Length), MeterUnit.Bytes, 0, 100);
                meter.SetFoundLabel("已识别号码");
                List<string> numbers = new List<string>();
                foreach (string file in files)
                {
                    meter.SetDetail(Path.GetFileName(file));
                    numbers.AddRange(FastPhoneScanner.ScanFile(file, Database, false, null, meter.Add, meter.AddFound));
                }
                return numbers;
            });
            if (found == null) return;
            // Mode 2 replaces the list. Mode 3 merges, removes duplicates and sorts by ordinal.
            // Every other mode appends.
            if (mode == 2) Original.SetItemsOwned(found);
            else if (mode == 3) Original.SetItemsOwned(Original.ItemsList.Concat(found).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal).ToList());
            else Append(Original, found);
            Progress.StatusText = "导入完成：从 " + files.Length + " 个文件识别到 " + found.Count.ToString("N0") + " 个号码";
            // The view switches to the first tab, where the imported numbers show up.
            Tabs.SelectedIndex = 0;
        }

        private void RememberDirectory(string directory)
        {
            // The directory is saved at once, so it survives even if the later steps are
            // cancelled.
            Settings.LastDirectory = directory;
            SettingsStore.Save(Settings);
        }

        private string ChooseFolder()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "选择导出目录" })
            {
                if (Directory.Exists(Settings.LastDirectory)) dialog.SelectedPath = Settings.LastDirectory;
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                RememberDirectory(dialog.SelectedPath);
                return dialog.SelectedPath;
            }
        }

        private async Task ExportBatches()
        {
            List<string> numbers = Target.GetItems();
            // Access is checked with the full count before any dialog opens.
            if (!ExportAccess.Ensure(this, numbers.Count)) return;
            // The batch size is bounded from 100 to 10,000,000. A result of 0 or below is treated
            // as cancelled.
            int size = FilterDialogs.ShowInteger(this, "导出号码", "每个文件的号码数量", Settings.BatchSize, 100, 10000000);
            string folder = size > 0 ? ChooseFolder() : null;
            if (folder != null) await ExportAndTell(folder, numbers, list => SplitBatches(list, size));
        }

        private async Task ExportAreas()
        {
            List<string> numbers = Target.GetItems();
            if (!ExportAccess.Ensure(this, numbers.Count)) return;
            int unit = FilterDialogs.ShowAreaUnit(this);
            string folder = unit > 0 ? ChooseFolder() : null;
            if (folder != null) await ExportAndTell(folder, numbers, list => SplitByArea(list, Database, unit));
        }

        internal async Task ExploreSegments(PhoneGrid grid, PhoneGrid other, string sourceName, string moveText)
        {
            SegmentExportChoice choice = SegmentExplorerDialog.Show(this, grid.ItemsView, Database, sourceName, moveText);
            if (choice == null) return;
            // Moving to the other list exports nothing, so it skips the access check and the
            // folder choice.
            if (choice.Action == SegmentExportChoice.MoveToOther)
            {
                grid.SelectWhere(choice.Matches);
                MoveSelected(grid, other);
                return;
            }
            List<string> numbers = choice.Filter(grid.GetItems());
            if (!ExportAccess.Ensure(this, numbers.Count)) return;
            string folder = ChooseFolder();
            if (folder != null) await ExportAndTell(folder, numbers, list => SplitBySegment(list, choice));
        }

        /// <summary>
        /// Leaves out the blacklist, splits what is left into files and writes them into a new
        /// folder under the chosen one. Returns that folder, or null when the work failed.
        /// </summary>
        internal async Task<string> Export(string folder, List<string> numbers, Func<List<string>, Dictionary<string, List<string>>> split)
        {
            string blacklist = Settings.BlacklistPath;
            // The export folder is named after the local time to the second, so two exports in the
            // same second share one folder.
            string output = Path.Combine(folder, "号码导出_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
            TaskMeter meter = new TaskMeter();
            meter.Busy("正在导出号码");
            // int? separates a failure (null) from a successful export of zero numbers.
            int? written = await RunWork<int?>(meter, () =>
            {
                if (!string.IsNullOrWhiteSpace(blacklist))
                {
                    meter.Busy("正在读取黑名单");
                    HashSet<string> blocked = new HashSet<string>(FastPhoneScanner.ScanFile(blacklist, Database, false, null, null, null), StringComparer.Ordinal);
                    // Where builds a new list, so the caller's list is left unchanged.
                    numbers = numbers.Where(x => !blocked.Contains(x)).ToList();
                }
                // The stage total is the count after the blacklist filter, which matches what is
                // written.
                meter.Stage("正在导出号码", numbers.Count, MeterUnit.Items, 0, 100);
                Directory.CreateDirectory(output);
                foreach (KeyValuePair<string, List<string>> file in split(numbers))
                {
                    // The file name is the key plus its count, for example "第1批-100个.txt".
                    // UTF8Encoding(true) writes a byte order mark. Keys must be valid file name
                    // parts.
                    File.WriteAllLines(Path.Combine(output, file.Key + "-" + file.Value.Count + "个.txt"), file.Value, new UTF8Encoding(true));
                    meter.Add(file.Value.Count);
                }
                // The count returned is after the blacklist, not the count passed in.
                return numbers.Count;
            });
            if (written == null) return null;
            Progress.StatusText = "导出完成：" + written.Value.ToString("N0") + " 个号码，保存在 " + output;
            AppLog.Info(Progress.StatusText);
            return output;
        }

        private async Task ExportAndTell(string folder, List<string> numbers, Func<List<string>, Dictionary<string, List<string>>> split)
        {
            if (await Export(folder, numbers, split) != null)
                MessageBox.Show(this, Progress.StatusText, "导出完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        internal static Dictionary<string, List<string>> SplitBatches(List<string> numbers, int size)
        {
            Dictionary<string, List<string>> files = new Dictionary<string, List<string>>();
            // size must be positive, or start never advances. For 250 numbers with a size of 100,
            // the files are 第1批 (100), 第2批 (100) and 第3批 (50). An empty list yields no files.
            for (int start = 0, n = 1; start < numbers.Count; start += size, n++)
                files.Add("第" + n + "批", numbers.GetRange(start, Math.Min(size, numbers.Count - start)));
            return files;
        }

        /// <summary>unit: 1 按省, 2 按市, 3 按省＋市；没有号段记录的号码归入“未知”。</summary>
        internal static Dictionary<string, List<string>> SplitByArea(List<string> numbers, SegmentDatabase db, int unit)
        {
            return numbers.GroupBy(x =>
            {
                SegmentRecord r;
                if (!db.TryGet(x, out r)) return "未知";
                // Any unit other than 1 or 2 groups by "province-city".
                return unit == 1 ? r.Province : unit == 2 ? r.City : r.Province + "-" + r.City;
            }).ToDictionary(x => x.Key, x => x.ToList());
        }

        internal static Dictionary<string, List<string>> SplitBySegment(List<string> numbers, SegmentExportChoice choice)
        {
            if (choice.Action == SegmentExportChoice.MergedFile)
                return new Dictionary<string, List<string>> { { "号段合并", numbers } };
            // Every number must be at least choice.Length characters long, or Substring throws.
            return numbers.GroupBy(x => x.Substring(0, choice.Length)).ToDictionary(x => x.Key, x => x.ToList());
        }

        // ---------------- 关于 / 联系客服 ----------------

        private Control BuildAboutPage()
        {
            GlassTable root = DialogKit.Table(2, 1);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            AspectFillPictureBox art = new AspectFillPictureBox { Dock = DockStyle.Fill, BackColor = Theme.Window, Margin = new Padding(0, 0, DialogKit.S(14), 0) };
            // Without the resource the picture stays empty. The image is copied into a new Bitmap
            // because an image from FromStream needs its stream kept open.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("NumCube.Splash.jpg"))
                if (stream != null) using (Image image = Image.FromStream(stream)) art.Image = new Bitmap(image);

            CardPanel card = DialogKit.Card("快客号码魔方");
            GlassFlow lines = DialogKit.Flow();
            lines.FlowDirection = FlowDirection.TopDown;
            Label version = DialogKit.Caption("版本 " + UpdateChecker.CurrentVersion, true);
            // AutoSize and no docking let the status label grow with its text inside the top-down
            // flow.
            aboutStatus.AutoSize = true; aboutStatus.Dock = DockStyle.None;
            aboutStatus.Margin = new Padding(0, DialogKit.S(8), 0, DialogKit.S(16));
            lines.Controls.AddRange(new Control[] { version, aboutStatus,
                ToolButton("激活专业版", SoftButtonKind.Primary, delegate { ExportAccess.Activate(this); UpdateLicenseStatus(); }),
                ToolButton("检查更新", SoftButtonKind.Normal, delegate { UpdateChecker.CheckAsync(this, true); }),
                ToolButton("设置", SoftButtonKind.Normal, delegate { ApplySettings(FilterDialogs.ShowSettings(this, Settings)); }) });
            card.Controls.Add(lines);
            root.Controls.Add(art, 0, 0);
            root.Controls.Add(card, 1, 0);
            return root;
        }

        /// <summary>Null (cancelled) keeps the current settings.</summary>
        internal void ApplySettings(AppSettings changed)
        {
            if (changed == null) return;
            // The settings are saved before the in-memory copy is replaced.
            SettingsStore.Save(changed);
            Settings = changed;
        }

        private Control BuildSupportPage()
        {
            CardPanel card = DialogKit.Card("联系客服");
            GlassFlow lines = DialogKit.Flow();
            lines.FlowDirection = FlowDirection.TopDown;
            lines.Controls.Add(DialogKit.Caption("购买授权 / 续费 / 换绑电脑：联系客服", true));
            lines.Controls.Add(DialogKit.Caption("半年 ¥88 / 180天\u3000 一年 ¥158 / 365天\u3000 三年 ¥258 / 1095天", false));
            lines.Controls.Add(DialogKit.Caption("免费版单次可处理 200 万条数据；如有专业、庞大的数据处理需求，可升级专业版本。", false));
            lines.Controls.Add(DialogKit.Caption("首次激活后开始计算授权时间；到期后仍可使用免费版。更换电脑时请联系客服换绑。", false));
            LinkLabel link = new LinkLabel { Text = "https://support.example/", AutoSize = true, BackColor = Color.Transparent, Font = Theme.Ui(10.5f), Margin = new Padding(0, DialogKit.S(14), 0, 0) };
            link.LinkClicked += delegate { Process.Start(new ProcessStartInfo("https://support.example/") { UseShellExecute = true }); };
            lines.Controls.Add(link);
            card.Controls.Add(lines);
            return card;
        }

        // ---------------- 号码查询 ----------------

        private Control BuildLookupPage()
        {
            GlassTable root = DialogKit.Table(2, 1);
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, DialogKit.S(320)));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            CardPanel input = DialogKit.Card("输入号码", "可直接粘贴任意文本");
            SoftButton query = DialogKit.Button("查询", SoftButtonKind.Primary);
            query.Margin = new Padding(0);
            query.Click += delegate
            {
                if (!Lookup()) MessageBox.Show(this, "没有识别到手机号码，请输入或粘贴 11 位手机号码。", "号码查询", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            input.AddHeaderControls(query);
            input.Controls.Add(LookupInput);

            CardPanel result = DialogKit.Card("查询结果");
            result.Margin = new Padding(0, 0, 0, 8);
            foreach (string column in new[] { "号码", "省份", "城市", "运营商", "区号", "邮编", "行政区划代码" })
                LookupList.Columns.Add(column, DialogKit.S(column == "号码" ? 130 : 100));
            GlassTable share = DialogKit.Table(1, 3);
            share.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            share.RowStyles.Add(new RowStyle(SizeType.Absolute, DialogKit.S(18)));
            share.RowStyles.Add(new RowStyle(SizeType.Absolute, DialogKit.S(26)));
            share.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The share bar gets an S(18) row and its caption an S(26) row, and the result list
            // takes the rest.
            share.Controls.Add(Share, 0, 0);
            share.Controls.Add(ShareCaption, 0, 1);
            share.Controls.Add(LookupList, 0, 2);
            result.Controls.Add(share);

            root.Controls.Add(input, 0, 0);
            root.Controls.Add(result, 1, 0);
            return root;
        }

        /// <summary>False when the text holds no mobile number.</summary>
        internal bool Lookup()
        {
            List<string> numbers = PhoneText.Extract(LookupInput.Text);
            // BeginUpdate and EndUpdate stop the list from repainting once per added row.
            LookupList.BeginUpdate();
            LookupList.Items.Clear();
            long[] counts = new long[4];
            // The carrier order sets the count indexes 0 to 2 and the first three share-bar
            // colours. Index 3 is for everything else.
            string[] carriers = { "中国移动", "中国联通", "中国电信" };
            foreach (string phone in numbers)
            {
                SegmentRecord r;
                if (Database.TryGet(phone, out r))
                {
                    int index = Array.IndexOf(carriers, NumberGenerator.CarrierCategory(r.Carrier));
                    // A category not in the list is counted as other.
                    counts[index < 0 ? 3 : index]++;
                    LookupList.Items.Add(new ListViewItem(new[] { phone, r.Province, r.City, r.Carrier, r.AreaCode, r.PostalCode, r.AdminCode }));
                }
                else
                {
                    // A number with no segment record counts as other, and its row is filled with
                    // 未知.
                    counts[3]++;
                    LookupList.Items.Add(new ListViewItem(new[] { phone, "未知", "未知", "未知", "未知", "未知", "未知" }));
                }
            }
            LookupList.EndUpdate();
            Share.SetCounts(counts);
            // With no numbers the caption is cleared, and the share bar draws nothing because its
            // total is 0.
            ShareCaption.Text = numbers.Count == 0 ? "" : string.Format("共 {0:N0} 个号码 · 中国移动 {1:N0} · 中国联通 {2:N0} · 中国电信 {3:N0} · 其他 {4:N0}",
                numbers.Count, counts[0], counts[1], counts[2], counts[3]);
            return numbers.Count > 0;
        }
    }
}
