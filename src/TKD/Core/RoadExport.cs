/*
 * Turns stakes, ground points and the vertical design into ProfileRow records, then writes them as
 * a multi-sheet .xlsx or as CSV text. Rows must run first, since the profile and stake-book
 * outputs read its rows. Cross sections arrive already computed. NaN values become empty cells or
 * empty CSV fields, and numbers use invariant culture so the decimal separator is always '.'.
 * WriteText saves a CSV string to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MIVELIA.ExcelTable;
using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    /// <summary>
    /// Ghi kết quả ra file: CSV (không cần thêm thư viện) và .xlsx (qua XlsxWriter).
    /// </summary>
    public static class RoadExport
    {
        /// <summary>
        /// Invariant culture keeps decimals written with '.', so a comma inside a number cannot
        /// split a CSV field.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        private static readonly CellStyle Head = new CellStyle { Bold = true, Wrap = true, HAlign = CellHAlign.Center };
        private static readonly CellStyle Txt = new CellStyle { HAlign = CellHAlign.Left };
        private static readonly CellStyle Num2 = new CellStyle { NumberFormat = "0.00", HAlign = CellHAlign.Right };
        private static readonly CellStyle Num3 = new CellStyle { NumberFormat = "0.000", HAlign = CellHAlign.Right };

        /// <summary>
        /// Null or empty stakes give an empty list. The first row's Dist is 0 because prev starts
        /// at s0. For stations 100, 120 and 150, Dist is 0, 20, 30 and Cum is 0, 20, 50. With no
        /// vertical result, ZDesign and therefore CutFill stay NaN.
        /// </summary>
        public static List<ProfileRow> Rows(IList<Stake> stakes, IList<GroundPoint> ground, VerticalResult vr)
        {
            var rows = new List<ProfileRow>();
            if (stakes == null || stakes.Count == 0) return rows;
            double s0 = stakes[0].Station;
            double prev = s0;
            foreach (var st in stakes)
            {
                rows.Add(new ProfileRow
                {
                    Name = st.FullName, Station = st.Station,
                    Dist = st.Station - prev, Cum = st.Station - s0,
                    X = st.Point.X, Y = st.Point.Y, Direction = st.Direction,
                    ZGround = GroundProfile.ZAt(ground, st.Station),
                    ZDesign = vr == null ? Double.NaN : vr.ZAt(st.Station),
                });
                // Updated after the row is added, so the next Dist is measured from this stake.
                prev = st.Station;
            }
            return rows;
        }

        /// <summary>
        /// NaN leaves the cell unset, so it shows empty. Other values are rounded to 4 decimals,
        /// and the style's number format controls what is displayed.
        /// </summary>
        private static void Num(TableModel m, int r, int c, double v, CellStyle st)
        {
            if (!Double.IsNaN(v)) m.SetCell(r, c, Math.Round(v, 4), st);
        }

        private static TableModel ProfileSheet(List<ProfileRow> rows)
        {
            var heads = new[] { "Tên cọc", "Khoảng cách lẻ (m)", "Khoảng cách cộng dồn (m)", "Lý trình",
                                "Cao độ tự nhiên (m)", "Cao độ thiết kế (m)", "Đào (-) / đắp (+) (m)" };
            // Row 0 holds the headers, and data rows start at index 1, hence Count + 1.
            var m = new TableModel(rows.Count + 1, heads.Length) { SheetName = "Trac doc" };
            for (int c = 0; c < heads.Length; c++) { m.SetCell(0, c, heads[c], Head); m.ColWidthsPt[c] = (c == 0 ? 80 : 85); }
            m.RowHeightsPt[0] = 32;
            for (int i = 0; i < rows.Count; i++)
            {
                var rw = rows[i]; int r = i + 1; m.RowHeightsPt[r] = 15;
                m.SetCell(r, 0, rw.Name, Txt);
                Num(m, r, 1, rw.Dist, Num2);   Num(m, r, 2, rw.Cum, Num2);
                m.SetCell(r, 3, Alignment.FormatKm(rw.Station, "0.00"), Txt);
                Num(m, r, 4, rw.ZGround, Num3); Num(m, r, 5, rw.ZDesign, Num3); Num(m, r, 6, rw.CutFill, Num3);
            }
            return m;
        }

        private static TableModel CrossSheet(IList<CrossSectionResult> secs)
        {
            // Each section takes a title row, max(ground, design) point rows and a blank separator
            // row, plus one header row overall. A section with 5 ground and 7 design points takes
            // 2 + 7 = 9 rows.
            int rows = 1 + secs.Sum(s => 2 + Math.Max(s.Ground.Count, s.Design.Count));
            var model = new TableModel(rows, 9) { SheetName = "Trac ngang" };
            var heads = new[] { "Tên cọc / KC tới tim (m)", "KC lẻ tự nhiên (m)", "Cao độ tự nhiên (m)", "KC tới tim TK (m)", "KC lẻ thiết kế (m)", "Cao độ thiết kế (m)", "Đào (m²)", "Đắp (m²)", "Trong đó đào khuôn (m²)" };
            for (int c = 0; c < heads.Length; c++) { model.SetCell(0, c, heads[c], Head); model.ColWidthsPt[c] = 85; }
            model.RowHeightsPt[0] = 32;
            int r = 1;
            foreach (var s in secs)
            {
                model.SetCell(r, 0, s.Name + "  " + Alignment.FormatKm(s.Station, "0.00"), new CellStyle { Bold = true, HAlign = CellHAlign.Left });
                Num(model, r, 2, s.ZGroundCenter, Num3); Num(model, r, 5, s.ZCenter, Num3);
                // The cut, fill and box-cut areas are written only for sections that have a
                // design.
                if (s.HasDesign) { Num(model, r, 6, s.Cut, Num2); Num(model, r, 7, s.Fill, Num2); Num(model, r, 8, s.CutBox, Num2); }
                r++;
                int n = Math.Max(s.Ground.Count, s.Design.Count);
                for (int i = 0; i < n; i++)
                {
                    // Ground and design points share rows side by side. The segment column is 0
                    // for the first point and X[i] − X[i−1] after that.
                    if (i < s.Ground.Count) { Num(model, r, 0, s.Ground[i].X, Num2); Num(model, r, 1, i == 0 ? 0 : s.Ground[i].X - s.Ground[i - 1].X, Num2); Num(model, r, 2, s.Ground[i].Y, Num3); }
                    if (i < s.Design.Count) { Num(model, r, 3, s.Design[i].X, Num2); Num(model, r, 4, i == 0 ? 0 : s.Design[i].X - s.Design[i - 1].X, Num2); Num(model, r, 5, s.Design[i].Y, Num3); }
                    r++;
                }
                // Skips the blank separator row counted in the 2 + max sizing.
                r++;
            }
            return model;
        }

        private static TableModel StakeSheet(List<ProfileRow> rows)
        {
            var heads = new[] { "STT", "Tên cọc", "Lý trình", "X (Bắc)", "Y (Đông)", "Cao độ tự nhiên", "Cao độ thiết kế", "Phương vị tim (độ)" };
            var m = new TableModel(rows.Count + 1, heads.Length) { SheetName = "So coc" };
            for (int c = 0; c < heads.Length; c++) { m.SetCell(0, c, heads[c], Head); m.ColWidthsPt[c] = (c == 0 ? 35 : 85); }
            m.RowHeightsPt[0] = 32;
            for (int i = 0; i < rows.Count; i++)
            {
                var rw = rows[i]; int r = i + 1;
                m.SetCell(r, 0, i + 1d, new CellStyle { HAlign = CellHAlign.Center });
                m.SetCell(r, 1, rw.Name, Txt); m.SetCell(r, 2, Alignment.FormatKm(rw.Station, "0.00"), Txt);
                // The "X (Bắc)" column takes rw.Y and "Y (Đông)" takes rw.X. This puts drawing
                // coordinates into north/east order.
                Num(m, r, 3, rw.Y, Num3); Num(m, r, 4, rw.X, Num3);
                Num(m, r, 5, rw.ZGround, Num3); Num(m, r, 6, rw.ZDesign, Num3);
                Num(m, r, 7, Azimuth(rw.Direction), new CellStyle { NumberFormat = "0.0000", HAlign = CellHAlign.Right });
            }
            return m;
        }

        /// <summary>Phương vị (độ, theo chiều kim đồng hồ từ Bắc) cho một hướng bình thường trong ACad.</summary>
        public static double Azimuth(double dir)
        {
            // dir is treated as radians counter-clockwise from +X. Subtracting its degrees from 90
            // gives a clockwise bearing from north. C# % keeps the sign, so negatives get 360
            // added. For example, dir 0 → 90, π/2 → 0, and π → −90 → 270.
            double v = 90.0 - dir * 180.0 / Math.PI;
            v %= 360.0; if (v < 0) v += 360.0;
            return v;
        }

        public static void WriteXlsx(string path, List<ProfileRow> rows, IList<CrossSectionResult> cross)
        {
            // Sheet order is profile, then cross sections (only when any exist), then the stake
            // book.
            var sheets = new List<XlsxSheet> { new XlsxSheet { Model = ProfileSheet(rows) } };
            if (cross != null && cross.Count > 0) sheets.Add(new XlsxSheet { Model = CrossSheet(cross) });
            sheets.Add(new XlsxSheet { Model = StakeSheet(rows) });
            XlsxWriter.Write(sheets, path);
        }

        /// <summary>
        /// NaN becomes an empty field. Other values use invariant culture with three decimals by
        /// default.
        /// </summary>
        private static string F(double v, string fmt = "0.000") { return Double.IsNaN(v) ? "" : v.ToString(fmt, IC); }
        private static string Q(string s)
        {
            if (s == null)
                return "";
            // Only fields containing a comma, quote or newline are wrapped in quotes. Inner quotes
            // are doubled, so a"b becomes "a""b".
            if (s.IndexOfAny(new[] { ',', '"', '\n' }) < 0)
                return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        public static string ProfileCsv(List<ProfileRow> rows)
        {
            // Header, then one CRLF-terminated line per row. Text fields go through Q and numbers
            // through F.
            var b = new StringBuilder("TenCoc,KCLe,KCCongDon,LyTrinh,ZTuNhien,ZThietKe,DaoDap\r\n");
            foreach (var rw in rows)
                b.Append(Q(rw.Name)).Append(',').Append(F(rw.Dist)).Append(',').Append(F(rw.Cum)).Append(',')
                 .Append(Q(Alignment.FormatKm(rw.Station, "0.00"))).Append(',').Append(F(rw.ZGround)).Append(',')
                 .Append(F(rw.ZDesign)).Append(',').Append(F(rw.CutFill)).Append("\r\n");
            return b.ToString();
        }

        public static string CrossCsv(IList<CrossSectionResult> secs)
        {
            // Each section writes a summary line, then one offset,elevation line per ground point,
            // then a blank line. The '#' header names the summary fields before the slash and the
            // point fields after it.
            var b = new StringBuilder("# TenCoc,LyTrinh,ZTimTuNhien,ZTimThietKe,Dao,Dap,DaoKhuon / KCtoiTim,CaoDoTuNhien\r\n");
            foreach (var s in secs)
            {
                b.Append(Q(s.Name)).Append(',').Append(Q(Alignment.FormatKm(s.Station, "0.00"))).Append(',')
                 .Append(F(s.ZGroundCenter)).Append(',').Append(F(s.ZCenter)).Append(',')
                 .Append(s.HasDesign ? F(s.Cut) : "").Append(',').Append(s.HasDesign ? F(s.Fill) : "").Append(',')
                 .Append(s.HasDesign ? F(s.CutBox) : "").Append("\r\n");
                foreach (var p in s.Ground) b.Append(F(p.X)).Append(',').Append(F(p.Y)).Append("\r\n");
                b.Append("\r\n");
            }
            return b.ToString();
        }

        public static string StakeCsv(List<ProfileRow> rows)
        {
            var b = new StringBuilder("STT,TenCoc,LyTrinh,X_Bac,Y_Dong,ZTuNhien,ZThietKe\r\n");
            for (int i = 0; i < rows.Count; i++)
            {
                var rw = rows[i];
                // STT is 1-based. The north/east columns take Y and X in the same swapped order as
                // the stake sheet.
                b.Append(i + 1).Append(',').Append(Q(rw.Name)).Append(',').Append(Q(Alignment.FormatKm(rw.Station, "0.00"))).Append(',')
                 .Append(F(rw.Y)).Append(',').Append(F(rw.X)).Append(',').Append(F(rw.ZGround)).Append(',').Append(F(rw.ZDesign)).Append("\r\n");
            }
            return b.ToString();
        }

        public static void WriteText(string path, string text)
        {
            // UTF8Encoding(true) writes a byte-order mark before the text, marking the file as
            // UTF-8 for the Vietnamese names and headers.
            File.WriteAllText(path, text, new UTF8Encoding(true));
        }
    }
}
