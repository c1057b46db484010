/*
 * Shows a modal notice for an available update, built from a manifest: a title, a version line, a
 * read-only release-notes box and a button row, stacked in a one-column table. The download button
 * opens the manifest's download address through the shell and then closes the dialog with OK. When
 * the manifest forces the update, the title-bar close box and the "later" button are both left
 * out, so no cancel path is offered.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace NumCube
{
    /// <summary>发现新版本时的提示窗口；强制更新时没有“稍后再说”。</summary>
    internal sealed class UpdateDialog : Form
    {
        public UpdateDialog(UpdateManifest manifest, string currentVersion)
        {
            Text = "发现新版本 - 快客号码魔方";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            // A forced update hides the close box, matching the "later" button that is also
            // omitted below.
            ControlBox = !manifest.forceUpdate;
            AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(520, 360);
            Font = Theme.Ui(10f);
            Theme.PrepareDialog(this, false);
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 4 };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Only the release-notes row is given a percentage, so it takes all leftover height
            // while the other three rows size to their content.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(new Label { Text = string.IsNullOrEmpty(manifest.title) ? "发现新版本" : manifest.title, AutoSize = true, Font = Theme.UiBold(15f), Margin = new Padding(0, 0, 0, 10) });
            root.Controls.Add(new Label { Text = "当前版本：" + currentVersion + "\u3000最新版本：" + manifest.latestVersion + (string.IsNullOrEmpty(manifest.publishDate) ? "" : "\u3000发布日期：" + manifest.publishDate), AutoSize = true, ForeColor = Theme.Text2, Margin = new Padding(0, 0, 0, 10) });
            root.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, TabStop = false, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Theme.Surface,
                Text = string.Join("\r\n", manifest.description ?? new string[0]) });
            // Right-to-left flow places the first control added at the far right, so "later"
            // (added first) sits right of download.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Margin = new Padding(0, 12, 0, 0) };
            SoftButton download = DialogKit.Button("立即下载", SoftButtonKind.Primary);
            // UseShellExecute hands the address to the system's default handler; setting
            // DialogResult afterwards closes the modal dialog.
            download.Click += (s, e) => { Process.Start(new ProcessStartInfo(manifest.downloadUrl) { UseShellExecute = true }); DialogResult = DialogResult.OK; };
            if (!manifest.forceUpdate)
            {
                SoftButton later = DialogKit.Button("稍后再说");
                later.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(later);
                CancelButton = later;
            }
            buttons.Controls.Add(download);
            root.Controls.Add(buttons);
            Controls.Add(root);
            // Enter triggers download; Escape maps to "later" only when that button was created.
            AcceptButton = download;
        }
    }
}
