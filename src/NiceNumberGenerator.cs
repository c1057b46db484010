/*
 * Defines the option, result, progress and report records for lucky-number generation, two suffix
 * patterns, and the extra filter applied to finished numbers. Both patterns take a 7-digit prefix
 * and yield 4-digit bodies; each body, appended to the prefix, forms an 11-digit number that
 * passes the pattern's own Match. A pattern longer than four digits reaches back into the prefix,
 * so a prefix whose last digits conflict with it yields nothing. SymbolPattern binds template
 * letters to distinct digits, and StepPattern builds runs whose neighbouring digits differ by a
 * fixed step. PassConstraints then applies the contains, excluded-digit, required-count and
 * lucky-digit options to a full number.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NumCube
{
    // 靓号生成选项。
    internal sealed class LuckyNumberOptions
    {
        public readonly List<string> Segments = new List<string>();
        /// <summary>
        /// Compared ordinally, so entries that differ only in letter case count as separate rules.
        /// </summary>
        public readonly HashSet<string> Rules = new HashSet<string>(StringComparer.Ordinal);
        public int TargetCount = 10000;
        public int MaxPerSegment;
        public bool FilterExisting;
        public bool Generate = true;
        public string CustomSuffixes = "";
        public NiceScope ContainsScope;
        public string ContainsText = "";
        public NiceScope ExcludedScope;
        /// <summary>
        /// Each digit here rejects a number if it appears in the ExcludedScope portion; an empty
        /// set excludes nothing.
        /// </summary>
        public readonly HashSet<char> ExcludedDigits = new HashSet<char>();
        public char RequiredDigit;
        /// <summary>
        /// Zero or less turns the RequiredDigit check off entirely, whatever RequiredDigit holds.
        /// </summary>
        public int RequiredDigitCount;
        public NiceScope RequiredScope;
        public bool PreferLuckyDigits = true;
        /// <summary>
        /// Checked only against the last four digits (NiceScope.Tail4), independently of
        /// PreferLuckyDigits.
        /// </summary>
        public bool RequireLuckyDigit;
        public NiceSortMode SortMode;
    }

    internal sealed class NiceNumberResult
    {
        public string Number, Prefix7, PatternId;
        public int NiceScore;
    }

    internal sealed class NiceGenerationProgress
    {
        public int SegmentsProcessed;
        public int SegmentTotal;
        public int Generated;
        public int Target;
        public long ElapsedMilliseconds;
    }

    internal sealed class NiceGenerationReport
    {
        public readonly List<NiceNumberResult> Results = new List<NiceNumberResult>();
        public long TheoreticalAvailable;
        public int DuplicateCount;
        public int ValidationErrors;
        public bool Cancelled;
        public long ElapsedMilliseconds;
    }

    // 符号模式：AAAAAA、ABBBBB、ABCDEF 等。
    internal sealed class SymbolPattern : INiceNumberPattern
    {
        /// <summary>
        /// Each distinct character is a symbol. Equal characters must map to equal digits and
        /// different characters to different digits, matched against the last template.Length
        /// digits of a number.
        /// </summary>
        private readonly string template;
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Category { get; private set; }
        public int PatternLength { get { return template.Length; } }

        public SymbolPattern(string id, string name, string category, string value)
        {
            Id = id; Name = name; Category = category; template = value;
        }

        public IEnumerable<string> GenerateSuffixes(string prefix7)
        {
            if (string.IsNullOrEmpty(prefix7) || prefix7.Length != 7) yield break;
            // Gives the number of positions before the template starts in an 11-digit number. For
            // a 6-symbol template this is 5, so template[0] and template[1] fall on prefix7[5] and
            // prefix7[6].
            int offset = 11 - template.Length;
            Dictionary<char, char> assigned = new Dictionary<char, char>();
            HashSet<char> used = new HashSet<char>();
            bool valid = true;
            // Only template positions that land inside the prefix are pinned here; for templates
            // of four or fewer symbols the loop body never runs.
            for (int i = 0; i < template.Length && offset + i < 7; i++)
            {
                char symbol = template[i], digit = prefix7[offset + i];
                char existing;
                // A symbol seen before must repeat its digit, and a new symbol may not take a
                // digit already bound to another symbol, which is the same one-to-one rule Match
                // enforces.
                if (assigned.TryGetValue(symbol, out existing))
                {
                    if (existing != digit) { valid = false; break; }
                }
                else if (used.Contains(digit))
                {
                    valid = false; break;
                }
                else { assigned[symbol] = digit; used.Add(digit); }
            }
            if (!valid) yield break;
            // Example: ABBBBB with prefix 1380001 pins A='0' and B='1', so Assign has nothing left
            // to choose and yields the single body 1111 (number 13800011111).
            foreach (string candidate in Assign(prefix7, assigned, used, 0)) yield return candidate;
        }

        /// <summary>
        /// Depth-first search over template positions that tries unused digits in ascending order
        /// for each unbound symbol. Each choice is undone after its branch is exhausted, so sibling
        /// branches see the same shared dictionary and set.
        /// </summary>
        private IEnumerable<string> Assign(string prefix, Dictionary<char, char> assigned, HashSet<char> used, int index)
        {
            if (index == template.Length)
            {
                char[] suffix = new char[template.Length];
                for (int i = 0; i < suffix.Length; i++) suffix[i] = assigned[template[i]];
                string suffixText = new string(suffix);
                // Templates shorter than four symbols leave leading body positions free. For
                // example, AAA gives freeLength 1, so each choice of A produces ten bodies such as
                // 0777 to 9777.
                int freeLength = Math.Max(0, 4 - suffixText.Length);
                int combinations = NiceNumberEngine.Power10(freeLength);
                for (int combination = 0; combination < combinations; combination++)
                {
                    string free = freeLength == 0 ? "" : combination.ToString("D" + freeLength);
                    // For templates of four or more symbols only the last four characters belong
                    // to the body; the rest already sit in the prefix.
                    string body = free + suffixText.Substring(Math.Max(0, suffixText.Length - 4));
                    string full = prefix + body;
                    if (full.Length == 11 && Match(full)) yield return body;
                }
                yield break;
            }
            char symbol = template[index];
            if (assigned.ContainsKey(symbol))
            {
                foreach (string suffix in Assign(prefix, assigned, used, index + 1)) yield return suffix;
                yield break;
            }
            for (char digit = '0'; digit <= '9'; digit++)
            {
                if (used.Contains(digit)) continue;
                assigned[symbol] = digit; used.Add(digit);
                foreach (string suffix in Assign(prefix, assigned, used, index + 1)) yield return suffix;
                used.Remove(digit); assigned.Remove(symbol);
            }
        }

        /// <summary>
        /// Checks the last template.Length digits using two maps, so the symbol-to-digit relation
        /// is one-to-one both ways. For example, ABBBBB accepts ...011111 but rejects ...011112 and
        /// ...111111.
        /// </summary>
        public bool Match(string phone)
        {
            if (phone == null || phone.Length != 11) return false;
            string suffix = phone.Substring(11 - template.Length);
            Dictionary<char, char> toDigit = new Dictionary<char, char>(), toSymbol = new Dictionary<char, char>();
            for (int i = 0; i < template.Length; i++)
            {
                char symbol = template[i], digit = suffix[i];
                char existing;
                if (toDigit.TryGetValue(symbol, out existing))
                {
                    if (existing != digit) return false;
                }
                else
                {
                    char existingSymbol;
                    if (toSymbol.TryGetValue(digit, out existingSymbol) && existingSymbol != symbol) return false;
                    toDigit[symbol] = digit; toSymbol[digit] = symbol;
                }
            }
            return true;
        }
    }

    // 步进模式：0123、1234、9876 等。
    internal sealed class StepPattern : INiceNumberPattern
    {
        /// <summary>
        /// direction is the required difference between each digit and the one before it;
        /// GenerateSuffixes treats any positive value as ascending and anything else as descending.
        /// </summary>
        private readonly int length, direction;
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string Category { get; private set; }
        public int PatternLength { get { return length; } }

        public StepPattern(string id, string name, string category, int patternLength, int step)
        {
            Id = id; Name = name; Category = category; length = patternLength; direction = step;
        }

        public IEnumerable<string> GenerateSuffixes(string prefix7)
        {
            if (string.IsNullOrEmpty(prefix7) || prefix7.Length != 7) yield break;
            // For a step of ±1 this range keeps every digit within 0-9: ascending length 4 runs
            // seeds 0 to 6 (0123 to 6789), and descending runs seeds 3 to 9 (3210 to 9876).
            int start = direction > 0 ? 0 : length - 1;
            int end = direction > 0 ? 10 - length : 9;
            for (int seed = start; seed <= end; seed++)
            {
                char[] chars = new char[length];
                for (int i = 0; i < length; i++) chars[i] = (char)('0' + seed + direction * i);
                string suffix = new string(chars);
                int overlap = Math.Max(0, length - 4);
                // 步进段超过 4 位时，其前半部分落在前缀末尾，
                // 前缀必须以这部分结尾，否则跳过该起点。

                if (overlap > 0 && !prefix7.EndsWith(suffix.Substring(0, overlap), StringComparison.Ordinal)) continue;
                // Example: ascending length 6 from seed 2 is 234567, so the prefix must end in 23
                // and the body is 4567.
                string tailPart = suffix.Substring(overlap);
                // Runs shorter than four digits get leading free digits; ascending length 3 from
                // seed 1 yields bodies 0123 through 9123.
                int freeLength = Math.Max(0, 4 - tailPart.Length);
                int combinations = NiceNumberEngine.Power10(freeLength);

                for (int combination = 0; combination < combinations; combination++)
                {
                    string free = freeLength == 0 ? "" : combination.ToString("D" + freeLength);
                    string body = free + tailPart;
                    string full = prefix7 + body;
                    if (full.Length != 11) continue;
                    if (!Match(full)) continue;
                    yield return body;
                }
            }
        }

        /// <summary>
        /// Every adjacent pair in the last length digits must differ by exactly direction; the
        /// char-code difference equals the digit difference for ASCII digits.
        /// </summary>
        public bool Match(string phone)
        {
            if (phone == null || phone.Length != 11) return false;
            string suffix = phone.Substring(11 - length);
            for (int i = 1; i < suffix.Length; i++)
                if (suffix[i] - suffix[i - 1] != direction) return false;
            return true;
        }
    }

    internal static partial class NiceNumberEngine
    {
        /// <summary>The 附加条件 of the dialog; each is skipped while it is unset.</summary>
        private static bool PassConstraints(string phone, LuckyNumberOptions options)
        {
            // Ordinal substring search within the part of the number that Scope selects for
            // ContainsScope.
            if (!string.IsNullOrEmpty(options.ContainsText) && Scope(phone, options.ContainsScope).IndexOf(options.ContainsText, StringComparison.Ordinal) < 0) return false;
            // With an empty ExcludedDigits set the loop below does nothing, though the scoped text
            // is still computed.
            string excluded = Scope(phone, options.ExcludedScope);
            foreach (char digit in options.ExcludedDigits)
                if (excluded.IndexOf(digit) >= 0) return false;
            if (options.RequiredDigitCount > 0)
            {
                int count = 0;
                // Counts occurrences, so RequiredDigit '8' with count 2 accepts any scoped text
                // containing at least two eights.
                foreach (char c in Scope(phone, options.RequiredScope)) if (c == options.RequiredDigit) count++;
                if (count < options.RequiredDigitCount) return false;
            }
            // 后四位须含 6 / 8 / 9
            return !options.RequireLuckyDigit || Scope(phone, NiceScope.Tail4).IndexOfAny(new[] { '6', '8', '9' }) >= 0;
        }
    }
}
