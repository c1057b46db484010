/*
 * Covers file import, two-file comparison, and the batch, area and segment export splitters
 * against a fresh main window and a throwaway temp folder. The constructor creates the folder and
 * blanks the blacklist path, so nothing is filtered unless a test sets its own list; Dispose
 * closes the form and deletes the folder with its contents. Async form work is driven to
 * completion with Ui.Wait, and the comparison test steers its modal dialog from a timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace NumCube.Tests
{
    public class FileTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives every test instance its own folder, so leftovers from one run
        /// never feed another.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "numcube-" + Guid.NewGuid().ToString("N"));
        private readonly MainForm form = new MainForm();

        public FileTests() { Directory.CreateDirectory(folder); form.Settings.BlacklistPath = ""; }
        public void Dispose() { form.Dispose(); Directory.Delete(folder, true); }

        private string Write(string name, string text)
        {
            string path = Path.Combine(folder, name);
            // Passing true writes a UTF-8 byte-order mark, so import has to read numbers correctly
            // past those leading bytes.
            File.WriteAllText(path, text, new UTF8Encoding(true));
            return path;
        }

        [Fact]
        public void ImportAppendsReplacesOrMergesTheFoundNumbers()
        {
            // The separators are mixed on purpose: space, comma, CRLF and LF.
            string first = Write("a.txt", "张三 13800138002\r\n李四,13000100001\n");
            string none = Write("b.log", "没有号码 12345\n");
            MainForm.Append(form.Original, new[] { "13800138002", "13300100000" });

            // Mode 1 appends the numbers found after the existing ones and keeps the repeated
            // 13800138002; b.log adds nothing.
            Ui.Wait(form.ImportFiles(new[] { first, none }, 1));
            Assert.Equal(new[] { "13800138002", "13300100000", "13800138002", "13000100001" }, form.Original.GetItems());

            Ui.Wait(form.ImportFiles(new[] { first, none }, 3));
            // Mode 3 merges: the four entries collapse to three distinct numbers, returned in
            // ascending order.
            Assert.Equal(new[] { "13000100001", "13300100000", "13800138002" }, form.Original.GetItems());

            Ui.Wait(form.ImportFiles(new[] { none }, 2));
            // Mode 2 replaces the list, so a file with no usable numbers leaves it empty.
            Assert.Equal(0, form.Original.Count);
        }

        [Fact]
        public void ComparisonSplitsTwoFilesIntoIntersectionAndEachSidesRest()
        {
            // 13800138001 appears twice in a but once in PrimaryOnly, so each side is deduplicated
            // before splitting.
            string a = Write("a.txt", "13800138000 13800138001 13800138001 13000100001");
            string b = Write("b.txt", "13000100001,13300100002");
            var result = FileComparisonEngine.Compare(FileComparisonEngine.ReadValidPhones(a, form.Database, null), FileComparisonEngine.ReadValidPhones(b, form.Database, null));
            Assert.Equal(new[] { "13000100001" }, result.Intersection);
            Assert.Equal(new[] { "13800138000", "13800138001" }, result.PrimaryOnly);
            Assert.Equal(new[] { "13300100002" }, result.SecondaryOnly);

            // The window compares the same files and shows the result, since closing it from its
            // title bar while the compare runs is refused.
            string tab = null;
            // ShowFileComparison blocks in a modal loop, so a WinForms timer ticking on this same
            // thread is what fills in the dialog and later reads its result.
            var timer = new Timer { Interval = 20 };
            timer.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text.StartsWith("文件处理 · 一键对比去重"));
                if (f == null) { timer.Stop(); return; }
                var controls = All(f).ToList();
                Button close = controls.OfType<Button>().Single(x => x.Text == "关闭");
                // A null tab marks the first tick: fill the paths, start the compare, then try to
                // close while it runs.
                if (tab == null)
                {
                    var paths = controls.OfType<TextBox>().ToList();
                    // The first two text boxes in pre-order control order are taken as the two
                    // path fields; setting tab to "" keeps this branch from running again.
                    paths[0].Text = a; paths[1].Text = b; tab = "";
                    controls.OfType<Button>().Single(x => x.Text == "开始对比去重").PerformClick();
                    f.Close();
                }
                else if (close.Enabled) { tab = controls.OfType<TabPage>().First().Text; timer.Stop(); close.PerformClick(); }
            };
            timer.Start();
            FilterDialogs.ShowFileComparison(form, form.Database);
            timer.Dispose();
            Assert.Equal("交集号码（1）", tab);
        }

        /// <summary>
        /// Pre-order, depth-first walk: each control is yielded before its own children.
        /// </summary>
        private static IEnumerable<Control> All(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }

        [Fact]
        public void BatchExportWritesFilesOfAtMostNAndLeavesOutTheBlacklist()
        {
            // The blacklisted 13800138001 is removed before batching, leaving four numbers: three
            // in batch 1 and one in batch 2.
            form.Settings.BlacklistPath = Write("black.txt", "13800138001\n");
            var numbers = new List<string> { "13800138000", "13800138001", "13800138002", "13800138003", "13800138004" };
            // The returned path is the folder that holds the batch files.
            string output = Ui.Wait(form.Export(folder, numbers, list => MainForm.SplitBatches(list, 3)));
            Assert.Equal(new[] { "13800138000", "13800138002", "13800138003" }, File.ReadAllLines(Path.Combine(output, "第1批-3个.txt")));
            Assert.Equal(new[] { "13800138004" }, File.ReadAllLines(Path.Combine(output, "第2批-1个.txt")));
            // The first three bytes are the UTF-8 byte-order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(Path.Combine(output, "第2批-1个.txt")).Take(3));
        }

        [Fact]
        public void AreaExportGroupsByProvinceCityOrBothWithUnknownApart()
        {
            var numbers = new List<string> { "13800138000", "13005400001", "13000400002", "19999999999" };
            // Mode 1 groups by province; both 130 numbers fall under 广东, in input order.
            Assert.Equal(new[] { "13005400001", "13000400002" }, MainForm.SplitByArea(numbers, form.Database, 1)["广东"]);
            var byCity = MainForm.SplitByArea(numbers, form.Database, 2);
            // Mode 2 keys by city, here in the order their first numbers appear, and 19999999999
            // without a record goes to 未知.
            Assert.Equal(new[] { "北京", "深圳", "广州", "未知" }, byCity.Keys);
            Assert.Equal(new[] { "19999999999" }, byCity["未知"]);
            // Mode 3 keys join province and city with a hyphen.
            Assert.Contains("广东-深圳", MainForm.SplitByArea(numbers, form.Database, 3).Keys);
        }

        [Fact]
        public void SegmentExportWritesOneFilePerPrefixOrOneMergedFile()
        {
            var numbers = new List<string> { "13800138000", "13000100001", "13800138002" };
            // Separate files with a 3-digit prefix and code 138: Filter keeps the two 138 numbers,
            // filed under the key "138".
            var separate = new SegmentExportChoice { Action = SegmentExportChoice.SeparateFiles, Length = 3 };
            separate.Codes.Add(138);
            var chosen = separate.Filter(numbers);
            Assert.Equal(new[] { "13800138000", "13800138002" }, MainForm.SplitBySegment(chosen, separate)["138"]);
            var merged = new SegmentExportChoice { Action = SegmentExportChoice.MergedFile, All = true, Length = 4 };
            // All = true keeps every number, and the merged action puts them under the single key
            // 号段合并 in input order.
            Assert.Equal(numbers, MainForm.SplitBySegment(merged.Filter(numbers), merged)["号段合并"]);
        }
    }
}
