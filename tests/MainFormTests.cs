/*
 * Provides Ui.Wait and tests the main window: start-up, number and lucky-number generation, list
 * editing by keyboard and header buttons, moving selections between lists and filter moves. The
 * assembly attribute turns off parallel test runs, so tests that build forms, use the clipboard or
 * save settings never overlap. Keyboard and click handlers are reached through reflection, so they
 * run on forms that are never shown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NumCube.Tests
{
    internal static class Ui
    {
        /// <summary>Pumps the window's messages until the work's continuation has run on them.</summary>
        public static T Wait<T>(Task<T> task) { Wait((Task)task); return task.Result; }
        /// <summary>
        /// Spins on the calling thread and pumps messages every 5 ms, because the task's
        /// continuation is posted back to this thread; a plain blocking wait would keep that
        /// continuation from ever running.
        /// </summary>
        public static void Wait(Task task)
        {
            while (!task.IsCompleted) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
            // GetResult rethrows a failed task's own exception rather than an AggregateException.
            task.GetAwaiter().GetResult();
        }
    }

    public class StartTests
    {
        [Fact]
        public void MainWindowLoadsTheSampleDatabaseAndItsFivePages()
        {
            using (var form = new MainForm())
            {
                SegmentRecord record;
                Assert.True(form.Database.TryGet("13800138000", out record));
                Assert.Equal("北京", record.Province);
                // The sample database spans four carrier categories, one of them 虚拟运营商.
                var groups = form.Database.Records.Select(x => NumberGenerator.CarrierCategory(x.Carrier)).Distinct().ToList();
                Assert.Equal(4, groups.Count);
                Assert.Contains("虚拟运营商", groups);
                // Tab order matters: the support page at index 3 is what ShowSupport is expected
                // to select.
                Assert.Equal(new[] { "号码魔方", "文件处理", "关于", "联系客服", "号码查询" }, form.Tabs.TabPages.Cast<TabPage>().Select(x => x.Text).ToArray());
                Assert.Equal("免费版 · 单次可处理 200 万条", form.StatusLine.Text);
            }
        }

        [Fact]
        public void ShowSupportBringsUpTheSupportPage()
        {
            using (var form = new MainForm())
            {
                form.ShowSupport();
                Assert.Equal(3, form.Tabs.SelectedIndex);
            }
        }
    }

    public class CubePageTests
    {
        [Fact]
        public void NumberGenerationAppendsToTheOriginalList()
        {
            using (var form = new MainForm())
            {
                MainForm.Append(form.Original, new[] { "13900000000" });
                var options = new NumberGenerationOptions { Count = 50 };
                // "bad" yields no numbers; each valid segment adds 50, so 1 + 50 + 50 = 101, all
                // distinct.
                options.Segments.AddRange(new[] { "1380013", "1300010", "bad" });
                Ui.Wait(form.GenerateNumbers(options));
                var items = form.Original.GetItems();
                Assert.Equal(101, items.Count);
                Assert.Equal("13900000000", items[0]);
                Assert.Equal(50, items.Count(x => x.StartsWith("1300010")));
                Assert.Equal(101, items.Distinct().Count());
            }
        }

        [Fact]
        public void LuckyGenerationAppendsNumbersThatPassEveryRule()
        {
            using (var form = new MainForm())
            {
                var options = new LuckyNumberOptions { TargetCount = 30, SortMode = NiceSortMode.Ascending, RequireLuckyDigit = true };
                options.Segments.Add("1380013");
                options.Rules.Add("AABB");
                options.ExcludedDigits.Add('4');
                Ui.Wait(form.GenerateLucky(options));
                var items = form.Original.GetItems();
                Assert.Equal(30, items.Count);
                Assert.All(items, x =>
                {
                    // Substring(7) is the last four digits of an 11-digit number, the part that
                    // AABB, the excluded 4 and the lucky digit are checked against.
                    string tail = x.Substring(7);
                    Assert.True(tail[0] == tail[1] && tail[2] == tail[3] && tail[0] != tail[2]);
                    Assert.DoesNotContain('4', tail);
                    Assert.True(tail.IndexOfAny(new[] { '6', '8', '9' }) >= 0);
                });
            }
        }

        [Fact]
        public void PasteDeleteSortAndClearWorkInAList()
        {
            using (var form = new MainForm())
            {
                // Extraction ignores the dashes in 138-0013-8001, drops the +86 prefix and skips
                // 123, keeping the input order.
                Clipboard.SetText("客户A 138-0013-8001，+86 13000108888; 123 电话13800138000");
                Press(form.Original, Keys.Control | Keys.V);
                Assert.Equal(new[] { "13800138001", "13000108888", "13800138000" }, form.Original.GetItems());

                form.Original.SelectWhere(x => x == "13000108888");
                Press(form.Original, Keys.Delete);
                Assert.Equal(new[] { "13800138001", "13800138000" }, form.Original.GetItems());

                // The header buttons, left to right: 按号段查看, 排序, 清空.
                var buttons = form.Original.Parent.Controls.OfType<SoftButton>().ToList();
                // The first sort click sorts ascending; the second switches to descending, and the
                // label shows it.
                Click(buttons[1]);
                Assert.Equal(new[] { "13800138000", "13800138001" }, form.Original.GetItems());
                Click(buttons[1]);
                Assert.Equal("排序 · 降序", buttons[1].Text);
                // The three header buttons must sit left to right without overlapping.
                Assert.True(buttons[0].Right < buttons[1].Left && buttons[1].Right < buttons[2].Left);
                Click(buttons[2]);
                Assert.Equal(0, form.Original.Count);
            }
        }

        private static void Press(PhoneGrid grid, Keys keys)
        {
            // Invokes the protected OnKeyDown directly, since the grid never receives real key
            // input here.
            typeof(PhoneGrid).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new KeyEventArgs(keys) });
        }

        private static void Click(SoftButton button)
        {
            // PerformClick does nothing on a control that cannot be selected, as on a form never
            // shown; calling OnClick raises Click regardless.
            typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(button, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void TheArrowsMoveASelectionToTheEndOfTheOtherList()
        {
            using (var form = new MainForm())
            {
                MainForm.Append(form.Original, new[] { "13800138000", "13800138001", "13800138002" });
                MainForm.Append(form.Target, new[] { "13000100000" });
                form.Original.SelectWhere(x => x.EndsWith("1"));
                // Moved items leave the source and are appended at the end of the destination, in
                // their source order.
                form.MoveSelected(form.Original, form.Target);
                Assert.Equal(new[] { "13000100000", "13800138001" }, form.Target.GetItems());
                Assert.Equal(new[] { "13800138000", "13800138002" }, form.Original.GetItems());

                form.Target.SelectWhere(x => x == "13000100000");
                form.MoveSelected(form.Target, form.Original);
                Assert.Equal(new[] { "13800138000", "13800138002", "13000100000" }, form.Original.GetItems());
            }
        }

        [Fact]
        public void FiltersMoveOnlyTheMatchesToTheTargetList()
        {
            using (var form = new MainForm())
            {
                MainForm.Append(form.Original, new[] { "13800138888", "13800138000", "13000108888", "19900000888" });
                // ? stands for one digit; only 13800138888 starts with 138 and ends with 888.
                form.MoveMatches(x => FilterDialogs.MatchPosition(x, "138?????888"));
                Assert.Equal(new[] { "13800138888" }, form.Target.GetItems());

                var area = new AreaCriteria();
                area.Areas.Add(AreaCriteria.Key("北京", "北京"));
                form.MoveMatches(x => area.Match(x, form.Database));
                // The area filter moves 13800138000 and 13000108888, which follow the earlier
                // match; 19900000888 stays behind.
                Assert.Equal(new[] { "13800138888", "13800138000", "13000108888" }, form.Target.GetItems());
                Assert.Equal(new[] { "19900000888" }, form.Original.GetItems());
            }
        }
    }
}
