using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MIVELIA.ExcelTable {
    /// <summary>
    /// Reads numbers written with either decimal mark, using the written grouping as
    /// evidence of which mark is meant.
    /// </summary>
    public static class NumberParser {
        private static readonly Regex IntRx = new Regex(@"^\d+$", RegexOptions.Compiled);
        private static readonly Regex SingleSep = new Regex(@"^(\d+)([.,])(\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// This needs at least two groups of three with the same separator, like 1.234.567. A
        /// single group such as 1,234 is left to SingleSep.
        /// </summary>
        private static readonly Regex GroupedOnly = new Regex(@"^\d{1,3}(?<s>[.,])\d{3}(\k<s>\d{3})+$", RegexOptions.Compiled);
        private static readonly Regex CommaGroupDotDec = new Regex(@"^\d{1,3}(,\d{3})+\.\d+$", RegexOptions.Compiled);
        private static readonly Regex DotGroupCommaDec = new Regex(@"^\d{1,3}(\.\d{3})+,\d+$", RegexOptions.Compiled);

        /// <summary>The decimal-mark evidence carried by the written form alone.</summary>
        public static DecimalSep Evidence(string text) {
            string t = Strip(text);
            if (t == null) return DecimalSep.Unknown;
            if (CommaGroupDotDec.IsMatch(t)) return DecimalSep.Dot;
            if (DotGroupCommaDec.IsMatch(t)) return DecimalSep.Comma;
            var gm = GroupedOnly.Match(t);
            if (gm.Success)
                return gm.Groups["s"].Value == "," ? DecimalSep.Dot : DecimalSep.Comma;
            var m = SingleSep.Match(t);
            // A lone separator followed by other than three digits is a decimal mark, so 3,5
            // counts for comma. 1,234 gives no evidence.
            if (m.Success && m.Groups[3].Value.Length != 3)
                return m.Groups[2].Value == "." ? DecimalSep.Dot : DecimalSep.Comma;
            return DecimalSep.Unknown;
        }

        /// <summary>The tally of <see cref="Evidence"/> over a table; a tie or an empty table
        /// is decided by nothing.</summary>
        public static DecimalSep Detect(IEnumerable<string> values) {
            int dot = 0, comma = 0;
            if (values != null) foreach (var v in values) {
                var s = Evidence(v);
                if (s == DecimalSep.Dot) dot++; else if (s == DecimalSep.Comma) comma++;
            }
            return dot > comma ? DecimalSep.Dot : (comma > dot ? DecimalSep.Comma : DecimalSep.Unknown);
        }

        /// <summary>The text as a number together with the Excel number format that spells it
        /// out. Format is null when nothing is recognised as a number. Ambiguous means the only
        /// evidence was a lone separator followed by exactly three digits and no decimal mark
        /// was given.</summary>
        public static bool TryParse(string text, DecimalSep sep, out double value,
                out string format, out bool ambiguous) {
            value = 0; format = null; ambiguous = false;
            if (text == null) return false;
            string raw = text.Trim();
            // The sign is read here because Strip drops it. Only a minus negates.
            bool neg = raw.StartsWith("-", StringComparison.Ordinal);
            string t = Strip(raw);
            if (t == null) return false;
            string ip, frac = "";
            bool grouped = false;
            if (IntRx.IsMatch(t)) ip = t;
            else if (CommaGroupDotDec.IsMatch(t)) {
                var p = t.Split('.'); ip = p[0].Replace(",", ""); frac = p[1]; grouped = true;
            } else if (DotGroupCommaDec.IsMatch(t)) {
                var p = t.Split(','); ip = p[0].Replace(".", ""); frac = p[1]; grouped = true;
            } else if (GroupedOnly.IsMatch(t)) {
                ip = t.Replace(",", "").Replace(".", ""); grouped = true;
            } else {
                var m = SingleSep.Match(t);
                if (!m.Success) return false;
                char ch = m.Groups[2].Value[0];
                string g3 = m.Groups[3].Value;
                bool decimalMark;
                if (g3.Length != 3) decimalMark = true;
                else {
                    // 1,234 cannot be read without a known mark, so it is flagged and rejected.
                    if (sep == DecimalSep.Unknown) { ambiguous = true; return false; }
                    // The separator is decimal when it matches the given mark: 1.234 is 1.234 with
                    // Dot and 1234 with Comma.
                    decimalMark = (ch == '.') == (sep == DecimalSep.Dot);
                }
                if (decimalMark) { ip = m.Groups[1].Value; frac = g3; }
                else {
                    // A grouped leading part holds at most three digits, so 1234,567 read with Dot
                    // fails.
                    if (m.Groups[1].Value.Length > 3) return false;
                    ip = m.Groups[1].Value + g3; grouped = true;
                }
            }
            // An ungrouped integer part with a leading zero, like 007, stays text. 0.5 passes
            // because its integer part is a single digit.
            if (ip.Length > 1 && ip[0] == '0' && !grouped) return false;
            // A double holds about 15 significant digits, so longer text would lose digits.
            if (ip.Length + frac.Length > 15) return false;
            if (!double.TryParse(ip + (frac.Length > 0 ? "." + frac : ""),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return false;
            if (neg) value = -value;
            // The format repeats the grouping and the written decimals, up to ten: 1.234,50 gives
            // 1234.5 with "#,##0.00".
            format = (grouped ? "#,##0" : "0") + (frac.Length > 0 ? "." + new string('0', Math.Min(frac.Length, 10)) : "");
            return true;
        }

        public static bool TryParse(string text, DecimalSep sep, out double value) {
            string f; bool a;
            return TryParse(text, sep, out value, out f, out a);
        }

        /// <summary>The text with one leading sign and surrounding spaces removed, or null when
        /// what is left is empty, does not start and end with a digit, or holds anything besides
        /// digits and the two separators (so percentages, ratios and times never reach here).</summary>
        private static string Strip(string text) {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string t = text.Trim();
            if (t.StartsWith("+", StringComparison.Ordinal) || t.StartsWith("-", StringComparison.Ordinal))
                t = t.Substring(1).TrimStart();
            // Both ends must be digits, so 1, and ,5 are rejected.
            if (t.Length == 0 || !char.IsDigit(t[0]) || !char.IsDigit(t[t.Length - 1])) return null;
            foreach (char ch in t)
                if (!(ch >= '0' && ch <= '9') && ch != '.' && ch != ',') return null;
            return t;
        }
    }
}
