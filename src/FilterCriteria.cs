/*
 * Decides whether a phone number string passes one of three filters: digit patterns, carrier or
 * custom number range, and province/city area. The pattern filter ORs together each enabled check,
 * so a single passing check is enough. The carrier and area filters look the number up in a
 * SegmentDatabase and test the returned record.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NumCube
{
    internal sealed class CombinationCriteria
    {
        public readonly HashSet<string> Patterns = new HashSet<string>();
        public bool UseContains, UseSequence, UseDigitCount;
        public string ContainsText;
        public int SequenceLength;
        public char Digit;
        public int DigitCount;
        public bool Match(string phone)
        {
            var checks = new List<bool>();
            if (UseContains) checks.Add(!string.IsNullOrEmpty(ContainsText) && phone.Contains(ContainsText));
            if (UseSequence) checks.Add(HasSequence(phone, SequenceLength));
            if (UseDigitCount) checks.Add(phone.Count(x => x == Digit) >= DigitCount);
            foreach (var pattern in Patterns) checks.Add(MatchPattern(phone, pattern));
            // If nothing is enabled and Patterns is empty, the count is zero and the result is
            // false, not a match.
            return checks.Count > 0 && checks.Any(x => x);
        }
        private static bool MatchPattern(string phone, string pattern)
        {
            int n;
            // "A4" takes the last 4 digits and requires all of them to equal the first one, e.g.
            // ...8888.
            if (pattern.StartsWith("A") && int.TryParse(pattern.Substring(1), out n)) { var tail = phone.Substring(phone.Length - n); return tail.All(x => x == tail[0]); }
            // 1122 passes, but 1111 fails because the two pairs must differ.
            if (pattern == "AABB") { var tail = phone.Substring(phone.Length - 4); return tail[0] == tail[1] && tail[2] == tail[3] && tail[0] != tail[2]; }
            if (pattern == "ABAB") { var tail = phone.Substring(phone.Length - 4); return tail[0] == tail[2] && tail[1] == tail[3] && tail[0] != tail[1]; }
            // "SEQ3" requires the last 3 digits to step by exactly one, up or down, e.g. 345 or
            // 543.
            return pattern.StartsWith("SEQ") && int.TryParse(pattern.Substring(3), out n) && HasTailSequence(phone, n);
        }
        private static bool HasTailSequence(string phone, int n)
        {
            if (n < 2 || phone.Length < n) return false;
            var tail = phone.Substring(phone.Length - n); bool asc = true, desc = true;
            // Both flags start true and drop on any step other than +1 or -1, so a wrap from 9 to
            // 0 breaks the run.
            for (var i = 1; i < tail.Length; i++) { asc &= tail[i] - tail[i - 1] == 1; desc &= tail[i - 1] - tail[i] == 1; }
            return asc || desc;
        }
        private static bool HasSequence(string phone, int n)
        {
            // Unlike HasTailSequence, a length below 2 counts as a match.
            if (n < 2) return true;
            // Slides a window of n digits over every start; a number shorter than n skips the loop
            // and returns false.
            for (var start = 0; start <= phone.Length - n; start++)
            {
                bool asc = true, desc = true;
                for (var i = start + 1; i < start + n; i++) { asc &= phone[i] - phone[i - 1] == 1; desc &= phone[i - 1] - phone[i] == 1; }
                if (asc || desc) return true;
            }
            return false;
        }
    }
    internal sealed class CarrierCriteria
    {
        public string Carrier, From, To;
        public bool Match(string phone, SegmentDatabase db)
        {
            // Ordinal comparison gives numeric order only for digit strings of equal length.
            if (Carrier == "自定义范围") return PhoneRules.IsMobile(From) && PhoneRules.IsMobile(To) && string.CompareOrdinal(From, To) <= 0 && string.CompareOrdinal(phone, From) >= 0 && string.CompareOrdinal(phone, To) <= 0;
            SegmentRecord record; return db.TryGet(phone, out record) && record.Carrier.StartsWith(Carrier);
        }
    }
    internal sealed class AreaCriteria
    {
        public readonly HashSet<string> Areas = new HashSet<string>(StringComparer.Ordinal);
        public bool Match(string phone, SegmentDatabase db)
        {
            SegmentRecord record; return db.TryGet(phone, out record) && Areas.Contains(Key(record.Province, record.City));
        }
        /// <summary>
        /// The separator character keeps province and city apart in the key, and null becomes
        /// empty.
        /// </summary>
        public static string Key(string province, string city) { return (province ?? "") + "\u001F" + (city ?? ""); }
    }
}
