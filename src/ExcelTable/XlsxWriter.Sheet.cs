/*
 * Builds the whole workbook package. Write(stream) first collects every sheet's cell styles into
 * one StyleBook and settles unique sheet names. It then writes the content types, package and
 * workbook relationships, the workbook and the styles. Each sheet follows, with its relationship
 * and drawing parts when it has drawings. CellXfs works out each cell's style index, splitting a
 * merge's outer border among its cells, and WriteSheet emits rows, values, formulas and merges
 * using those indexes. R1C1ToA1, ColName and CellRef turn indexes and relative references into A1
 * text.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;

namespace MIVELIA.ExcelTable
{
    // Ghi file .xlsx gồm một hoặc nhiều sheet + ô công thức + hình vẽ thành drawing (XDR) gắn vào sheet.
    // Mỗi sheet có thể có một drawing riêng (drawing1..N.xml), neo theo đúng lưới hàng/cột của Excel;
    // kích thước tính bằng EMU (1pt = 12700), góc xoay 60000/độ và đổi chiều so với góc vào.
    // Chữ đặt wrap="none" để không bị ngắt dòng giữa chừng. rId đánh lại theo từng sheet.
    //
    // Ghi tiến theo luồng, không dựng DOM (XmlDocument).
    public static partial class XlsxWriter
    {
        /// <summary>
        /// Ghi một file .xlsx nhiều sheet. sheets chỉ có 1 phần tử thì ghi 1 sheet
        /// (tên sheet = SheetName hoặc "B2E").
        /// </summary>
        public static void Write(IList<XlsxSheet> sheets, string path)
        {
            // The file is created or overwritten, and closed once the package is written.
            using (FileStream fs = File.Create(path)) Write(sheets, fs);
        }

        /// <summary>
        /// Ghi gói .xlsx (OPC) ra luồng bất kỳ; luồng vẫn để mở sau khi ghi.
        /// </summary>
        public static void Write(IList<XlsxSheet> sheets, Stream stream)
        {
            // A null or empty list is rejected before any ZIP entry is created.
            if (sheets == null || sheets.Count == 0) throw new ArgumentException("Không có sheet nào để ghi");

            // One StyleBook serves all sheets, so equal styles share an index across the workbook.
            StyleBook styles = new StyleBook();
            List<string> names = UniqueNames(sheets.Select(s => s.Model.SheetName).ToList());
            // All style indexes are computed up front. The book does not change after this, so
            // styles.xml, written before the sheets, already lists every index they refer to.
            List<int[,]> xfs = sheets.Select(s => CellXfs(s.Model, styles)).ToList();

            // leaveOpen is true, so disposing the archive completes the ZIP but leaves the
            // caller's stream open.
            using (ZipArchive zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                Entry(zip, "[Content_Types].xml", w =>
                {
                    w.WriteStartElement("Types", NsCt);
                    Default(w, "rels", "application/vnd.openxmlformats-package.relationships+xml");
                    Default(w, "xml", "application/xml");
                    Override(w, "/xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml");
                    Override(w, "/xl/styles.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml");
                    // Sheet and drawing parts are numbered by sheet position, so if only sheet 2
                    // has drawings, its part is drawing2.xml and no drawing1.xml exists.
                    for (int i = 0; i < sheets.Count; i++)
                    {
                        Override(w, "/xl/worksheets/sheet" + (i + 1) + ".xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml");
                        if (sheets[i].Drawings.Count > 0)
                            Override(w, "/xl/drawings/drawing" + (i + 1) + ".xml", "application/vnd.openxmlformats-officedocument.drawing+xml");
                    }
                    w.WriteEndElement();
                });

                // The package root relationship points to the workbook part.
                Entry(zip, "_rels/.rels", w => Rels(w, Tuple.Create("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument", "xl/workbook.xml")));

                Entry(zip, "xl/workbook.xml", w =>
                {
                    w.WriteStartElement("workbook", NsMain);
                    w.WriteAttributeString("xmlns", "r", null, NsR);
                    w.WriteStartElement("sheets", NsMain);
                    for (int i = 0; i < sheets.Count; i++)
                    {
                        w.WriteStartElement("sheet", NsMain);
                        w.WriteAttributeString("name", names[i]);
                        // sheetId and r:id both follow the position i + 1, matching the ids in the
                        // workbook relationships written next.
                        w.WriteAttributeString("sheetId", (i + 1).ToString(CultureInfo.InvariantCulture));
                        w.WriteAttributeString("id", NsR, "rId" + (i + 1));
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    // calcPr is written only when some cell has a formula, and fullCalcOnLoad asks
                    // the spreadsheet application to recalculate all formulas when the file opens.
                    if (sheets.Any(x => x.Model != null && x.Model.Cells.Values.Any(c => c.Formula != null)))
                    {
                        w.WriteStartElement("calcPr", NsMain);
                        w.WriteAttributeString("calcId", "191029");
                        w.WriteAttributeString("fullCalcOnLoad", "1");
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                });

                Entry(zip, "xl/_rels/workbook.xml.rels", w =>
                {
                    List<Tuple<string, string, string>> rels = new List<Tuple<string, string, string>>();
                    for (int i = 0; i < sheets.Count; i++)
                        rels.Add(Tuple.Create("rId" + (i + 1), "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet", "worksheets/sheet" + (i + 1) + ".xml"));
                    // The styles relationship takes the first id after the sheets, rId(n+1), so it
                    // never collides with a sheet id.
                    rels.Add(Tuple.Create("rId" + (sheets.Count + 1), "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml"));
                    Rels(w, rels.ToArray());
                });

                Entry(zip, "xl/styles.xml", w => styles.Write(w));

                for (int i = 0; i < sheets.Count; i++)
                {
                    XlsxSheet sh = sheets[i];
                    int[,] x = xfs[i];
                    // The worksheet part uses the style indexes computed for this sheet above.
                    Entry(zip, "xl/worksheets/sheet" + (i + 1) + ".xml", w => WriteSheet(w, sh, x));

                    if (sh.Drawings.Count > 0)
                    {
                        // The sheet's only relationship is rId1 to its drawing, and WriteSheet
                        // writes the drawing element with that same rId1.
                        Entry(zip, "xl/worksheets/_rels/sheet" + (i + 1) + ".xml.rels", w => Rels(w, Tuple.Create("rId1", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing", "../drawings/drawing" + (i + 1) + ".xml")));
                        Entry(zip, "xl/drawings/drawing" + (i + 1) + ".xml", w => WriteDrawing(w, sh));
                    }
                }
            }
        }

        // ---------------- style → XF

        // ---------------- sheet

        private static int[,] CellXfs(TableModel m, StyleBook styles)
        {
            // Returns a Rows×Cols grid of StyleBook indexes. Cells under a merge other than its
            // top-left one are covered, and merges are looked up by their top-left key.
            bool[,] covered = Covered(m);
            Dictionary<long, MergeRect> master = new Dictionary<long, MergeRect>();
            foreach (MergeRect r in m.Merges) master[TableModel.Key(r.R1, r.C1)] = r;

            int[,] xf = new int[m.Rows, m.Cols];
            for (int r = 0; r < m.Rows; r++)
                for (int c = 0; c < m.Cols; c++)
                {
                    if (covered[r, c])
                    {
                        // A covered cell takes its merge's outer border but keeps only the sides
                        // lying on the merge's edge. In a merge of rows 2..4 by columns 1..3, cell
                        // (3,2) keeps no side, (4,3) keeps bottom and right, and (2,3) keeps top
                        // and right.
                        MergeRect mr = m.Merges.First(g => g.Contains(r, c));
                        int borderCov = m.BorderMask(mr);
                        if (r > mr.R1) borderCov &= ~TableModel.EdgeTop;
                        if (r < mr.R2) borderCov &= ~TableModel.EdgeBottom;
                        if (c > mr.C1) borderCov &= ~TableModel.EdgeLeft;
                        if (c < mr.C2) borderCov &= ~TableModel.EdgeRight;
                        // A covered cell gets no cell style, only the border, so its font, fill
                        // and alignment stay at the defaults.
                        xf[r, c] = styles.Xf(null, borderCov);
                        continue;
                    }
                    MergeRect mrc;
                    // A cell that starts no merge is treated as a one-cell merge, so its own
                    // border mask is used whole.
                    if (!master.TryGetValue(TableModel.Key(r, c), out mrc)) mrc = new MergeRect(r, c, r, c);
                    int border = m.BorderMask(mrc);
                    // A merge's top-left cell keeps top and left, losing bottom when the merge
                    // goes down and right when it goes across. The diagonal mask is added only
                    // here, on uncovered cells.
                    if (mrc.R2 > r) border &= ~TableModel.EdgeBottom;
                    if (mrc.C2 > c) border &= ~TableModel.EdgeRight;
                    xf[r, c] = styles.Xf(m.GetCell(r, c)?.Style, border | m.DiagonalMask(r, c));
                }
            return xf;
        }

        private static bool[,] Covered(TableModel m)
        {
            // Marks every cell inside a merge except its top-left one, so a one-cell merge marks
            // nothing.
            bool[,] cov = new bool[m.Rows, m.Cols];
            foreach (MergeRect r in m.Merges)
                for (int i = r.R1; i <= r.R2; i++)
                    for (int j = r.C1; j <= r.C2; j++)
                        if (i != r.R1 || j != r.C1) cov[i, j] = true;
            return cov;
        }

        private static void WriteSheet(XmlWriter w, XlsxSheet sh, int[,] xf)
        {
            TableModel m = sh.Model;
            bool[,] covered = Covered(m);

            // Children follow the order the SpreadsheetML schema fixes for a worksheet: dimension,
            // sheetViews, sheetFormatPr, cols, sheetData, mergeCells, pageMargins, drawing.
            w.WriteStartElement("worksheet", NsMain);
            w.WriteAttributeString("xmlns", "r", null, NsR);
            // The used range is left out for an empty grid; for 3 rows and 4 columns it is A1:D3.
            if (m.Rows > 0 && m.Cols > 0)
            {
                w.WriteStartElement("dimension", NsMain);
                w.WriteAttributeString("ref", "A1:" + CellRef(m.Rows - 1, m.Cols - 1));
                w.WriteEndElement();
            }
            w.WriteStartElement("sheetViews", NsMain);
            w.WriteStartElement("sheetView", NsMain);
            w.WriteAttributeString("workbookViewId", "0");
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteStartElement("sheetFormatPr", NsMain);
            w.WriteAttributeString("defaultRowHeight", "15");
            w.WriteEndElement();

            if (m.Cols > 0)
            {
                w.WriteStartElement("cols", NsMain);
                // Each column gets its own col element with its width in character units, the same
                // value ColLefts turns back into points for drawings.
                for (int c = 0; c < m.Cols; c++)
                {
                    w.WriteStartElement("col", NsMain);
                    w.WriteAttributeString("min", (c + 1).ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("max", (c + 1).ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("width", Num(ColumnChars(m.ColWidthsPt[c]), 6));
                    w.WriteAttributeString("customWidth", "1");
                    if (m.HiddenCols.Contains(c)) w.WriteAttributeString("hidden", "1");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }

            w.WriteStartElement("sheetData", NsMain);
            for (int r = 0; r < m.Rows; r++)
            {
                w.WriteStartElement("row", NsMain);
                w.WriteAttributeString("r", (r + 1).ToString(CultureInfo.InvariantCulture));
                // Every row gets an explicit height snapped to whole pixels by RowPt, the value
                // RowTops also uses for drawing positions.
                w.WriteAttributeString("ht", Num(RowPt(m.RowHeightsPt[r]), 2));
                w.WriteAttributeString("customHeight", "1");
                for (int c = 0; c < m.Cols; c++)
                {
                    // ô phủ (thuộc merge nhưng không phải master) chỉ ghi style, không ghi giá trị
                    TableCell cell = covered[r, c] ? null : m.GetCell(r, c);
                    // Every cell of the grid is written, even without a value, so its style index
                    // is kept, covered cells' borders included.
                    w.WriteStartElement("c", NsMain);
                    w.WriteAttributeString("r", CellRef(r, c));
                    // Index 0 is the plain style made by the StyleBook constructor, so s is
                    // omitted for it.
                    if (xf[r, c] != 0) w.WriteAttributeString("s", xf[r, c].ToString(CultureInfo.InvariantCulture));
                    if (cell != null && cell.Formula != null)
                    {
                        // ô công thức: giá trị số giữ kiểu mặc định — giá trị chuỗi phải ghi rõ t="str"
                        if (cell.Value is string) w.WriteAttributeString("t", "str");
                        // f holds the cleaned formula text. A finite double or any string becomes
                        // the cached v, and any other value leaves no cached value.
                        w.WriteElementString("f", NsMain, Clean(cell.Formula));
                        if (cell.Value is double v1 && !double.IsNaN(v1) && !double.IsInfinity(v1))
                            w.WriteElementString("v", NsMain, v1.ToString("R", CultureInfo.InvariantCulture));
                        else if (cell.Value is string sv) w.WriteElementString("v", NsMain, Clean(sv));
                    }
                    else if (cell != null && cell.Value != null)
                    {
                        // Finite doubles are stored as numbers in round-trip format. Anything
                        // else, such as an int, a bool or NaN, is written as inline text of its
                        // invariant string form.
                        if (cell.Value is double v && !double.IsNaN(v) && !double.IsInfinity(v))
                            w.WriteElementString("v", NsMain, v.ToString("R", CultureInfo.InvariantCulture));
                        else
                        {
                            w.WriteAttributeString("t", "inlineStr");
                            w.WriteStartElement("is", NsMain);
                            w.WriteStartElement("t", NsMain);
                            // xml:space preserve keeps leading and trailing spaces.
                            w.WriteAttributeString("xml", "space", null, "preserve");
                            w.WriteString(Clean(Convert.ToString(cell.Value, CultureInfo.InvariantCulture)));
                            w.WriteEndElement();
                            w.WriteEndElement();
                        }
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            w.WriteEndElement();

            // Only merges covering more than one cell are listed; one-cell merges affect only
            // borders in CellXfs.
            List<MergeRect> real = m.Merges.Where(r => !r.IsSingle).ToList();
            if (real.Count > 0)
            {
                w.WriteStartElement("mergeCells", NsMain);
                w.WriteAttributeString("count", real.Count.ToString(CultureInfo.InvariantCulture));
                foreach (MergeRect r in real)
                {
                    w.WriteStartElement("mergeCell", NsMain);
                    w.WriteAttributeString("ref", CellRef(r.R1, r.C1) + ":" + CellRef(r.R2, r.C2));
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }

            // Fixed page margins, in inches as SpreadsheetML defines them.
            w.WriteStartElement("pageMargins", NsMain);
            foreach (var kv in new[] { Tuple.Create("left", "0.5"), Tuple.Create("right", "0.5"), Tuple.Create("top", "0.75"), Tuple.Create("bottom", "0.75"), Tuple.Create("header", "0.3"), Tuple.Create("footer", "0.3") })
                w.WriteAttributeString(kv.Item1, kv.Item2);
            w.WriteEndElement();

            if (sh.Drawings.Count > 0)
            {
                // This id must match rId1 in the sheet relationship part that Write creates.
                w.WriteStartElement("drawing", NsMain);
                w.WriteAttributeString("id", NsR, "rId1");
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        public static string ColName(int c)
        {
            // Bijective base 26 from a 0-based index: the index is made 1-based, then each step
            // takes (c - 1) % 26 as the next letter from the right. 0 gives A, 25 gives Z, 26
            // gives AA and 701 gives ZZ.
            string s = "";
            c++;
            while (c > 0)
            {
                int r = (c - 1) % 26;
                s = ((char)('A' + r)) + s;
                c = (c - 1) / 26;
            }
            return s;
        }

        /// <summary>Đổi tham chiếu kiểu R1C1 trong công thức sang kiểu A1, tính từ ô gốc (row, col) đếm từ 0.</summary>
        public static string R1C1ToA1(string formula, int row, int col)
        {
            // A leading '=' is removed and not put back, so the result is the bare formula. For
            // row 5 and column 3 (0-based), "=R[-1]C+RC[2]" becomes "D5+F6".
            string f = (formula ?? "").Trim();
            if (f.StartsWith("=")) f = f.Substring(1);
            StringBuilder sb = new StringBuilder();
            int i = 0;
            while (i < f.Length)
            {
                char ch = f[i];
                // A string constant is copied as is, with a doubled quote inside it skipped as an
                // escape; an unterminated constant runs to the end of the formula.
                if (ch == '"')
                {
                    // hằng chuỗi — quote đôi "" là quote đệm, không đóng chuỗi
                    int q = f.IndexOf('"', i + 1);
                    while (q >= 0 && q + 1 < f.Length && f[q + 1] == '"') q = f.IndexOf('"', q + 2);
                    if (q < 0) q = f.Length - 1;
                    sb.Append(f, i, q - i + 1);
                    i = q + 1;
                }
                else
                {
                    // An R starts a reference only at the beginning or after a character that is
                    // not a letter, digit, '_' or '.', so the R inside ERROR stays text.
                    if ((i == 0 || !char.IsLetterOrDigit(f[i - 1]) && f[i - 1] != '_' && f[i - 1] != '.') && (ch == 'R' || ch == 'r'))
                    {
                        int r, c, end;
                        if (TryR1C1Ref(f, i, row, col, out r, out c, out end))
                        {
                            sb.Append(CellRef(r, c));
                            i = end;
                            continue;
                        }
                    }
                    // Characters that start no converted reference, including an R whose parse
                    // failed, are copied one at a time.
                    sb.Append(ch);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>R[-1] / R[0] / R1 / R[1]C1 / RC2 ... — số trong [] là tương đối, số trần là tuyệt đối (tính từ 1).</summary>
        private static bool TryR1C1Ref(string f, int i, int row, int col, out int r, out int c, out int end)
        {
            // A row part must be followed by a C part, so R1 on its own is left unconverted.
            r = row; c = col; end = i;
            int k = i + 1;
            if (!R1C1Part(f, ref k, row, out r)) return false;
            if (k >= f.Length || (f[k] != 'C' && f[k] != 'c')) return false;
            k++;
            if (!R1C1Part(f, ref k, col, out c)) return false;
            if (k < f.Length && (char.IsLetterOrDigit(f[k]) || f[k] == '_' || f[k] == '(')) return false; // R1C1Name, R1C1(
            // A reference before the first row or column, such as R[-3]C at row 1, fails and stays
            // as text.
            if (r < 0 || c < 0) return false;
            end = k;
            return true;
        }

        private static bool R1C1Part(string f, ref int k, int origin, out int v)
        {
            // Without brackets or digits, the part means the origin row or column itself.
            v = origin;
            if (k < f.Length && f[k] == '[')
            {
                int e = f.IndexOf(']', k);
                int n;
                // A bracketed number is an offset from the origin and may carry a sign; a missing
                // ']' or a non-number makes the whole reference fail.
                if (e < 0 || !int.TryParse(f.Substring(k + 1, e - k - 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return false;
                v = origin + n;
                k = e + 1;
                return true;
            }
            int s = k;
            while (k < f.Length && char.IsDigit(f[k])) k++;
            // Bare digits are 1-based absolute indexes, made 0-based here: R3 means row index 2,
            // and R0 gives -1, which TryR1C1Ref rejects.
            if (k > s) v = int.Parse(f.Substring(s, k - s), CultureInfo.InvariantCulture) - 1;
            return true;
        }

        /// <summary>
        /// Turns 0-based indexes into A1 text: (0, 0) gives A1 and (9, 27) gives AB10.
        /// </summary>
        public static string CellRef(int r, int c) { return ColName(c) + (r + 1).ToString(CultureInfo.InvariantCulture); }
    }
}
