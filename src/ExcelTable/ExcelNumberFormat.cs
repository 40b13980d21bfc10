using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MIVELIA.ExcelTable {
    /// <summary>
    /// Render a numeric cell value using an Excel number-format code. Handles the named
    /// formats, semicolon-separated sections, date/time codes and numeric codes .NET can
    /// evaluate. Codes it cannot evaluate fall back to the general rendering.
    /// </summary>
    public static class ExcelNumberFormat {
        /// <summary>
        /// A null culture means the current culture. Named formats are matched ignoring case;
        /// anything else is read as a format code.
        /// </summary>
        public static string Format(double v, string format, CultureInfo culture = null) {
            culture = culture ?? CultureInfo.CurrentCulture;
            // This gives up to ten decimals and no grouping: 1234.5 renders as 1234.5 in the
            // invariant culture.
            string general = v.ToString("0.##########", culture);
            if (string.IsNullOrWhiteSpace(format)) return general;
            string f = format.Trim();
            switch (f.ToLowerInvariant()) {
                case "general": case "general number": return general;
                case "@": return v.ToString(CultureInfo.InvariantCulture);
                case "fixed": return v.ToString("0.00", culture);
                case "standard": return v.ToString("#,##0.00", culture);
                case "percent": return v.ToString("0.00%", culture);
                case "scientific": return v.ToString("0.00E+00", culture);
                // Currency formats render without a symbol.
                case "currency": case "euro currency": return v.ToString("#,##0.00", culture);
                case "yes/no": return v == 0 ? "No" : "Yes";
                case "true/false": return v == 0 ? "False" : "True";
                case "on/off": return v == 0 ? "Off" : "On";
                case "short date": return OaDate(v, culture, "d") ?? general;
                case "medium date": return OaDate(v, culture, "dd-MMM-yy") ?? general;
                case "long date": return OaDate(v, culture, "D") ?? general;
                case "short time": return OaDate(v, culture, "HH:mm") ?? general;
                case "medium time": return OaDate(v, culture, "hh:mm tt") ?? general;
                case "long time": return OaDate(v, culture, "T") ?? general;
            }
            var sections = SplitSections(f);
            string code = sections[0];
            double n = v;
            // A negative value in its own section is negated, because that section spells the sign
            // itself: -5 with "0;(0)" gives "(5)". An empty section falls back to the first.
            if (v < 0 && sections.Length > 1 && sections[1].Length > 0) { code = sections[1]; n = -v; }
            else if (v == 0 && sections.Length > 2 && sections[2].Length > 0) { code = sections[2]; }
            string body = Clean(code);
            if (body.Trim().Length == 0 || body.Equals("General", StringComparison.OrdinalIgnoreCase)) return general;
            // A code with y, d, h or s and no digit placeholder is a date. Every m becomes month
            // M, then hh:MM and h:MM are turned back into minutes with a 24-hour hour.
            if (body.IndexOfAny(new[] { 'y', 'd', 'h', 's' }) >= 0 && body.IndexOfAny(new[] { '0', '#' }) < 0) {
                // date or time code
                return OaDate(v, culture, body.Replace("m", "M").Replace("hh:MM", "HH:mm").Replace("h:MM", "H:mm")) ?? general;
            }
            try {
                // .NET copies characters it does not know literally. A code it rejects, or an
                // empty result, yields the general form.
                string r = n.ToString(body, culture);
                return string.IsNullOrEmpty(r) ? general : r;
            } catch (FormatException) { return general; }
        }

        private static string OaDate(double v, CultureInfo c, string fmt) {
            // A value outside the OLE date range, or a pattern .NET rejects, gives null so the
            // caller falls back.
            try { return DateTime.FromOADate(v).ToString(fmt, c); } catch { return null; }
        }

        /// <summary>Split a code into its semicolon sections ignoring those inside quotes or
        /// after a backslash escape.</summary>
        private static string[] SplitSections(string f) {
            var parts = new List<string>();
            var sb = new StringBuilder();
            bool q = false;
            for (int i = 0; i < f.Length; i++) {
                char c = f[i];
                // An escaped character keeps its backslash and is never taken as a quote or a
                // section break.
                if (c == '\\' && i + 1 < f.Length) { sb.Append(c).Append(f[++i]); continue; }
                if (c == '"') q = !q;
                if (c == ';' && !q) { parts.Add(sb.ToString()); sb.Clear(); continue; }
                sb.Append(c);
            }
            parts.Add(sb.ToString());
            return parts.ToArray();
        }

        /// <summary>Drop layout markers that do not change a rendered number: <c>[...]</c>
        /// blocks (currency symbol, locale, elapsed-time), and the <c>_</c> width marker and
        /// <c>*</c> fill marker together with their operand. Quoted text and <c>\x</c>
        /// escapes are kept.</summary>
        private static string Clean(string s) {
            var sb = new StringBuilder();
            bool q = false;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                if (q) {
                    sb.Append(c);
                    if (c == '"') q = false;
                    continue;
                }
                if (c == '"') { q = true; sb.Append(c); continue; }
                if (c == '\\' && i + 1 < s.Length) { sb.Append(c).Append(s[++i]); continue; }
                // A [ with no closing ] is kept as text.
                if (c == '[') { int e = s.IndexOf(']', i); if (e > i) { i = e; continue; } }
                // The marker and the character after it are both dropped; a marker at the very end
                // is dropped alone.
                if (c == '_' || c == '*') { i++; continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
