/*
 * Checks online for a newer release without blocking the UI. CheckAsync downloads a JSON manifest
 * on a BackgroundWorker and deserialises it into UpdateManifest. The completion handler then
 * validates it, compares its version with the running assembly's, and opens UpdateDialog when it
 * is newer. The showNoUpdate flag decides whether failures and the up-to-date case are reported to
 * the user or only logged.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NumCube
{
    /// <summary>
    /// JavaScriptSerializer fills these properties from the manifest's JSON fields by name; a field
    /// that is absent leaves its property at the default.
    /// </summary>
    internal sealed class UpdateManifest
    {
        public string latestVersion { get; set; }
        public string title { get; set; }
        public string[] description { get; set; }
        public string downloadUrl { get; set; }
        public bool forceUpdate { get; set; }
        public string publishDate { get; set; }
    }

    internal static class UpdateChecker
    {
        internal const string ManifestUrl = "https://updates.example/download/version.json";
        /// <summary>
        /// Guards against overlapping checks; it is set before the worker starts and cleared first
        /// thing on completion, so a failed check does not block later ones.
        /// </summary>
        private static bool checking;

        /// <summary>
        /// With showNoUpdate false, a check stays silent unless a newer version is found; with it
        /// true, every outcome produces a message.
        /// </summary>
        public static void CheckAsync(IWin32Window owner, bool showNoUpdate)
        {
            if (checking) return;
            checking = true;
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += delegate(object sender, DoWorkEventArgs e)
            {
                // The OR adds TLS 1.2 to the process-wide protocol set without removing the
                // protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.UserAgent] = "SuperNumCube/" + CurrentVersion;
                    // NUMCUBE_UPDATE_URL points the check at another server, as NUMCUBE_UI_SCALE
                    // overrides the scale.
                    string url = Environment.GetEnvironmentVariable("NUMCUBE_UPDATE_URL");
                    string json = client.DownloadString(string.IsNullOrEmpty(url) ? ManifestUrl : url);
                    JavaScriptSerializer ser = new JavaScriptSerializer();
                    // Network and parse exceptions escape DoWork and reach the completion handler
                    // as e.Error rather than crashing the app.
                    e.Result = ser.Deserialize<UpdateManifest>(json);
                }
            };
            // Runs on the thread that called RunWorkerAsync, so the message boxes and the dialog
            // use the owner's UI thread.
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e)
            {
                checking = false;
                if (e.Error != null)
                {
                    AppLog.Error("在线版本检测失败", e.Error);
                    if (showNoUpdate) MessageBox.Show(owner, "暂时无法连接更新服务器，请稍后重试。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                UpdateManifest manifest = e.Result as UpdateManifest;
                if (!IsValid(manifest))
                {
                    AppLog.Error("在线版本配置无效", new InvalidOperationException("version.json 缺少版本号或下载地址"));
                    if (showNoUpdate) MessageBox.Show(owner, "更新配置暂不可用，请稍后重试。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Equal, older or unparsable versions all fall through to the up-to-date branch.
                if (!IsNewer(manifest.latestVersion, CurrentVersion))
                {
                    if (showNoUpdate) MessageBox.Show(owner, "当前已是最新版本（" + CurrentVersion + "）。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                AppLog.Info("发现新版本 " + manifest.latestVersion);
                // Only reached when the manifest is valid and strictly newer; the dialog is modal
                // to the owner and disposed afterwards.
                using (UpdateDialog dialog = new UpdateDialog(manifest, CurrentVersion))
                    dialog.ShowDialog(owner);
            };
            worker.RunWorkerAsync();
        }

        internal static string CurrentVersion
        {
            get
            {
                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        internal static bool IsNewer(string latest, string current)
        {
            Version a, b;
            // The result is false if either string fails to parse. Version comparison is numeric,
            // so 1.10.0 counts as newer than 1.9.0. A missing build or revision (-1) counts as 0,
            // so 1.4.2.0 is not newer than 1.4.2.
            return Version.TryParse(latest, out a) && Version.TryParse(current, out b) &&
                new Version(a.Major, a.Minor, Math.Max(0, a.Build), Math.Max(0, a.Revision)) > new Version(b.Major, b.Minor, Math.Max(0, b.Build), Math.Max(0, b.Revision));
        }

        /// <summary>
        /// A manifest is usable only with a parsable version and an absolute http or https download
        /// address; other schemes such as file are rejected.
        /// </summary>
        private static bool IsValid(UpdateManifest manifest)
        {
            Version v;
            Uri uri;
            return manifest != null && Version.TryParse(manifest.latestVersion, out v) &&
                Uri.TryCreate(manifest.downloadUrl, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
        }
    }
}
