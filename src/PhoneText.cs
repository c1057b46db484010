/*
 * Finds mobile numbers in free-form export text and reports where they occur. ExtractInto and
 * Analyze skip positions that continue a digit run and may step past a +86 or 86 prefix plus one
 * separator. They then read three digits and two four-digit groups, allowing one dash or
 * whitespace character before each group, and the run must not be followed by another digit.
 * Extracted numbers must pass PhoneRules.IsMobile, while Analyze also keeps invalid unprefixed
 * runs with their offsets. FormatGrid separately lays numbers out in rows for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NumCube
{
    // 从整篇文本中提取所有符合规则的号码。导出文本并不严格按照
    // CR/LF 分行，因此这里不能依赖“换行后必须正好是 11 位号码”的规则。
    // 我们会扫描文本中每个 11 位数字串，仅接受通过号码规则校验的号码。
    internal static class PhoneText
    {
        /// <summary>
        /// Collects every valid number in order of appearance; repeated numbers are kept.
        /// </summary>
        public static List<string> Extract(string text)
        {
            List<string> result = new List<string>();
            ExtractInto(text, result, null);
            return result;
        }

        // 流式扫描：把有效号码逐个交给回调处理，回调返回 true 的号码才加入结果。
        public static void ExtractInto(string text, List<string> result, Func<string, bool> accept)
        {
            // A null result throws even for empty text, while a null accept takes every valid
            // number.
            if (result == null) throw new ArgumentNullException("result");
            if (string.IsNullOrEmpty(text)) return;

            // Reused for every candidate and read only after TryReadMobile succeeds; new string
            // copies its contents out.
            char[] buffer = new char[11];
            for (int i = 0; i < text.Length; i++)
            {
                // 左边界：若前一个字符也是数字，当前 11 位就只是更长数字串的一段，不属于独立号码。
                if (i > 0 && char.IsDigit(text[i - 1])) continue;

                int cursor = i;
                // 支持导出表中常见的 "+86 13800000000" 与 "8613800000000"。
                // 前缀只用于形成边界，号码本身仍按 11 位逐个校验。
                if (text[cursor] == '+')
                {
                    // A '+' not followed by 86 cannot start a number. After the prefix one
                    // separator is skipped, so "+86 138..." and "+86-138..." both work.
                    if (cursor + 2 >= text.Length || text[cursor + 1] != '8' || text[cursor + 2] != '6') continue;
                    cursor += 3;
                    if (cursor < text.Length && IsPhoneSeparator(text[cursor])) cursor++;
                }
                else if (text[cursor] == '8' && cursor + 1 < text.Length && text[cursor + 1] == '6')
                {
                    // A bare 86 only helps when a number starting with 1 follows; otherwise
                    // TryReadMobile fails and this position is dropped.
                    cursor += 2;
                    if (cursor < text.Length && IsPhoneSeparator(text[cursor])) cursor++;
                }
                else if (text[cursor] != '1')
                {
                    continue;
                }

                int end;
                // Example: in "tel:+86 138-0000-0000;" the scan at '+' skips "+86 ", reads 138,
                // 0000 and 0000 across the dashes, and stops at ';', giving 13800000000.
                if (!TryReadMobile(text, cursor, buffer, out end)) continue;

                string phone = new string(buffer);
                if (PhoneRules.IsMobile(phone))
                {
                    if (accept == null || accept(phone)) result.Add(phone);
                }

                // 读到完整的 11 位串后，无论是否有效都跳到其末尾继续扫描。
                i = Math.Max(i, end - 1);
            }
        }

        // 分析导出文本，返回每一个候选号码的位置与校验结果（供高亮/日志展示）。
        // 有效与无效的 11 位候选串都会带上标注返回。
        public static List<Candidate> Analyze(string text)
        {
            List<Candidate> result = new List<Candidate>();
            if (string.IsNullOrEmpty(text)) return result;

            char[] buffer = new char[11];
            for (int i = 0; i < text.Length; i++)
            {
                if (i > 0 && char.IsDigit(text[i - 1])) continue;

                int cursor = i;
                bool prefixed = false;
                if (text[cursor] == '+')
                {
                    if (cursor + 2 >= text.Length || text[cursor + 1] != '8' || text[cursor + 2] != '6') continue;
                    cursor += 3;
                    prefixed = true;
                    if (cursor < text.Length && IsPhoneSeparator(text[cursor])) cursor++;
                }
                else if (text[cursor] == '8' && cursor + 1 < text.Length && text[cursor + 1] == '6')
                {
                    cursor += 2;
                    prefixed = true;
                    if (cursor < text.Length && IsPhoneSeparator(text[cursor])) cursor++;
                }
                else if (!char.IsDigit(text[cursor]))
                {
                    // Unlike ExtractInto, any leading digit is accepted here, so an 11-digit run
                    // such as 23456789012 becomes a candidate marked invalid.
                    continue;
                }

                int end;
                if (!TryReadPhoneLike(text, cursor, buffer, out end))
                {
                    // A plain 11-digit run that starts with 86 is still a candidate.
                    if (!prefixed || !TryReadPhoneLike(text, i, buffer, out end)) continue;
                    // Example: 86123456789 fails after the 86 because only nine digits remain, is
                    // reread from i as an 11-digit run, and is kept even if invalid because
                    // prefixed is cleared. For a '+' start the reread fails at once on the '+'.
                    prefixed = false;
                }

                string phone = new string(buffer);
                bool valid = PhoneRules.IsMobile(phone);
                // 带 +86 前缀却未通过校验的串直接丢掉，不往结果里塞一个"无效"条目；
                // 其余 11 位串全部保留并标注校验结果。
                if (prefixed && !valid) continue;
                // Index and Length are measured from i, so they include any prefix and separators;
                // "+86 139 1234 5678" gives Length 17.
                result.Add(new Candidate { Index = i, Length = end - i, Value = phone, IsValid = valid });
                i = Math.Max(i, end - 1);
            }
            return result;
        }

        /// <summary>
        /// Adds the leading '1' requirement on top of TryReadPhoneLike and leaves end at start when
        /// that digit is missing.
        /// </summary>
        private static bool TryReadMobile(string text, int start, char[] output, out int end)
        {
            if (start >= text.Length || text[start] != '1')
            {
                end = start;
                return false;
            }
            return TryReadPhoneLike(text, start, output, out end);
        }

        /// <summary>
        /// Fills output[0..10] in place; on failure output may be partly overwritten, so callers
        /// use it only after a true result.
        /// </summary>
        private static bool TryReadPhoneLike(string text, int start, char[] output, out int end)
        {
            end = start;
            if (start + 2 >= text.Length) return false;

            // 第一段是段内起始3位，之后两段是每4位一段，数字之间允许破折号或空白。
            for (int i = 0; i < 3; i++)
            {
                if (end >= text.Length || !char.IsDigit(text[end])) return false;
                output[i] = text[end++];
            }

            int outputIndex = 3;
            for (int group = 0; group < 2; group++)
            {
                // IsPhoneSeparator accepts any whitespace, including line breaks, so digits split
                // by a newline are still joined into one number.
                if (end < text.Length && IsPhoneSeparator(text[end])) end++;
                for (int i = 0; i < 4; i++)
                {
                    if (end >= text.Length || !char.IsDigit(text[end])) return false;
                    output[outputIndex++] = text[end++];
                }
            }

            // 11位后不能仍是数字，否则这是较长数字串的一段。
            return end >= text.Length || !char.IsDigit(text[end]);
        }

        private static bool IsPhoneSeparator(char value)
        {
            return value == '-' || char.IsWhiteSpace(value);
        }

        // 按可视宽度倒推每行个数的自动折行函数，便于导入验证界面自适应。
        public static string FormatGrid(IEnumerable<string> numbers, int pixelWidth)
        {
            // 自动折行只影响输入框展示，不参与生成文件。空间不够时退化为逐个显示，而不是产生空行。
            int perRow = Math.Max(1, Math.Min(14, pixelWidth / 120));
            // Materialises the input so its count is known for the capacity hint and for the
            // last-item check; a null sequence throws.
            List<string> values = numbers.ToList();
            // Roughly 12 characters per entry: 11 digits plus one space or line break.
            StringBuilder builder = new StringBuilder(values.Count * 12);
            // Example: width 500 gives 500 / 120 = 4 numbers per row; widths under 240 give 1, and
            // widths of 1800 or more are capped at 14.
            for (int i = 0; i < values.Count; i++)
            {
                builder.Append(values[i]);
                if ((i + 1) % perRow == 0) builder.AppendLine();
                else if (i + 1 < values.Count) builder.Append(' ');
            }
            // Removes the line break appended after a full final row.
            return builder.ToString().TrimEnd();
        }

        // 号码候选项：Index 为在原文中的起始偏移，Length 为占用的字符数（含 +86 前缀与分隔符）。
        internal sealed class Candidate
        {
            public int Index;
            public int Length;
            /// <summary>
            /// Holds the 11 digits only, without prefix or separators.
            /// </summary>
            public string Value;
            /// <summary>
            /// Result of PhoneRules.IsMobile; false only occurs for candidates read without a
            /// prefix.
            /// </summary>
            public bool IsValid;
        }
    }
}
