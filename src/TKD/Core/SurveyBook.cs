using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MIVELIA.ExcelTable;
using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    /// <summary>
    /// Bản ghi mặt cắt dọc: mẫu xlsx sinh sẵn cọc, đo cao độ ở hiện trường,
    /// nhập lại → cao độ tự nhiên đồng bộ.
    ///
    /// Mẫu sổ: mỗi cọc một dòng, cột
    ///   A: Tên cọc   B: Khoảng cách lẻ (m, so với cọc trước)   C: Lý trình H   D: Z tự nhiên
    /// Chấp nhận file nguồn khác dạng: tự tìm dòng tiêu đề (có chữ "Cao độ")
    /// và map cột theo tên.
    /// </summary>
    public static class SurveyBook
    {
        static readonly System.Globalization.CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// ReadXlsx prefers this sheet and otherwise falls back to the first one.
        /// </summary>
        public const string SheetName = "So do TD";

        // ---------------- chuẩn hóa tiêu đề (bỏ dấu) ----------------

        public static string Plain(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // 'đ' has no decomposition under FormD and would survive mark stripping, so it is
            // replaced first. "Cao độ" becomes "cao do".
            string n = s.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(n.Length);
            foreach (char c in n)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c)
                    != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            return sb.ToString().Trim();
        }

        // ---------------- nhận diện cột ----------------

        public sealed class Columns
        {
            /// <summary>
            /// These defaults apply only when no header row is found. HeaderRow -1 makes parsing
            /// start at row 0.
            /// </summary>
            public int Name = 0, Dist = 1, Station = -1, Z = 2;
            public int HeaderRow = -1;
        }

        public static Columns DetectColumns(IList<object[]> rows)
        {
            // Only the first 20 rows are searched for a header.
            var c = new Columns();
            // dòng tiêu đề.
            for (int r = 0; r < Math.Min(rows.Count, 20); r++)
            {
                var row = rows[r];
                if (row == null) continue;
                int iZ = -1, iName = -1, iDist = -1, iH = -1;
                for (int k = 0; k < row.Length; k++)
                {
                    string h = Plain(row[k] as string);
                    if (h.Length == 0) continue;
                    // Each cell takes at most one role, in the priority Z, station, distance,
                    // name. Within each role the leftmost matching cell wins.
                    if (iZ < 0 && h.Contains("cao do")) iZ = k;
                    else if (iH < 0 && (h.Contains("ly trinh") || h.Contains("cong don"))) iH = k;
                    else if (iDist < 0 && (h.Contains("le") || h.Contains("khoang cach"))) iDist = k;
                    else if (iName < 0 && (h.Contains("ten") || h.Contains("coc"))) iName = k;
                }
                // A header needs the Z column plus one other. Roles not found stay -1 and do not
                // revert to the defaults.
                if (iZ >= 0 && (iName >= 0 || iDist >= 0 || iH >= 0))
                {
                    c.HeaderRow = r;
                    c.Z = iZ;
                    c.Name = iName;
                    c.Dist = iDist;
                    c.Station = iH;
                    return c;
                }
            }
            return c; // không thấy thì dùng mặc định (A: tên, B: lẻ, C: cao độ).
        }

        // ---------------- đọc số / lý trình ----------------

        public static bool TryNum(object v, out double d)
        {
            d = double.NaN;
            if (v == null) return false;
            // A boxed NaN counts as unreadable.
            if (v is double) { d = (double)v; return !double.IsNaN(d); }
            if (v is IConvertible && !(v is string))
            {
                // Non-string convertibles such as int, decimal or bool are converted. Types that
                // throw, such as DateTime, return false.
                try { d = Convert.ToDouble(v, IC); return true; } catch { return false; }
            }
            string t = (v as string ?? v.ToString()).Trim();
            if (t.Length == 0) return false;
            // A single comma with no dot is read as a decimal separator, so "12,5" gives 12.5.
            // "1,234.5" keeps its comma and fails, because NumberStyles.Float does not allow
            // thousands separators.
            if (t.IndexOf('.') < 0 && t.Count(ch => ch == ',') == 1) t = t.Replace(',', '.');
            return double.TryParse(t, System.Globalization.NumberStyles.Float, IC, out d);
        }

        // ---------------- phân tích bảng sổ ----------------

        /// <summary>
        /// Phân tích dòng thô → danh sách (lý trình, cao độ TN, tên).
        /// Lý trình lấy từ cột H; nếu không có thì dựng từ lý trình đầu +
        /// khoảng cách lẻ (cộng dồn). Cảnh báo cho hàng lỗi trong <paramref name="warnings"/>.
        /// </summary>
        public static List<GroundPoint> Parse(IList<object[]> rows, double startStation, List<string> warnings = null)
        {
            var pts = new List<GroundPoint>();
            if (rows == null) return pts;
            var cols = DetectColumns(rows);
            Func<object[], int, object> cell = (row, k) =>
                (k >= 0 && row != null && k < row.Length) ? row[k] : null;
            Func<object, bool> blank = v => v == null || (v is string && ((string)v).Trim().Length == 0);

            // acc is the station of the last kept row. A row without a station is placed at acc
            // plus its distance, so it continues from the stake before it.
            double acc = startStation;
            // The first kept row may lack a distance and then sits at startStation. After that, a
            // row without a distance is dropped.
            bool anchorPlaced = false;
            for (int r = cols.HeaderRow + 1; r < rows.Count; r++)
            {
                var row = rows[r];
                if (row == null) continue;
                // Blank rows are skipped without a warning.
                if (row.All(blank)) continue;

                double z;
                // r + 1 is the 1-based index in rows. ReadXlsx starts at sheet row 1, so it
                // matches the sheet row.
                if (!TryNum(cell(row, cols.Z), out z)) { warnings?.Add(string.Format(IC, "Hàng {0}: không đọc được cao độ – bỏ", r + 1)); continue; }

                double? station = null;
                object hv = cell(row, cols.Station);
                // An empty station cell falls back to accumulation instead of being rejected.
                if (cols.Station >= 0 && !blank(hv))
                {
                    double h;
                    if (TryNum(hv, out h)) station = h;
                    else if (Alignment.TryParseKm(Convert.ToString(hv, IC), out h)) station = h;
                    else { warnings?.Add(string.Format(IC, "Hàng {0}: lý trình \"{1}\" không hợp lệ – bỏ", r + 1, hv)); continue; }
                }

                string name = Convert.ToString(cell(row, cols.Name), IC)?.Trim();

                if (station == null)
                {
                    double d = 0;
                    // With no distance column, d stays 0, so every row without a station shares
                    // the current acc.
                    if (cols.Dist >= 0 && !TryNum(cell(row, cols.Dist), out d))
                    {
                        if (anchorPlaced) { warnings?.Add(string.Format(IC, "Hàng {0}: thiếu khoảng cách lẻ – bỏ", r + 1)); continue; }
                        d = 0;
                    }
                    acc += d;
                    station = acc;
                }
                else acc = station.Value;
                anchorPlaced = true;

                // Out-of-order rows are only warned about and still kept; the sort below orders
                // them.
                if (pts.Count > 0 && station.Value < pts[pts.Count - 1].S - 1e-6)
                    warnings?.Add(string.Format(IC, "Hàng {0}: lý trình {1} nhỏ hơn hàng trước",
                        r + 1, Alignment.FormatKm(station.Value)));
                pts.Add(new GroundPoint(station.Value, z, string.IsNullOrEmpty(name) ? null : name));
            }
            // List.Sort is not stable, so points with equal stations may swap places.
            pts.Sort((a, b2) => a.S.CompareTo(b2.S));
            return pts;
        }

        // ---------------- đọc xlsx ----------------

        public static List<object[]> ReadXlsx(string path, int maxRows = 20000, int maxCols = 12)
        {
            using (var book = new XlsxReader(path))
            {
                string sheet = book.HasSheet(SheetName) ? SheetName : book.Sheets.FirstOrDefault();
                var all = new List<object[]>();
                if (sheet == null) return all;
                // Cells beyond maxRows × maxCols are never read.
                var s = book.Read(sheet, 1, 1, maxRows, maxCols);
                if (s == null) return all;
                int last = -1;
                for (int r = 0; r < s.Rows; r++)
                {
                    var row = new object[s.Cols];
                    bool any = false;
                    for (int c = 0; c < s.Cols; c++) { row[c] = s.Value(r, c); any |= row[c] != null; }
                    all.Add(row);
                    if (any) last = r;
                }
                // Trailing empty rows are trimmed. Inner empty rows are kept so that warning row
                // numbers stay aligned with the sheet.
                return all.Take(last + 1).ToList();
            }
        }

        // ---------------- sinh mẫu ----------------

        /// <summary>Viết mẫu sổ xlsx: mọi cọc của một trục, cột cao độ để trống.</summary>
        public static void WriteTemplate(string path, IList<Stake> stakes, IList<GroundPoint> ground = null)
        {
            // Null stakes still produce a file with only the header row.
            int n = stakes != null ? stakes.Count : 0;
            var m = new TableModel(n + 1, 4);
            var head = new CellStyle { Bold = true, Wrap = true };
            var textL = new CellStyle { HAlign = CellHAlign.Left };
            var distS = new CellStyle { NumberFormat = "0.00", HAlign = CellHAlign.Right };
            var zS = new CellStyle { NumberFormat = "0.000", HAlign = CellHAlign.Right };

            string[] heads = { "Tên cọc", "Khoảng cách lẻ (m)", "Lý trình", "Cao độ tự nhiên (m)" };
            double[] widths = { 70, 80, 90, 90 };
            for (int c = 0; c < 4; c++) { m.SetCell(0, c, heads[c], head); m.ColWidthsPt[c] = widths[c]; }
            m.RowHeightsPt[0] = 30;

            // prev starts at the first stake, so the first distance is 0. Stakes at 100 and 120.5
            // give 0 and 20.5.
            double prev = n > 0 ? stakes[0].Station : 0;
            for (int i = 0; i < n; i++)
            {
                Stake st = stakes[i];
                int r = i + 1;
                m.RowHeightsPt[r] = 15;
                m.SetCell(r, 0, st.FullName, textL);
                m.SetCell(r, 1, Math.Round(st.Station - prev, 3), distS);   // lẻ so cọc trước
                // The station is written as text, not a number. When read back, Parse turns to
                // Alignment.TryParseKm once TryNum fails.
                m.SetCell(r, 2, Alignment.FormatKm(st.Station, "0.00"), textL);     // lý trình
                // A NaN level leaves the cell blank for field entry.
                double z = GroundProfile.ZAt(ground, st.Station);
                if (!double.IsNaN(z)) m.SetCell(r, 3, Math.Round(z, 3), zS); // điền sẵn nếu có MĐD hiện hành
                prev = st.Station;
            }
            XlsxWriter.Write(new[] { new XlsxSheet { Model = m } }, path);
        }

        /// <summary>Điểm sổ đo → cọc địa hình cho trục (chỉ điểm chưa có ở trục).</summary>
        public static List<ManualStake> ToStakes(IList<GroundPoint> book, IList<Stake> mainStakes)
        {
            var list = new List<ManualStake>();
            foreach (var g in book ?? new GroundPoint[0])
            {
                // A point already exists when a non-detail stake lies within 0.5 m and either the
                // point has no name or its name matches the stake's name, its full name (as the
                // template writes it) or an alias after Plain. A point "H1" at 120.3 therefore
                // matches a stake "h1" at 120.0.
                bool exists = mainStakes != null && mainStakes.Any(m => m.Kind != StakeKind.Detail &&
                    Math.Abs(m.Station - g.S) <= 0.5 &&
                    (string.IsNullOrEmpty(g.Name) || string.Equals(Plain(m.Name), Plain(g.Name), StringComparison.Ordinal)
                     || string.Equals(Plain(m.FullName), Plain(g.Name), StringComparison.Ordinal)
                     || m.Aliases.Any(a => string.Equals(Plain(a), Plain(g.Name), StringComparison.Ordinal))));
                if (exists) continue;
                // Origin "SODO" marks the stake as coming from the survey book.
                list.Add(new ManualStake { Station = g.S, Kind = "Terrain", Name = g.Name, Origin = "SODO" });
            }
            return list;
        }
    }
}
