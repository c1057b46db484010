/*
 * Checks the lookup page, settings persistence, free-edition limits and version comparison. The
 * settings test writes to the real settings store, so it keeps a snapshot and restores it in
 * finally.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace NumCube.Tests
{
    public class PageTests
    {
        [Fact]
        public void LookupListsEachNumberWithItsRecordAndCountsCarriers()
        {
            using (var form = new MainForm())
            {
                // Numbers are picked out around 、 and 和; 19999999999 has no record.
                form.LookupInput.Text = "13800138000、13000100001 和 19999999999";
                Assert.True(form.Lookup());
                var rows = form.LookupList.Items.Cast<ListViewItem>().Select(x => string.Join("|", x.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToArray();
                // Each row lists the number followed by its record's fields; a number without a
                // record gets 未知 in every field.
                Assert.Equal("13800138000|北京|北京|中国移动|010|100000|110000", rows[0]);
                Assert.Equal("19999999999|未知|未知|未知|未知|未知|未知", rows[2]);
                // The number without a record is counted under 其他.
                Assert.Contains("中国移动 1 · 中国联通 1 · 中国电信 0 · 其他 1", form.ShareCaption.Text);

                form.LookupInput.Text = "没有号码";
                // With no numbers found, Lookup returns false and clears the list.
                Assert.False(form.Lookup());
                Assert.Empty(form.LookupList.Items);
            }
        }

        [Fact]
        public void SavedSettingsApplyAtOnceAndSurviveARestart()
        {
            var saved = SettingsStore.Load();
            try
            {
                using (var form = new MainForm())
                {
                    var changed = form.Settings.Clone();
                    changed.BatchSize = 1234;
                    form.ApplySettings(changed);
                    Assert.Equal(1234, form.Settings.BatchSize);
                    // Null leaves the current settings as they are.
                    form.ApplySettings(null);
                    Assert.Equal(1234, form.Settings.BatchSize);
                }
                // A new window loading 1234 shows the change was saved, not only applied.
                using (var restarted = new MainForm())
                    Assert.Equal(1234, restarted.Settings.BatchSize);
            }
            finally { SettingsStore.Save(saved); }
        }

        [Fact]
        public void FreeEditionAllowsUpToTwoMillionNumbers()
        {
            // FreeLimit itself is allowed and one more is refused.
            Assert.True(ExportAccess.Allows(ExportAccess.FreeLimit, false));
            Assert.False(ExportAccess.Allows(ExportAccess.FreeLimit + 1, false));
            Assert.False(ExportAccess.IsProfessional);
            Assert.True(ExportAccess.Ensure(null, 100));
        }

        [Fact]
        public void UpdateVersionsCompareNumerically()
        {
            Assert.Equal("2.17.2", UpdateChecker.CurrentVersion);
            Assert.True(UpdateChecker.IsNewer("2.18.0", UpdateChecker.CurrentVersion));
            // Parts compare as numbers: 10 beats 9 even though "10" sorts before "9" as text.
            Assert.True(UpdateChecker.IsNewer("2.17.10", "2.17.9"));
            // An equal version does not count as newer.
            Assert.False(UpdateChecker.IsNewer("2.17.2", UpdateChecker.CurrentVersion));
        }
    }
}
