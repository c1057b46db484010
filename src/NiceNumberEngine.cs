/*
 * Generates and checks "nice" mobile numbers built from 7-digit prefixes plus suffixes. Generate
 * shuffles the distinct prefixes with the seed and collects candidate suffixes from each selected
 * pattern and each custom suffix. It passes every candidate through Match, which needs a pattern
 * or a custom suffix and then PassConstraints, and it stops at the target count or on
 * cancellation. The results are then sorted, and ValidateSample rechecks a sample and throws if
 * any row fails. CountAvailable and LuckyNumberEngine both run through this same Generate path.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web.UI;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NumCube
{
    internal static partial class NiceNumberEngine
    {
        /// <summary>
        /// Patterns must be declared before ById, because static field initializers run in textual
        /// order and ById reads Patterns; ToDictionary throws at type load if two patterns share an
        /// Id.
        /// </summary>
        public static readonly IList<INiceNumberPattern> Patterns = BuildPatterns();
        /// <summary>
        /// Ordinal lookup from rule id to pattern, used by Match and Generate to resolve the ids in
        /// options.Rules; both skip ids that are not found.
        /// </summary>
        private static readonly Dictionary<string, INiceNumberPattern> ById = Patterns.ToDictionary(x => x.Id, StringComparer.Ordinal);
        private static IList<INiceNumberPattern> BuildPatterns()
        {
            var list = new List<INiceNumberPattern>
            {
                new SymbolPattern("AAA","AAA 三连号，例如 666","连号","AAA"),
                new SymbolPattern("AAAA","AAAA 四连号，例如 6666","连号","AAAA"),
                new SymbolPattern("AAAAA","AAAAA 五连号","连号","AAAAA"),
                new SymbolPattern("AAAAAA","AAAAAA 六连号","连号","AAAAAA"),
                new SymbolPattern("AAAAAAA","AAAAAAA 七连号","连号","AAAAAAA"),
                new SymbolPattern("AABB","AABB 两组对子，例如 6688","组合号","AABB"),
                new SymbolPattern("AAAB","AAAB 三同尾，例如 6668","组合号","AAAB"),
                new SymbolPattern("ABBB","ABBB 后三同，例如 1666","组合号","ABBB"),
                new SymbolPattern("ABAB","ABAB 间隔重复，例如 6868","组合号","ABAB"),
                new SymbolPattern("ABBA","ABBA 对称对子，例如 6886","回文号","ABBA"),
                new SymbolPattern("AABBCC","AABBCC 三组对子，例如 668899","组合号","AABBCC"),
                new SymbolPattern("ABABAB","ABABAB 三组重复，例如 686868","循环号","ABABAB"),
                new SymbolPattern("ABCABC","ABCABC 三位循环，例如 678678","循环号","ABCABC"),
                new SymbolPattern("ABCBA","ABCBA 五位回文，例如 67876","回文号","ABCBA"),
                new SymbolPattern("ABCCBA","ABCCBA 六位回文，例如 123321","回文号","ABCCBA")
            };
            // Adds ascending and descending run patterns for lengths 3 to 7; for len 4, up is
            // "ABCD" with step 1 and down is "DCBA" with step -1.
            for (var len = 3; len <= 7; len++)
            {
                var up = "ABCDEFG".Substring(0, len);
                var down = new string(up.Reverse().ToArray());
                list.Add(new StepPattern(up, up + " 递增顺子", "顺子号", len, 1));
                list.Add(new StepPattern(down, down + " 递减倒顺", "顺子号", len, -1));
            }
            return list;
        }
        public static bool Match(string phone, LuckyNumberOptions options, out string matchedRule)
        {
            matchedRule = null;
            if (!PhoneRules.IsMobile(phone) || options == null) return false;
            // Rules are tried in the order the set yields them and the first matching id is
            // reported, so a number that fits several rules gets only one id.
            foreach (var id in options.Rules)
            {
                INiceNumberPattern pattern;
                if (ById.TryGetValue(id, out pattern) && pattern.Match(phone))
                {
                    matchedRule = id;
                    break;
                }
            }
            // A number with no matching rule still qualifies if it ends with any custom suffix;
            // matchedRule then stays null, which Generate records as CUSTOM. In either case
            // PassConstraints must also hold.
            if (matchedRule == null && !CustomSuffixes(options.CustomSuffixes).Any(phone.EndsWith)) return false;
            return PassConstraints(phone, options);
        }
        public static NiceGenerationReport Generate(LuckyNumberOptions options, int seed, Func<bool> cancelled, Action<NiceGenerationProgress> progress)
        {
            var report = new NiceGenerationReport();
            var sw = Stopwatch.StartNew();
            if (options == null || options.TargetCount <= 0) return report;
            // Only distinct, all-digit 7-character segments are used; shuffling with the seed
            // makes the segment order, and so which segments fill the target first, repeatable for
            // the same seed.
            var prefixes = options.Segments.Where(IsPrefix).Distinct(StringComparer.Ordinal).ToList();
            Shuffle(prefixes, new Random(seed));
            var patterns = options.Rules.Select(x => { INiceNumberPattern p; return ById.TryGetValue(x, out p) ? p : null; }).Where(x => x != null).ToList();
            var customSource = CustomSuffixes(options.CustomSuffixes).ToList();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Zero or negative MaxPerSegment means no per-segment cap.
            var perLimit = options.MaxPerSegment <= 0 ? int.MaxValue : options.MaxPerSegment;
            for (var i = 0; i < prefixes.Count; i++)
            {
                // Checked once per segment, so cancellation takes effect between segments; the
                // partial results are still sorted and validated below.
                if (cancelled != null && cancelled()) { report.Cancelled = true; break; }
                var prefix = prefixes[i];
                // The set merges suffixes from all patterns and custom entries, so a suffix
                // produced by several sources is tried only once per segment.
                var suffixes = new HashSet<string>(StringComparer.Ordinal);
                foreach (var pattern in patterns)
                    foreach (var suffix in pattern.GenerateSuffixes(prefix))
                        suffixes.Add(suffix);
                foreach (var custom in customSource)
                {
                    // Short custom suffixes are left-padded with every combination of free digits;
                    // for "88", free is 2 and count is 100, giving "0088" through "9988".
                    if (custom.Length <= 4)
                    {
                        var free = 4 - custom.Length;
                        var count = Power10(free);
                        for (var n = 0; n < count; n++) suffixes.Add((free == 0 ? "" : n.ToString("D" + free)) + custom);
                    }
                    else if (prefix.EndsWith(custom.Substring(0, custom.Length - 4), StringComparison.Ordinal))
                    {
                        suffixes.Add(custom.Substring(custom.Length - 4));
                    }
                }
                var ordered = suffixes.ToList();
                // Each segment gets its own seed derived from the run seed and its index, so
                // suffix order differs between segments yet stays reproducible.
                Shuffle(ordered, new Random(seed + i * 7919));
                var added = 0;
                foreach (var suffix in ordered)
                {
                    // Stops taking from this segment once its cap or the overall target is
                    // reached.
                    if (added >= perLimit || report.Results.Count >= options.TargetCount) break;
                    var phone = prefix + suffix;
                    string matched;
                    if (!Match(phone, options, out matched)) continue;
                    if (phone.Substring(0, 7) != prefix) continue;
                    // Counts candidates that passed matching before duplicate removal, so it can
                    // exceed the number of results.
                    report.TheoreticalAvailable++;
                    if (!seen.Add(phone)) { report.DuplicateCount++; continue; }
                    report.Results.Add(new NiceNumberResult { Number = phone, Prefix7 = prefix, PatternId = matched ?? "CUSTOM", NiceScore = Score(phone) });
                    added++;
                }
                // Progress is reported on the first segment and on every 50th after it (i = 0, 50,
                // 100, ...), plus once when the target is reached.
                if (progress != null && ((i % 50) == 0 || report.Results.Count >= options.TargetCount))
                    progress(new NiceGenerationProgress { SegmentsProcessed = i + 1, SegmentTotal = prefixes.Count, Generated = report.Results.Count, Target = options.TargetCount, ElapsedMilliseconds = sw.ElapsedMilliseconds });
                if (report.Results.Count >= options.TargetCount) break;
            }
            Sort(report.Results, options.SortMode, seed);
            // Validation runs after sorting, so the rows it checks are the first ones in final
            // order.
            ValidateSample(report, options, new HashSet<string>(prefixes, StringComparer.Ordinal));
            report.ElapsedMilliseconds = sw.ElapsedMilliseconds;
            return report;
        }
        /// <summary>
        /// Counts results up to stopAfter using a copy of the options, leaving the caller's
        /// TargetCount unchanged; the count is still limited by MaxPerSegment and by cancellation.
        /// </summary>
        public static long CountAvailable(LuckyNumberOptions options, long stopAfter, Func<bool> cancelled)
        {
            if (options == null) return 0;
            var copy = Clone(options);
            // Clamps stopAfter into 1..int.MaxValue, so zero or negative values become a target of
            // 1.
            copy.TargetCount = stopAfter > int.MaxValue ? int.MaxValue : (int)Math.Max(1, stopAfter);
            // Uses fixed seed 1 and no progress callback; only the number of results is used.
            return Generate(copy, 1, cancelled, null).Results.Count;
        }
        private static LuckyNumberOptions Clone(LuckyNumberOptions source)
        {
            var copy = new LuckyNumberOptions
            {
                TargetCount = source.TargetCount, MaxPerSegment = source.MaxPerSegment, CustomSuffixes = source.CustomSuffixes,
                ContainsText = source.ContainsText, ContainsScope = source.ContainsScope, ExcludedScope = source.ExcludedScope,
                RequiredDigit = source.RequiredDigit, RequiredDigitCount = source.RequiredDigitCount, RequiredScope = source.RequiredScope,
                RequireLuckyDigit = source.RequireLuckyDigit, PreferLuckyDigits = source.PreferLuckyDigits, SortMode = source.SortMode
            };
            // Entries are added to the clone's own collections, so later changes to the copy's
            // segments, rules or excluded digits leave the source unchanged.
            copy.Segments.AddRange(source.Segments);
            copy.Rules.UnionWith(source.Rules);
            copy.ExcludedDigits.UnionWith(source.ExcludedDigits);
            return copy;
        }
        private static string Scope(string phone, NiceScope scope)
        {
            // Selects the part of the number a constraint looks at: the whole number, everything
            // from index 5, or everything from index 7; for an 11-digit number these are the last
            // six and the last four digits.
            return scope == NiceScope.WholeNumber ? phone : scope == NiceScope.Tail6 ? phone.Substring(5) : phone.Substring(7);
        }
        private static IEnumerable<string> CustomSuffixes(string value)
        {
            // Splits on runs of ASCII or full-width commas and semicolons or on whitespace, and
            // keeps distinct all-digit entries of 1 to 7 characters; null yields no entries.
            return Regex.Split(value ?? "", "[,，;；\\s]+").Select(x => x.Trim()).Where(x => x.Length >= 1 && x.Length <= 7 && x.All(char.IsDigit)).Distinct(StringComparer.Ordinal);
        }
        private static int Score(string phone)
        {
            // Scores only the characters after the prefix: each 8 adds 5, each 6 adds 3 and each 9
            // adds 2, so "8868" scores 3×5 + 3 = 18.
            var s = phone.Substring(7);
            return s.Count(x => x == '8') * 5 + s.Count(x => x == '6') * 3 + s.Count(x => x == '9') * 2;
        }
        private static bool IsPrefix(string s) { return s != null && s.Length == 7 && s.All(char.IsDigit); }
        internal static int Power10(int n) { var r = 1; while (n-- > 0) r *= 10; return r; }
        /// <summary>
        /// Fisher–Yates shuffle in place; the same Random seed yields the same order.
        /// </summary>
        private static void Shuffle<T>(IList<T> values, Random random)
        {
            for (var i = values.Count - 1; i > 0; i--)
            {
                var j = random.Next(i + 1);
                var tmp = values[i]; values[i] = values[j]; values[j] = tmp;
            }
        }
        private static void Sort(List<NiceNumberResult> values, NiceSortMode mode, int seed)
        {
            // Score mode puts the highest scores first; any mode other than the three named ones
            // shuffles with the run seed. List.Sort is not stable, so numbers with equal scores
            // have no fixed order.
            if (mode == NiceSortMode.Score) values.Sort((a,b) => b.NiceScore.CompareTo(a.NiceScore));
            else if (mode == NiceSortMode.Ascending) values.Sort((a,b) => string.CompareOrdinal(a.Number,b.Number));
            else if (mode == NiceSortMode.Descending) values.Sort((a,b) => string.CompareOrdinal(b.Number,a.Number));
            else Shuffle(values, new Random(seed));
        }
        private static void ValidateSample(NiceGenerationReport report, LuckyNumberOptions options, HashSet<string> prefixes)
        {
            // Rechecks at most the first 1000 results: each must be a mobile number, come from a
            // used prefix, carry a matching Prefix7, still satisfy Match and not repeat.
            var count = Math.Min(1000, report.Results.Count);
            var set = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < count; i++)
            {
                var row = report.Results[i];
                string matched;
                if (!PhoneRules.IsMobile(row.Number) || !prefixes.Contains(row.Number.Substring(0,7)) || row.Prefix7 != row.Number.Substring(0,7) || !Match(row.Number, options, out matched) || !set.Add(row.Number)) report.ValidationErrors++;
            }
            // Any failure rejects the whole run by throwing, after ValidationErrors has counted
            // every failing row in the sample.
            if (report.ValidationErrors > 0) throw new InvalidOperationException("生成后校验失败，发现 " + report.ValidationErrors + " 条异常数据；本次结果已拒绝交付，请查看日志。");
        }
    }
    /// <summary>
    /// Wrapper that exposes the nice-number engine through simpler signatures returning plain
    /// number strings or a bool.
    /// </summary>
    internal static class LuckyNumberEngine
    {
        /// <summary>
        /// Lists every pattern id in the order BuildPatterns adds them.
        /// </summary>
        public static readonly string[] RuleNames = NiceNumberEngine.Patterns.Select(x => x.Id).ToArray();
        public static List<string> Generate(LuckyNumberOptions options, int seed)
        {
            return NiceNumberEngine.Generate(options, seed, null, null).Results.Select(x => x.Number).ToList();
        }
        /// <summary>
        /// Builds temporary options that hold only the given rules and custom suffixes, so all
        /// other constraints stay at their defaults; null rules count as none.
        /// </summary>
        public static bool Match(string phone, IEnumerable<string> rules, bool ignored, string custom)
        {
            var options = new LuckyNumberOptions { CustomSuffixes = custom };
            options.Rules.UnionWith(rules ?? Enumerable.Empty<string>());
            string ignoredRule;
            return NiceNumberEngine.Match(phone, options, out ignoredRule);
        }
    }
}
