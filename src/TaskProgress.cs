/*
 * Tracks and formats the progress of long jobs, and extracts mainland mobile numbers from large
 * text files using parallel workers. TaskMeter takes thread-safe counter updates from worker
 * threads, and Read turns them into a MeterSnapshot that Describe renders as a Chinese status
 * line. FastPhoneScanner.ScanFile reads the file in fixed-size character blocks and cuts each
 * block at its last newline so no number straddles two blocks. It queues blocks to workers that
 * run Scan, then joins the per-block results in sequence order. SegmentExportChoice filters the
 * resulting numbers by prefix code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NumCube {
    /// <summary>
    /// Point-in-time copy of a TaskMeter, filled under its lock so the fields agree with each
    /// other; Done is already clamped to 0..Total.
    /// </summary>
    internal sealed class MeterSnapshot {
        public double Percent; public string Stage, Detail, FoundLabel;
        public long Done, Total, Found; public MeterUnit Unit;
        public bool Indeterminate; public double Seconds, StageSeconds;
    }

    /// <summary>
    /// Done and found are updated lock-free through Interlocked so hot loops can report cheaply,
    /// while the stage fields, detail and found label change only under gate.
    /// </summary>
    internal sealed class TaskMeter {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly object gate = new object();
        private long done, found, total = 1, stageStartedMs;
        private int fromPercent, toPercent = 100;
        private string stage = "", detail = "", foundLabel = "";
        private MeterUnit unit; private bool indeterminate;

        /// <summary>
        /// Maps this stage's progress onto the overall percent band startPercent..endPercent,
        /// clamped so 0 &lt;= from &lt;= to &lt;= 100; totalWork below 1 becomes 1 so Read never
        /// divides by zero. Done restarts at zero but found is kept across stages.
        /// </summary>
        public void Stage(string name, long totalWork, MeterUnit workUnit, int startPercent, int endPercent) {
            lock (gate) {
                stage = name ?? ""; total = Math.Max(1, totalWork); unit = workUnit;
                fromPercent = Math.Max(0, Math.Min(100, startPercent));
                toPercent = Math.Max(fromPercent, Math.Min(100, endPercent));
                indeterminate = false; stageStartedMs = clock.ElapsedMilliseconds;
                Interlocked.Exchange(ref done, 0L);
            }
        }
        /// <summary>
        /// Leaves total, done and the percent band untouched, so Read reports the previous
        /// fromPercent until the next Stage call clears indeterminate.
        /// </summary>
        public void Busy(string name) {
            lock (gate) { stage = name ?? ""; indeterminate = true; stageStartedMs = clock.ElapsedMilliseconds; }
        }
        public void Add(long amount) { if (amount > 0) Interlocked.Add(ref done, amount); }
        public void Set(long amount) { Interlocked.Exchange(ref done, Math.Max(0L, amount)); }
        public void AddFound(long amount) { if (amount != 0) Interlocked.Add(ref found, amount); }
        public void SetFoundLabel(string label) { lock (gate) foundLabel = label ?? ""; }
        public void SetDetail(string text) { lock (gate) detail = text ?? ""; }
        public double Seconds { get { return clock.ElapsedMilliseconds / 1000.0; } }

        public MeterSnapshot Read() {
            MeterSnapshot s = new MeterSnapshot();
            long d, now;
            lock (gate) {
                // Done may overshoot total, because Add does not clamp, so it is capped here
                // before computing the percent.
                d = Math.Max(0L, Math.Min(total, Interlocked.Read(ref done)));
                s.Stage = stage; s.Detail = detail; s.Done = d; s.Total = total; s.Unit = unit;
                s.Found = Interlocked.Read(ref found); s.FoundLabel = foundLabel; s.Indeterminate = indeterminate;
                now = clock.ElapsedMilliseconds; s.Seconds = now / 1000.0;
                s.StageSeconds = Math.Max(0L, now - stageStartedMs) / 1000.0;
                // Linear interpolation: with the band 20..60, total 200 and done 50, percent = 20
                // + 40 * 0.25 = 30.
                s.Percent = indeterminate ? fromPercent : fromPercent + (toPercent - fromPercent) * (d / (double)total);
            }
            return s;
        }
        /// <summary>
        /// Builds a single status line; indeterminate stages show only the stage name, the found
        /// count and elapsed time.
        /// </summary>
        public static string Describe(MeterSnapshot s) {
            if (s == null) return "";
            StringBuilder b = new StringBuilder(96);
            b.Append(s.Stage);
            if (s.Indeterminate) {
                b.Append("…");
                if (s.Found > 0 && !string.IsNullOrEmpty(s.FoundLabel)) b.Append(" · ").Append(s.FoundLabel).Append(' ').Append(s.Found.ToString("N0")).Append(" 个");
                b.Append(" · 已用时 ").Append(FormatDuration(s.Seconds));
                return b.ToString();
            }
            b.Append(' ').Append(((int)Math.Floor(s.Percent)).ToString()).Append('%');
            if (s.Unit == MeterUnit.Bytes) b.Append(" · ").Append(FormatBytes(s.Done)).Append(" / ").Append(FormatBytes(s.Total));
            else if (s.Unit == MeterUnit.Files) b.Append(" · 第 ").Append(Math.Min(s.Total, s.Done + 1).ToString("N0")).Append(" / ").Append(s.Total.ToString("N0")).Append(" 个文件");
            else b.Append(" · ").Append(s.Done.ToString("N0")).Append(" / ").Append(s.Total.ToString("N0")).Append(" 条");
            if (!string.IsNullOrEmpty(s.Detail)) b.Append(" · ").Append(s.Detail);
            if (!string.IsNullOrEmpty(s.FoundLabel)) b.Append(" · ").Append(s.FoundLabel).Append(' ').Append(s.Found.ToString("N0")).Append(" 个");
            // A rate is shown only after 0.8 s in the stage, so a tiny elapsed time does not give
            // a huge spike; it uses stage time, while the remaining-time estimate uses total time.
            if (s.StageSeconds >= 0.8 && s.Done > 0) {
                double rate = s.Done / s.StageSeconds;
                if (s.Unit == MeterUnit.Bytes) b.Append(" · ").Append(FormatBytes((long)rate)).Append("/秒");
                else if (s.Unit == MeterUnit.Items) b.Append(" · ").Append(FormatRate(rate)).Append("/秒");
            }
            double remaining;
            if (s.Seconds >= 1.5 && s.Percent >= 3 && s.Percent < 99.5) {
                // Assumes a steady pace over the whole run: 30 s elapsed at 25% gives 30 * 75 / 25
                // = 90 s, shown as 1 分 30 秒; the 3% and 99.5% bounds drop early noisy or near-zero
                // estimates.
                remaining = s.Seconds * (100 - s.Percent) / s.Percent;
                b.Append(" · 剩余约 ").Append(FormatDuration(remaining));
            }
            return b.ToString();
        }

        /// <summary>
        /// Uses binary units, so 1536 bytes gives "1.5 KB"; sizes of 1 GiB and above use two
        /// decimals.
        /// </summary>
        public static string FormatBytes(long bytes) {
            if (bytes < 1024) return bytes + " B";
            if (bytes < 1024L * 1024) { double v = bytes / 1024.0; return v.ToString("0.0") + " KB"; }
            if (bytes < 1024L * 1024 * 1024) { double v = bytes / 1048576.0; return v.ToString("0.0") + " MB"; }
            return (bytes / 1073741824.0).ToString("0.00") + " GB";
        }
        public static string FormatRate(double perSecond) {
            // Rates of 10,000 or more are divided by 10,000, so 25,000 per second prints as 2.5
            // followed by the unit.
            if (perSecond >= 10000) { double v = perSecond / 10000.0; return v.ToString("0.0") + " 万条"; }
            return Math.Round(perSecond).ToString("N0") + " 条";
        }
        public static string FormatDuration(double seconds) {
            // NaN, infinite and negative inputs print as 0 seconds instead of failing.
            if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) seconds = 0;
            if (seconds < 10) return seconds.ToString("0.0") + " 秒";
            if (seconds < 60) return Math.Round(seconds).ToString("0") + " 秒";
            long s = (long)Math.Round(seconds);
            if (s < 3600) return (s / 60) + " 分 " + (s % 60) + " 秒";
            return (s / 3600) + " 小时 " + ((s % 3600) / 60) + " 分";
        }
    }

    internal static class FastPhoneScanner {
        /// <summary>
        /// Block size in chars, not bytes; it also sets the reader and FileStream buffer sizes.
        /// </summary>
        private const int BlockChars = 1024 * 1024;
        /// <summary>
        /// Tail kept for rescanning when a block has no newline; it exceeds the longest form Scan
        /// accepts, "+86 1xx xxxx xxxx" at 17 chars.
        /// </summary>
        private const int LookAhead = 32;

        public static List<string> ScanFile(string path, SegmentDatabase db,
            bool requireSegment, Func<bool> cancelled, Action<long> bytesDone, Action<long> foundAdded) {
            // Leaves one core for the reader thread, with at least one and at most six workers.
            int workers = Math.Max(1, Math.Min(6, Environment.ProcessorCount - 1));
            Dictionary<int, List<string>> results =
                new Dictionary<int, List<string>>();
            // Recycles block buffers; workers return each buffer in their finally block, so it
            // comes back even after an error.
            System.Collections.Concurrent.ConcurrentBag<char[]> pool =
                new System.Collections.Concurrent.ConcurrentBag<char[]>();
            Exception failure = null;
            Task[] tasks;
            int sequence = 0;
            using (System.Collections.Concurrent.BlockingCollection<Block> queue =
                new System.Collections.Concurrent.BlockingCollection<Block>(workers * 2)) {
                tasks = new Task[workers];
                for (int i = 0; i < workers; i++) tasks[i] = Task.Factory.StartNew(delegate {
                    foreach (Block b in queue.GetConsumingEnumerable()) {
                        try {
                            // After a failure or cancel, workers keep draining the queue without
                            // scanning, so CompleteAdding lets them finish and every buffer is
                            // returned.
                            if (failure != null || (cancelled != null && cancelled())) continue;
                            List<string> local = new List<string>(Math.Max(16, (b.Length - b.Start) / 13));
                            // Queued blocks end at a newline or at end of file, so the scan limit
                            // is the full length.
                            Scan(b.Buffer, b.Start, b.Length, b.Length, db, requireSegment, local);
                            lock (results) results[b.Sequence] = local;
                            if (foundAdded != null && local.Count > 0) foundAdded(local.Count);
                            if (bytesDone != null && b.Bytes > 0) bytesDone(b.Bytes);
                        } catch (Exception ex) { lock (results) { if (failure == null) failure = ex; } }
                        finally { pool.Add(b.Buffer); }
                    }
                }, TaskCreationOptions.LongRunning);
                try {
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite, BlockChars, FileOptions.SequentialScan);
                using (fs)
                using (StreamReader reader = new StreamReader(fs, Encoding.UTF8, true, BlockChars)) {
                    char[] spill = null;
                    int carry = 0, start = 0; long last = 0; bool eof = false;
                    while (!eof) {
                        if (cancelled != null && cancelled()) throw new OperationCanceledException();
                        if (failure != null) break;
                        char[] block;
                        if (!pool.TryTake(out block)) block = new char[BlockChars];
                        // The tail left over from the previous block goes first, so a line cut at
                        // the block edge is read whole.
                        if (carry > 0) Array.Copy(spill, 0, block, 0, carry);
                        int got = carry, n = reader.ReadBlock(block, got, BlockChars - got);
                        // A short read means end of stream; a full block means more text may
                        // follow.
                        got += n; eof = got < BlockChars;
                        // Bytes progress comes from the stream position. It can run ahead of the
                        // decoded chars because of buffering, and it never moves backward.
                        long position = SafePosition(fs), delta = Math.Max(0L, position - last);
                        last = Math.Max(last, position); carry = 0;
                        if (eof) {
                            // The final block keeps its own start so a one-char prefix from the
                            // no-newline path is not rescanned.
                            if (got > start) { queue.Add(new Block { Buffer = block, Start = start, Length = got, Sequence = sequence++, Bytes = delta }); break; }
                            pool.Add(block);
                            if (bytesDone != null && delta > 0) bytesDone(delta);
                            break;
                        }
                        // Numbers never span lines, because IsSeparator rejects CR and LF, so
                        // cutting after the last newline cannot split a match.
                        int safe = Array.LastIndexOf(block, '\n', got - 1, got);
                        if (safe >= 0) {
                            carry = got - (safe + 1);
                            if (carry > 0) {
                                if (spill == null) spill = new char[BlockChars];
                                Array.Copy(block, safe + 1, spill, 0, carry);
                            }
                            queue.Add(new Block { Buffer = block, Start = start, Length = safe + 1,
                                Sequence = sequence++, Bytes = delta });
                            start = 0; continue;
                        }
                        // A block with no newline is scanned here on the reader thread, and only
                        // up to got - LookAhead. A number starting in the tail is left for the
                        // next block, where it is read whole.
                        List<string> local = new List<string>(Math.Max(16, got / 13));
                        int lastCommitted = Scan(block, start, got, got - LookAhead, db, requireSegment, local);
                        lock (results) results[sequence++] = local;
                        if (foundAdded != null && local.Count > 0) foundAdded(local.Count);
                        if (bytesDone != null && delta > 0) bytesDone(delta);
                        lastCommitted = Math.Max(1, Math.Min(got, lastCommitted));
                        // One char before the resume point is carried and start is set to 1, so
                        // the next block can still check the previous char for a digit. Scan
                        // stopping at 1,048,544 in a full block carries 33 chars.
                        carry = got - (lastCommitted - 1);
                        if (spill == null) spill = new char[BlockChars];
                        Array.Copy(block, lastCommitted - 1, spill, 0, carry);
                        start = 1; pool.Add(block);
                    }
                }
                } finally { queue.CompleteAdding(); try { Task.WaitAll(tasks); } catch (AggregateException) {} }
            }
            if (cancelled != null && cancelled()) throw new OperationCanceledException();
            if (failure != null) throw new IOException("识别文件时出错：" + failure.Message, failure);
            // Blocks skipped after a failure or cancel have no entry, so lookups use TryGetValue,
            // and the list is sized exactly before the merge in sequence order.
            long total = 0; for (int i = 0; i < sequence; i++) { List<string> part; if (results.TryGetValue(i, out part)) total += part.Count; }
            if (total > int.MaxValue) throw new InvalidOperationException("导入号码数量超过单次可容纳范围。");
            List<string> output = new List<string>((int)total);
            for (int i = 0; i < sequence; i++) { List<string> part; if (results.TryGetValue(i, out part)) output.AddRange(part); }
            return output;
        }
        /// <summary>
        /// A stream that cannot report its position counts as 0, so that read adds no progress.
        /// </summary>
        private static long SafePosition(Stream stream) {
            try { return stream.Position; } catch { return 0; }
        }
        /// <summary>
        /// Accepts 1xxxxxxxxxx, optionally preceded by 86 or +86, with one '-' or in-line space
        /// allowed after the prefix, after the first three digits and after the next four. Returns
        /// the index where scanning stopped, which can pass limit when a match runs past it.
        /// </summary>
        internal static int Scan(char[] text, int start, int length, int limit, SegmentDatabase db,
            bool requireSegment, List<string> output) {
            char[] canonical = new char[11]; int i = start;
            for (; i < limit; i++) {
                char c = text[i];
                if (c != '1' && c != '8' && c != '+') continue;
                // A candidate must not follow a digit, so a number inside a longer digit string is
                // skipped.
                if (i > 0 && char.IsDigit(text[i - 1])) continue;
                int p = i;
                if (c == '+') {
                    if (p + 2 >= length || text[p+1] != '8' || text[p+2] != '6') continue;
                    p += 3; if (p < length && IsSeparator(text[p])) p++;
                } else if (c == '8') {
                    if (p + 1 >= length || text[p+1] != '6') continue;
                    p += 2; if (p < length && IsSeparator(text[p])) p++;
                }
                if (p >= length || text[p] != '1' || p + 2 >= length) continue;
                int q = p; bool ok = true;
                for (int j = 0; j < 3; j++) {
                    if (q >= length || !char.IsDigit(text[q])) { ok = false; break; }
                    canonical[j] = text[q++];
                }
                int canonicalLength = 3;
                for (int group = 0; group < 2 && ok; group++) {
                    if (q < length && IsSeparator(text[q])) q++;
                    for (int j = 0; j < 4; j++) {
                        if (q >= length || !char.IsDigit(text[q])) { ok = false; break; }
                        canonical[canonicalLength++] = text[q++];
                    }
                }
                // A trailing digit also rejects the match, so twelve-digit runs yield nothing.
                if (!ok) continue; if (q < length && char.IsDigit(text[q])) continue;
                if (canonical[1] >= '3' && canonical[1] <= '9') {
                    int prefix = 0; bool numeric = true;
                    // char.IsDigit also accepts non-ASCII digits such as full-width ones; this
                    // rejects them and folds the first seven digits into the code passed to the
                    // segment lookup.
                    for (int j = 0; j < 11; j++) { int d = canonical[j] - '0'; if (d < 0 || d > 9) { numeric = false; break; } if (j < 7) prefix = prefix * 10 + d; }
                    if (numeric && (!requireSegment || db.ContainsCode(prefix))) output.Add(new string(canonical));
                }
                // Skips past the consumed digits, even for a number rejected by the second-digit
                // rule, so its inner digits are not rescanned.
                if (q - 1 > i) i = q - 1;
            }
            return i;
        }
        private static bool IsSeparator(char value) { return value == '-' || (value != '\n' && value != '\r' && char.IsWhiteSpace(value)); }
        private sealed class Block { public char[] Buffer; public int Start, Length, Sequence; public long Bytes; }
    }

    internal sealed class SegmentExportChoice {
        /// <summary>
        /// Values for Action.
        /// </summary>
        public const int SeparateFiles = 1, MergedFile = 2, MoveToOther = 3;
        public int Action;
        public bool All;
        public int Length = 3;
        public readonly HashSet<int> Codes = new HashSet<int>();
        public long Count;
        public int SegmentCount;
        public bool Matches(string phone) { return All || Codes.Contains(SegmentExplorerDialog.PrefixCode(phone, Length)); }
        public List<string> Filter(List<string> numbers) {
            if (All) return numbers;
            // Count only sets the starting capacity, capped at the input size; the result still
            // holds every matching number.
            List<string> result = new List<string>((int)Math.Max(0L, Math.Min(numbers.Count, Count)));
            for (int i = 0; i < numbers.Count; i++) if (Codes.Contains(SegmentExplorerDialog.PrefixCode(numbers[i], Length))) result.Add(numbers[i]);
            return result;
        }
    }
}
