/*
 * Checks record counts against a free-tier limit and owns one shared LicenseClient that status
 * reads, professional checks, background refresh and activation all use. The Sync lock guards that
 * client. The refreshing flag marks a refresh or activation in progress: while it is set,
 * ReadStatus returns null instead of waiting, and Activate refuses to start. Ensure lets counts
 * within the free limit through at once. Larger counts go through only with a valid cached grant;
 * otherwise Ensure shows an upgrade dialog that can start activation or open support.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NumCube
{
    internal static class ExportAccess
    {
        /// <summary>
        /// The limit is inclusive: 2,000,000 records pass on the free tier and 2,000,001 do not.
        /// </summary>
        internal const long FreeLimit = 2000000;
        private static readonly object Sync = new object();
        private static LicenseClient client;
        /// <summary>
        /// Holds 0 when idle and 1 while RefreshInBackground or Activate runs, and is only read and
        /// written through Interlocked.
        /// </summary>
        private static int refreshing;

        internal static string ReadStatus(bool takeReminder, out string reminder)
        {
            reminder = null;
            // This returns null rather than blocking when a refresh is running or another thread
            // holds Sync, so callers must treat null as "no new status"; it returns before the
            // try, so Exit never runs without a matching TryEnter.
            if (Interlocked.CompareExchange(ref refreshing, 0, 0) != 0 || !Monitor.TryEnter(Sync))
                return null;
            try
            {
                // A missing client and a cached grant that fails validation both give the
                // free-tier text.
                if (client == null || !client.CachedValid())
                    return "免费版 · 单次可处理 200 万条";
                DateTime now = DateTime.UtcNow;
                int days = ExpiryNotice.Days(client.ExpiresUtc, now);
                string status = "专业版 · 剩余 " + days + " 天 · 到期时间 " + client.Expiry;
                // TakeExpiryReminder records the reminder in the saved state, so a true
                // takeReminder uses it up, and the reminder text is built only when that call
                // returns true.
                if (takeReminder && client.TakeExpiryReminder(now))
                    reminder = "您的号码魔方专业版即将到期，剩余 " + days + " 天。\r\n" +
                        "到期时间：" + client.Expiry + "\r\n\r\n" +
                        "请联系客服续费。到期后仍可使用免费版，单次可处理 200 万条数据。\r\n是否现在联系客服？";
                return status;
            }
            catch
            {
                // Any exception during validation falls back to the free-tier status.
                return "免费版 · 单次可处理 200 万条";
            }
            finally
            {
                Monitor.Exit(Sync);
            }
        }

        internal static bool Allows(long count, bool professional)
        {
            // Negative counts never pass; professional removes the upper bound.
            return count >= 0 && (professional || count <= FreeLimit);
        }
        /// <summary>
        /// Mode 1 counts the intersection, mode 2 the two one-sided counts, and mode 3 all three;
        /// any other mode gives 0. For example, mode 3 with 5, 2 and 3 gives 10, and checked throws
        /// OverflowException instead of wrapping.
        /// </summary>
        internal static long ComparisonCount(int mode, long intersection, long primaryOnly, long secondaryOnly)
        {
            long baseCount = mode == 1 || mode == 3 ? intersection : 0;
            return checked(baseCount + (mode == 2 || mode == 3 ? primaryOnly + secondaryOnly : 0));
        }

        internal static void RefreshInBackground()
        {
            string grant = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SuperNumCube", "License", "grant.dat");
            // There is nothing to refresh without a saved grant file, and the compare-exchange
            // tests and claims the flag in one step, so only one refresh or activation runs at a
            // time.
            if (!File.Exists(grant) || Interlocked.CompareExchange(ref refreshing, 1, 0) != 0) return;
            Task.Run(() =>
            {
                try
                {
                    lock (Sync)
                    {
                        if (client == null) client = new LicenseClient();
                        // Connect(null) takes the re-verification path with the saved token;
                        // holding Sync over the network call makes ReadStatus return null and
                        // IsProfessional wait until it finishes.
                        client.Connect(null);
                    }
                }
                catch
                {
                    // A failure in the constructor or the connection discards the client, so the
                    // next user builds a new one.
                    lock (Sync) { client = null; }
                }
                finally
                {
                    // The flag is cleared in finally so that a failed refresh does not block later
                    // refreshes and activations.
                    Interlocked.Exchange(ref refreshing, 0);
                }
            });
        }

        internal static bool IsProfessional
        {
            get
            {
                // Unlike ReadStatus, this waits for the lock, and any validation exception counts
                // as not professional.
                lock (Sync)
                    try { return client != null && client.CachedValid(); }
                    catch { return false; }
            }
        }

        internal static bool Activate(IWin32Window owner)
        {
            // The flag stays claimed while the dialog is open, so background refreshes are skipped
            // and ReadStatus returns null meanwhile.
            if (Interlocked.CompareExchange(ref refreshing, 1, 0) != 0)
            {
                MessageBox.Show(owner, "正在验证授权，请稍后重试。", "专业版授权");
                return false;
            }
            try
            {
                // The LicenseClient constructor can throw, for example when device information is
                // unreadable, and that ends in the message at the catch below.
                lock (Sync) { if (client == null) client = new LicenseClient(); }
                using (var form = new ActivationForm(client))
                    return form.ShowDialog(owner) == DialogResult.OK;
            }
            catch
            {
                MessageBox.Show(owner, "暂时无法读取授权信息，您仍可使用免费版。", "专业版授权");
                return false;
            }
            finally
            {
                Interlocked.Exchange(ref refreshing, 0);
            }
        }

        internal static bool Ensure(IWin32Window owner, long count)
        {
            // The free-limit check comes first so small jobs never touch IsProfessional and its
            // lock; negative counts fail both checks and reach the dialog.
            if (Allows(count, false) || Allows(count, IsProfessional)) return true;
            using (var form = new Form { Text = "解锁专业版本", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(500, 220), AutoScaleMode = AutoScaleMode.Dpi, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new Font("Microsoft YaHei UI", 10F) })
            {
                Theme.PrepareDialog(form, false);
                var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 3 };
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                root.Controls.Add(new Label { Text = "联系客服解锁专业版本", AutoSize = true, Font = new Font(form.Font.FontFamily, 17F, FontStyle.Bold), Margin = new Padding(0, 0, 0, 14) });
                root.Controls.Add(new Label { Text = string.Format("免费版单次可处理 200 万条数据。\r\n本次共 {0:N0} 条，如有专业、庞大的数据处理需求，可升级专业版本。", count), AutoSize = true, MaximumSize = new Size(450, 0) });
                var buttons = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
                // Each button's DialogResult closes the modal and names the action: Yes is
                // support, Retry is activation and Cancel is close.
                var support = new Button { Text = "联系客服", AutoSize = true, Padding = new Padding(10, 5, 10, 5), DialogResult = DialogResult.Yes };
                var activate = new Button { Text = "输入激活码", AutoSize = true, Padding = new Padding(10, 5, 10, 5), DialogResult = DialogResult.Retry };
                var cancel = new Button { Text = "取消", AutoSize = true, Padding = new Padding(10, 5, 10, 5), DialogResult = DialogResult.Cancel };
                buttons.Controls.AddRange(new Control[] { support, activate, cancel });
                root.Controls.Add(buttons);
                form.Controls.Add(root);
                form.CancelButton = cancel;
                var result = form.ShowDialog(owner);
                // Successful activation is not enough alone; IsProfessional re-checks the cached
                // grant before the job is allowed.
                if (result == DialogResult.Retry) return Activate(owner) && IsProfessional;
                if (result == DialogResult.Yes)
                {
                    // Support opens inside the application when the owner is the main form;
                    // otherwise the shell opens a support web page.
                    var main = owner as MainForm;
                    if (main != null) main.ShowSupport();
                    else Process.Start(new ProcessStartInfo("https://vendor.example/") { UseShellExecute = true });
                }
                // The support and cancel paths both refuse the current job.
                return false;
            }
        }
    }
}
