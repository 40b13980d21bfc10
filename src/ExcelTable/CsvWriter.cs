/*
 * Turns a TableModel into comma-separated text, one line per row, and saves it as UTF-8.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace MIVELIA.ExcelTable {
    /// <summary>CSV export (no Excel needed). Multi-line text is quoted.</summary>
    public static class CsvWriter {
        public static void Write(TableModel m, string path, char sep = ',') {
            // The true argument makes the encoding write a byte order mark at the start of the
            // file.
            File.WriteAllText(path, ToCsv(m, sep), new UTF8Encoding(true));
        }

        public static string ToCsv(TableModel m, char sep = ',') {
            var sb = new StringBuilder();
            for (int r = 0; r < m.Rows; r++) {
                for (int c = 0; c < m.Cols; c++) {
                    if (c > 0) sb.Append(sep);
                    var v = m.GetCell(r, c);
                    // An absent cell or null value adds nothing, so it shows only as an empty
                    // field between separators.
                    if (v?.Value == null) continue;
                    string s = v.Value is double d
                        ? d.ToString("R", CultureInfo.InvariantCulture)
                        : Convert.ToString(v.Value, CultureInfo.InvariantCulture);
                    // A value holding the separator, a quote or a line end is quoted with inner
                    // quotes doubled, so a"b becomes "a""b".
                    if (s.IndexOf(sep) >= 0 || s.IndexOf('"') >= 0 || s.IndexOf('\n') >= 0 || s.IndexOf('\r') >= 0)
                        s = "\"" + s.Replace("\"", "\"\"") + "\"";
                    sb.Append(s);
                }
                sb.Append("\r\n");
            }
            return sb.ToString();
        }
    }
}
