/*
 * Wires up a Windows Forms phone-number tool: startup, a splash screen, a license activation
 * dialog, and the in-memory segment data and number logic behind them. Main installs exception
 * logging, starts a background license refresh, and ties two timers to the main form's lifetime;
 * the splash stays up until the main form is shown. SegmentDatabase loads a tab-separated segment
 * file and answers seven-digit prefix lookups, and ReadValidPhones hands it to the scanner for
 * validation. NumberGenerator expands segments into eleven-digit numbers, either every suffix or a
 * seeded distinct sample. PhoneRules normalizes raw input and tests the last four digits against
 * named patterns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NumCube
{
    /// <summary>
    /// Modal dialog that submits an activation code to the LicenseClient and closes with
    /// DialogResult.OK only when the client reports success.
    /// </summary>
    internal sealed class ActivationForm : Form
    {
        internal ActivationForm(LicenseClient client)
        {
            Text = "快客号码魔方 · 激活专业版";
            AutoScaleMode = AutoScaleMode.Dpi; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(600, 380);
            MinimumSize = new Size(620, 420);
            Font = new Font("Microsoft YaHei UI", 10); BackColor = Color.FromArgb(245, 248, 253);
            AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink; MaximizeBox = false; MinimizeBox = false;
            var outer = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(28), ColumnCount = 1, RowCount = 6 };
            for (int i = 0; i < 6; i++) outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(outer);
            outer.Controls.Add(new Label { Text = "激活专业版", Font = new Font(Font.FontFamily, 20, FontStyle.Bold), AutoSize = true });
            outer.Controls.Add(new Label { Text = "半年 ¥88 / 180天\u3000 一年 ¥158 / 365天\u3000 三年 ¥258 / 1095天", AutoSize = true, Margin = new Padding(0, 12, 0, 12) });
            // MaxLength caps typed or pasted codes at 24 characters; any further format check is
            // left to the client.
            var code = new TextBox { Dock = DockStyle.Fill, Font = new Font("Consolas", 15), MaxLength = 24, AccessibleName = "激活码" };
            code.MinimumSize = new Size(500, 0);
            outer.Controls.Add(code);
            // Starts with the client's current message, so the dialog opens showing the existing
            // license state.
            var status = new Label { Text = client.Message, AutoSize = true, MaximumSize = new Size(500, 0), Margin = new Padding(0, 10, 0, 10) };
            outer.Controls.Add(status);
            var activate = new Button { Text = "立即激活", AutoSize = true, Padding = new Padding(16, 7, 16, 7), BackColor = Color.FromArgb(30, 100, 240), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            outer.Controls.Add(activate);
            var support = new LinkLabel { Text = "购买授权 / 续费 / 换绑电脑：联系客服", AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
            outer.Controls.Add(support);
            support.LinkClicked += (x, e) => Process.Start(new ProcessStartInfo("https://support.example/") { UseShellExecute = true });
            // Connect runs on a pool thread so the window stays responsive, and the button is
            // disabled meanwhile so a second click cannot start a parallel attempt; the await
            // resumes on the UI thread before the controls are touched again.
            activate.Click += async (x, e) =>
            {
                activate.Enabled = false; status.Text = "正在安全连接授权服务器…";
                bool ok = await Task.Run(() => client.Connect(code.Text));
                activate.Enabled = true; status.Text = client.Message;
                if (ok) { DialogResult = DialogResult.OK; Close(); }
            };
            // AcceptButton lets Enter in the code box trigger the same click handler.
            AcceptButton = activate;
            Theme.PrepareDialog(this, false);
        }
    }
    internal static class Program
    {

        [STAThread]
        static void Main()
        {
            AppLog.Info("程序启动");
            // Failure to set the taskbar identity is ignored so that it cannot stop startup.
            try { SetCurrentProcessExplicitAppUserModelID("SuperNumCube.Desktop.2.17.2"); } catch { }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException routes UI-thread exceptions to the ThreadException handler below
            // instead of ending the process; Windows Forms requires this mode to be set before any
            // window is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => { AppLog.Error("界面线程未处理异常", e.Exception); MessageBox.Show("操作失败，详细信息已写入日志。\n" + e.Exception.Message, "快客号码魔方", MessageBoxButtons.OK, MessageBoxIcon.Error); };
            // Covers exceptions on other threads, which ThreadException does not see;
            // ExceptionObject need not be an Exception, so such an object is wrapped by its string
            // form for the log.
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => AppLog.Error("后台未处理异常", e.ExceptionObject as Exception ?? new Exception(Convert.ToString(e.ExceptionObject)));
            try
            {
                // Starts a license refresh before any window appears, so it can proceed while the
                // splash and main form are built.
                ExportAccess.RefreshInBackground();
                using (var splash = new SplashForm())
                {
                    // Refresh and DoEvents paint the splash at once, because the message loop only
                    // starts at Application.Run and the main form constructor runs first.
                    splash.Show(); splash.Refresh(); Application.DoEvents();
                    var main = new MainForm();
                var licenseTimer = new System.Windows.Forms.Timer { Interval = 60000 };
                // The second assignment wins, so the background refresh repeats hourly while the
                // main form is open.
                licenseTimer.Interval = 3600000;
                licenseTimer.Tick += (x, e) => ExportAccess.RefreshInBackground();
                // Both timers are stopped and disposed when the main form closes, so their
                // handlers never run against a closed form.
                main.FormClosed += (x, e) => { licenseTimer.Stop(); licenseTimer.Dispose(); };
                licenseTimer.Start();
                var statusTimer = new System.Windows.Forms.Timer { Interval = 15000 };
                statusTimer.Tick += (x, e) => main.UpdateLicenseStatus();
                main.FormClosed += (x, e) => { statusTimer.Stop(); statusTimer.Dispose(); };
                // The license status refreshes every 15 seconds and also whenever the user returns
                // to the window.
                main.Activated += (x, e) => main.UpdateLicenseStatus();
                statusTimer.Start();
                // The splash stays up until the main form is first shown; main is then activated
                // so it takes focus from the topmost splash.
                main.Shown += (x, e) => { splash.Close(); main.Activate(); };
                    Application.Run(main);
                }
            }
            catch (Exception ex) { AppLog.Error("未处理异常", ex); MessageBox.Show("程序发生错误，详细信息已写入日志。\n" + ex.Message, "快客号码魔方", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            finally { AppLog.Info("程序关闭"); }
        }
        [DllImport("shell32.dll", SetLastError=true)]
        private static extern int SetCurrentProcessExplicitAppUserModelID([MarshalAs(UnmanagedType.LPWStr)] string appID);
    }
    /// <summary>
    /// Borderless, topmost splash drawn from an embedded image; if the resource is absent only the
    /// dark background shows.
    /// </summary>
    internal sealed class SplashForm : Form
    {
        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(1000, 562);
            BackColor = Color.FromArgb(2, 12, 35);
            // The image is copied into a new Bitmap because an image from FromStream needs its
            // stream open for its whole life; the copy lets both the stream and the source image
            // be disposed here.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("NumCube.Splash.jpg"))
                if (stream != null)
                    using (var image = Image.FromStream(stream))
                        BackgroundImage = new Bitmap(image);
            BackgroundImageLayout = ImageLayout.Stretch;
        }
    }
    /// <summary>
    /// One row of the segment file; Load fills the fields from its seven tab-separated columns in
    /// this order.
    /// </summary>
    internal sealed class SegmentRecord { public string Segment, Province, City, Carrier, AreaCode, PostalCode, AdminCode; }
    internal sealed class NumberGenerationOptions
    {
        public readonly List<string> Segments = new List<string>();
        /// <summary>
        /// Defaults to 10000, the same per-segment cap Generate applies.
        /// </summary>
        public int Count = 10000;
    }
    internal static class NumberGenerator
    {
        /// <summary>
        /// Trims the name; the three named carriers come back unchanged and anything else,
        /// including null or empty, maps to the virtual-operator label.
        /// </summary>
        public static string CarrierCategory(string carrier)
        {
            carrier = (carrier ?? string.Empty).Trim();
            return carrier == "中国移动" || carrier == "中国联通" || carrier == "中国电信" ? carrier : "虚拟运营商";
        }
        public static List<string> Generate(IList<string> segments, int countPerSegment, int seed)
        {
            // Keeps only segments of exactly seven digits, dropping nulls and duplicates by
            // ordinal comparison while preserving first order.
            var selected = (segments ?? new string[0]).Where(x => x != null && x.Length == 7 && x.All(char.IsDigit)).Distinct(StringComparer.Ordinal).ToList();
            if (selected.Count == 0 || countPerSegment <= 0) return new List<string>();
            // A segment has at most 10,000 distinct suffixes, so larger requests are capped; e.g.
            // 3 segments with countPerSegment 25,000 give limit 10,000 and 30,000 numbers.
            int limit = Math.Min(10000, countPerSegment);
            long total = (long)selected.Count * limit;
            // The check is done in long arithmetic so the capacity cast below cannot overflow.
            if (total > int.MaxValue) throw new InvalidOperationException("生成结果超过单次可容纳的数量，请减少号段选择。");
            var result = new List<string>((int)total);
            for (int segmentIndex = 0; segmentIndex < selected.Count; segmentIndex++)
            {
                // A full request enumerates every suffix in ascending order, D4 padding giving
                // 0000 through 9999, and ignores the seed.
                if (limit == 10000)
                {
                    for (int suffix = 0; suffix < 10000; suffix++)
                        result.Add(selected[segmentIndex] + suffix.ToString("D4"));
                    continue;
                }
                // Avoid allocating and shuffling 10,000 suffixes per segment. For
                // smaller samples, draw distinct suffixes and use Floyd's algorithm,
                // which is O(k) in both time and memory.
                var random = new Random(unchecked(seed + segmentIndex * 7919));
                // The generator above is seeded with seed plus index times 7919, wrapping on
                // overflow, so the same seed and segment list reproduce the same samples while
                // segments differ.
                var suffixes = new HashSet<int>();
                // For each upper from 10000-limit to 9999, a value is drawn from 0..upper; if it
                // is already taken, upper itself is added, which is new because every earlier draw
                // stayed below it. E.g. limit 2 draws at upper 9998 and 9999 and always yields two
                // distinct suffixes.
                for (int upper = 10000 - limit; upper < 10000; upper++)
                {
                    int candidate = random.Next(upper + 1);
                    if (!suffixes.Add(candidate)) suffixes.Add(upper);
                }
                // HashSet enumeration order is unspecified, so sampled suffixes are not guaranteed
                // to come out ascending.
                foreach (int suffix in suffixes)
                    result.Add(selected[segmentIndex] + suffix.ToString("D4"));
            }
            return result;
        }
    }
    internal sealed class FileComparisonResult
    {
        public int PrimaryCount;
        public int SecondaryCount;
        public readonly List<string> Intersection = new List<string>();
        public readonly List<string> PrimaryOnly = new List<string>();
        public readonly List<string> SecondaryOnly = new List<string>();
    }
    internal static class FileComparisonEngine
    {
        /// <summary>
        /// Each side is deduplicated first, so the counts are of distinct non-blank values; every
        /// output list keeps its own input's order, using ordinal comparison. E.g. primary a,b,a
        /// and secondary b,c give Intersection b, PrimaryOnly a, SecondaryOnly c, PrimaryCount 2.
        /// </summary>
        public static FileComparisonResult Compare(IEnumerable<string> primary, IEnumerable<string> secondary)
        {
            var first = DistinctInOrder(primary);
            var second = DistinctInOrder(secondary);
            var firstSet = new HashSet<string>(first, StringComparer.Ordinal);
            var secondSet = new HashSet<string>(second, StringComparer.Ordinal);
            var result = new FileComparisonResult
            {
                PrimaryCount = first.Count,
                SecondaryCount = second.Count
            };
            result.Intersection.AddRange(first.Where(secondSet.Contains));
            result.PrimaryOnly.AddRange(first.Where(x => !secondSet.Contains(x)));
            result.SecondaryOnly.AddRange(second.Where(x => !firstSet.Contains(x)));
            return result;
        }
        public static List<string> ReadValidPhones(string path, SegmentDatabase db, Func<bool> cancelled)
        {
            return ReadValidPhones(path, db, cancelled, null);
        }

        public static List<string> ReadValidPhones(string path, SegmentDatabase db,
                                                   Func<bool> cancelled, Action<long> bytesDone)
        {
            // Segment validation is requested only when a database is given; the loop below
            // removes repeats from the scanner's output, keeping first occurrences.
            var raw = FastPhoneScanner.ScanFile(path, db, db != null, cancelled, bytesDone, null);
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < raw.Count; i++)
            {
                // Cancellation is polled every 65,536 items, starting at item 0, which keeps the
                // check cheap on large files; it surfaces as OperationCanceledException.
                if ((i & 0xFFFF) == 0 && cancelled != null && cancelled())
                    throw new OperationCanceledException();
                if (seen.Add(raw[i]))
                    result.Add(raw[i]);
            }
            return result;
        }
        /// <summary>
        /// Skips null, empty and whitespace-only values and keeps the first occurrence of each.
        /// </summary>
        private static List<string> DistinctInOrder(IEnumerable<string> values)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string value in values ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(value)) continue;
                if (seen.Add(value)) result.Add(value);
            }
            return result;
        }
    }
    internal sealed class SegmentDatabase
    {
        /// <summary>
        /// Seven-digit codes from 1000000 to 1999999, the segments starting with 1, sit in a flat
        /// array indexed by code minus FastBase; any other code falls back to the dictionary.
        /// </summary>
        private const int FastBase = 1000000;
        private const int FastSize = 1000000;

        public bool HasSegments => Records.Count > 0;

        public void Load(string path)
        {
            Records.Clear();
            BySegment.Clear();
            bySegmentCode.Clear();
            Areas.Clear();
            // The array is built locally and swapped in after the file is read, so fastRecords is
            // replaced whole rather than edited in place.
            var byCode = new SegmentRecord[FastSize];
            using (var reader = new StreamReader(path, Encoding.UTF8, true, 1024 * 1024))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Skips blank lines, # comments and the header row.
                    if (line.Length == 0 || line[0] == '#' || line.StartsWith("segment\t")) continue;
                    var fields = line.Split('\t');
                    // Rows need at least seven tab fields and a seven-character segment; a
                    // repeated segment keeps its first row.
                    if (fields.Length < 7 || fields[0].Length != 7 || BySegment.ContainsKey(fields[0])) continue;
                    var r = new SegmentRecord
                    {
                        Segment = fields[0], Province = fields[1], City = fields[2],
                        Carrier = fields[3], AreaCode = fields[4], PostalCode = fields[5],
                        AdminCode = fields[6]
                    };
                    Records.Add(r);
                    BySegment.Add(r.Segment, r);
                    int code;
                    // Example: segment 1380013 parses to code 1380013, which goes into the
                    // dictionary and into slot 380013 of the array.
                    if (int.TryParse(r.Segment, out code))
                    {
                        bySegmentCode[code] = r;
                        int rel = code - FastBase;
                        if (rel >= 0 && rel < FastSize) byCode[rel] = r;
                    }
                }
            }
            fastRecords = byCode;
            // Areas maps each province to its distinct non-blank cities in ordinal order.
            foreach (var p in Records.GroupBy(x => x.Province).OrderBy(x => x.Key, StringComparer.Ordinal))
                Areas[p.Key] = p.Select(x => x.City).Where(x => !string.IsNullOrWhiteSpace(x))
                    .Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        }
        /// <summary>
        /// Parses the first seven characters as digits without allocating; a shorter string or any
        /// non-digit among them fails. Example: 13800138000 gives code 1380013 and array index
        /// 380013.
        /// </summary>
        public bool TryGet(string phone, out SegmentRecord record)
        {
            record = null;
            if (phone == null || phone.Length < 7) return false;
            /* Only the first seven characters matter to the cube database.
               Parsing them directly avoids a temporary string while retaining
               strict numeric checks. */
            int code = 0;
            for (int i = 0; i < 7; i++)
            {
                int d = phone[i] - '0';
                if (d < 0 || d > 9) return false;
                code = code * 10 + d;
            }
            int fastIndex = code - FastBase;
            if (fastIndex >= 0 && fastIndex < FastSize)
            {
                record = fastRecords[fastIndex];
                return record != null;
            }
            return bySegmentCode.TryGetValue(code, out record);
        }

        /// <summary>
        /// Looks up a segment that was already parsed into its numeric code.
        /// </summary>
        public bool TryGetByCode(int code, out SegmentRecord record)
        {
            // Uses the same range split as TryGet, without the digit parsing.
            int fastIndex = code - FastBase;
            if (fastIndex >= 0 && fastIndex < FastSize)
            {
                record = fastRecords[fastIndex];
                return record != null;
            }
            return bySegmentCode.TryGetValue(code, out record);
        }

        /// <summary>
        /// Membership test for an already extracted seven digit segment code.
        /// </summary>
        public bool ContainsCode(int code)
        {
            // Same lookup as TryGetByCode, returning only whether a record exists.
            int fastIndex = code - FastBase;
            if (fastIndex >= 0 && fastIndex < FastSize)
                return fastRecords[fastIndex] != null;
            return bySegmentCode.ContainsKey(code);
        }

        /// <summary>
        /// Determines whether the first seven digits belong to the
        /// numbering database.
        /// </summary>
        public bool ContainsPhoneSegment(string phone)
        {
            SegmentRecord ignored;
            return TryGet(phone, out ignored);
        }
        /// <summary>
        /// A null, empty or 全部 value disables the province, city or carrier filter; carrier matches
        /// by prefix and segment by the trimmed prefix, and ToList runs the chained filters once
        /// over Records.
        /// </summary>
        public List<SegmentRecord> Filter(string province, string city, string carrier, string prefix)
        {
            IEnumerable<SegmentRecord> items = Records;
            if (!string.IsNullOrEmpty(province) && province != "全部") items = items.Where(x => x.Province == province);
            if (!string.IsNullOrEmpty(city) && city != "全部") items = items.Where(x => x.City == city);
            if (!string.IsNullOrEmpty(carrier) && carrier != "全部") items = items.Where(x => x.Carrier.StartsWith(carrier));
            if (!string.IsNullOrWhiteSpace(prefix)) items = items.Where(x => x.Segment.StartsWith(prefix.Trim()));
            return items.ToList();
        }
        public static List<string> DistinctSorted(IEnumerable<string> values)
        {
            // Ordering uses the default culture-sensitive comparer, unlike the ordinal order of
            // Areas, and the 全部 entry is always placed first.
            var result = values.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
            result.Insert(0, "全部");
            return result;
        }
        public readonly List<SegmentRecord> Records = new List<SegmentRecord>();
        public readonly Dictionary<string, SegmentRecord> BySegment = new Dictionary<string, SegmentRecord>();
        public readonly SortedDictionary<string, List<string>> Areas = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);

        private readonly Dictionary<int, SegmentRecord> bySegmentCode = new Dictionary<int, SegmentRecord>();
        private SegmentRecord[] fastRecords = new SegmentRecord[FastSize];
    }
    internal static class PhoneRules
    {
        /// <summary>
        /// Requires exactly eleven ASCII digits, a leading 1 and a second digit from 3 to 9.
        /// </summary>
        public static bool IsMobile(string value) => value != null && value.Length == 11 && value[0] == '1' && value[1] >= '3' && value[1] <= '9' && value.All(c => c >= '0' && c <= '9');
        public static string Normalize(string raw)
        {
            if (raw == null) return "";
            var sb = new StringBuilder();
            foreach (char c in raw) if (c >= '0' && c <= '9') sb.Append(c);
            string d = sb.ToString();
            // The country code is stripped only when eleven digits would remain; e.g. "+86
            // 138-0013-8000" yields 8613800138000, thirteen digits, so 13800138000 is returned.
            if (d.StartsWith("0086") && d.Length == 15) d = d.Substring(4); else if (d.StartsWith("86") && d.Length == 13) d = d.Substring(2);
            return d;
        }
        public static bool Match(string phone, string rule, string custom)
        {
            // phone must have at least eleven characters or Substring throws; tail is the
            // characters at positions 7 through 10.
            string tail = phone.Substring(7, 4);
            switch (rule)
            {
                case "全部号码": return true;
                case "AAAA（四位相同）": return tail[0] == tail[1] && tail[1] == tail[2] && tail[2] == tail[3];
                // True when the first three or the last three tail digits match, e.g. 1112 or 2111
                // but not 1211.
                case "AAA（至少三连）": return (tail[0] == tail[1] && tail[1] == tail[2]) || (tail[1] == tail[2] && tail[2] == tail[3]);
                // This inequality, and the ones in ABAB and ABBA, keeps AAAA tails out of these
                // patterns.
                case "AABB": return tail[0] == tail[1] && tail[2] == tail[3] && tail[0] != tail[2];
                case "ABAB": return tail[0] == tail[2] && tail[1] == tail[3] && tail[0] != tail[1];
                case "ABBA": return tail[0] == tail[3] && tail[1] == tail[2] && tail[0] != tail[1];
                case "顺子（升序）": return Step(tail, 1);
                case "顺子（降序）": return Step(tail, -1);
                // The trimmed custom text is compared against the whole number, so a suffix longer
                // than four digits also works.
                case "自定义尾号": return !string.IsNullOrWhiteSpace(custom) && phone.EndsWith(custom.Trim());
                // Checks all eleven characters, not just the tail.
                case "排除数字4": return phone.IndexOf('4') < 0;
                // Unknown rule names accept every number.
                default: return true;
            }
        }
        /// <summary>
        /// Each digit must equal the previous one plus direction, modulo 10, so runs may wrap: 7890
        /// and 8901 count as ascending and 2109 as descending.
        /// </summary>
        private static bool Step(string s, int direction)
        {
            for (int i = 1; i < s.Length; i++)
                if ((s[i] - '0') != ((s[i - 1] - '0') + direction + 10) % 10) return false;
            return true;
        }
    }
}
