/*
 * Holds the workbook-wide constants, the point, pixel and character conversions, and the StyleBook
 * that deduplicates cell styles. All conversions read the static Dpi, so changing it changes
 * column widths, row heights and drawing positions in every file written afterwards. SystemDpi
 * only reads a value and does not set Dpi. ColumnChars and RowPt snap sizes to whole pixels,
 * ColumnPt reverses the character width, and RowTops and ColLefts sum those sizes into the edge
 * arrays the drawing code places shapes on. StyleBook hands out xf indexes while sheets are
 * prepared and writes styles.xml from what it collected.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml;
using Microsoft.Win32;

namespace MIVELIA.ExcelTable
{
    /// <summary>
    /// Ghi Excel .xlsx tối giản, không phụ thuộc gói ngoài:
    /// xuất được một hoặc nhiều sheet, công thức và hình vẽ (drawing).
    /// Ghi bằng XmlWriter theo luồng, style gom vào một bảng dùng chung — không giữ cả cây XML trong bộ nhớ.
    /// </summary>
    public static partial class XlsxWriter
    {
        /// <summary>
        /// Namespace URIs for the worksheet, relationship, package, content-type and DrawingML
        /// parts.
        /// </summary>
        private const string NsMain = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        private const string NsR = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private const string NsPkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
        private const string NsCt = "http://schemas.openxmlformats.org/package/2006/content-types";
        private const string NsXdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
        private const string NsA = "http://schemas.openxmlformats.org/drawingml/2006/main";
        /// <summary>
        /// 914400 EMU per inch divided by 72 points per inch.
        /// </summary>
        private const double EmuPerPt = 12700d;

        public const string DefaultFont = "Calibri";
        public const double DefaultSize = 11d;

        /// <summary>
        /// DPI dùng để quy đổi điểm sang pixel khi tính độ rộng cột/độ cao hàng. Mặc định 96 DPI.
        /// </summary>
        public static double Dpi = 96d;

        /// <summary>
        /// DPI hệ thống Windows (thang 100% = 96, 150% = 144, 200% = 192, ...), đọc trong registry
        /// AppliedDPI; không đọc được hoặc giá trị ngoài khoảng 72..480 thì trả về 96.
        /// </summary>
        public static double SystemDpi()
        {
            // A missing key or value, or any failure while reading or converting, falls through to
            // 96.
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop\WindowMetrics"))
                {
                    object v = key?.GetValue("AppliedDPI");
                    if (v != null)
                    {
                        // 144 is accepted, while 500 lies outside 72..480 and gives 96.
                        double dpi = Convert.ToDouble(v, CultureInfo.InvariantCulture);
                        if (dpi >= 72 && dpi <= 480) return dpi;
                    }
                }
            }
            catch { }
            return 96d;
        }

        /// <summary>Excel tính cột theo độ rộng ký tự trong phông mặc định của bộ cài — ước tính điểm/độ rộng ngược lại.</summary>
        public static double MaxDigitPx
        {
            // The digit width in pixels is rounded and at least 1: 96 DPI gives round(7.433) = 7,
            // and 144 DPI gives round(11.15) = 11.
            get { return Math.Max(1, Math.Round(5.574800000000001 * Dpi / 72.0)); } // Calibri 11pt: chữ số rộng ~5.57pt trên 1 đơn vị độ rộng
        }

        /// <summary>
        /// 1.3333 pixels per point at 96 DPI.
        /// </summary>
        private static double PxPerPt { get { return Dpi / 72.0; } }

        // ---------------- lưới toạ độ: độ rộng cột/độ cao hàng quy về đúng pixel cả X lẫn Y ----------------

        public static double ColumnChars(double pt)
        {
            // The width is snapped to whole pixels, divided by the digit width, rounded to 1/256
            // of a character and capped at ExcelTableSizing.MaxColumnWidth. At 96 DPI, 48pt is
            // 64px, 64 / 7 = 9.1428..., stored as 2341/256 = 9.14453125.
            double px = Math.Max(1, Math.Round(pt * PxPerPt));
            return Math.Min(ExcelTableSizing.MaxColumnWidth, Math.Round(px / MaxDigitPx * 256) / 256);
        }

        /// <summary>Điểm thực đọc/đo lại từ Excel — phép ngược ColumnChars.</summary>
        public static double ColumnPt(double chars)
        {
            double maxDigit = MaxDigitPx;
            // Adds truncate(128 / maxDigit) / 256 of a character, multiplies by the digit width
            // and truncates to whole pixels. 9.14453125 with digit width 7 gives truncate((2341 +
            // 18) / 256 × 7) = truncate(64.504) = 64px, which is 48pt again.
            return Math.Truncate(((256d * chars + Math.Truncate(128d / maxDigit)) / 256d) * maxDigit) / PxPerPt;
        }

        public static double RowPt(double pt)
        {
            // Snaps the height to whole pixels, at least one pixel and at most
            // ExcelTableSizing.MaxRowHeight: 10.2pt at 96 DPI is 13.6px, rounded to 14px and
            // returned as 10.5pt.
            return Math.Min(ExcelTableSizing.MaxRowHeight, Math.Max(1d / PxPerPt, Math.Round(pt * PxPerPt) / PxPerPt));
        }

        /// <summary>Mép trên của từng hàng (điểm) theo độ cao Excel thực hiển thị.</summary>
        public static double[] RowTops(TableModel m)
        {
            // t[0] is 0 and t[Rows] is the total height; the extra entry gives the last row a far
            // edge, as Locate expects.
            double[] t = new double[m.Rows + 1];
            for (int r = 0; r < m.Rows; r++) t[r + 1] = t[r] + RowPt(m.RowHeightsPt[r]);
            return t;
        }

        public static double[] ColLefts(TableModel m)
        {
            double[] l = new double[m.Cols + 1];
            // Hidden columns add zero width. Visible widths go through ColumnChars and back
            // through ColumnPt, so each edge sits where the written width puts it.
            for (int c = 0; c < m.Cols; c++)
                l[c + 1] = l[c] + (m.HiddenCols.Contains(c) ? 0 : ColumnPt(ColumnChars(m.ColWidthsPt[c])));
            return l;
        }

        // ---------------- style (XF)

        private sealed class StyleBook
        {
            private readonly List<string> _fonts = new List<string>();          // fontKey -> index
            /// <summary>
            /// The two leading nulls stand for fillIds 0 and 1, which Write always emits as none
            /// and gray125, so custom colours start at index 2.
            /// </summary>
            private readonly List<int?> _fills = new List<int?>() { null, null }; // 0: none, 1: gray125; (rgb hoặc null)→ fillId
            /// <summary>
            /// borderId 0 is the empty mask; each new distinct mask gets the next id.
            /// </summary>
            private readonly List<int> _borders = new List<int>() { 0 };        // bitmask L/R/T/B + 2 đường chéo -> borderId
            private readonly List<string> _numFmts = new List<string>();        // numFmtId = 164 + i
            private readonly List<string> _xfs = new List<string>();            // phần attribute tham chiếu + alignment
            /// <summary>
            /// Maps the text key of font, fill, border, number format and alignment to an xf index,
            /// so equal styles share one entry.
            /// </summary>
            private readonly Dictionary<string, int> _xfIndex = new Dictionary<string, int>();
            /// <summary>
            /// For each xf: the font, fill, border and numFmt ids, plus the first style object seen
            /// for that key, which Write reads for alignment.
            /// </summary>
            private readonly List<Tuple<int, int, int, int, CellStyle>> _xfData = new List<Tuple<int, int, int, int, CellStyle>>();

            public StyleBook()
            {
                // Font 0 is the default font and xf 0 the plain style, so a null style with no
                // borders maps to index 0.
                _fonts.Add(FontKey(DefaultFont, DefaultSize, false, false));
                Xf(null, 0); // xf0 = Normal
            }

            private static string FontKey(string name, double size, bool b, bool i)
            {
                // The key holds the name, the size with at most one decimal, bold and italic, and
                // Write splits it back on '|'. Sizes 10.5 and 10.51 share a key because both
                // format as 10.5.
                return name + "|" + size.ToString("0.#", CultureInfo.InvariantCulture) + "|" + (b ? 1 : 0) + "|" + (i ? 1 : 0);
            }

            private static int IndexOf<T>(List<T> list, T v)
            {
                // Returns the existing index, or appends the value and returns its new index.
                int i = list.IndexOf(v);
                if (i < 0) { list.Add(v); i = list.Count - 1; }
                return i;
            }

            public int Xf(CellStyle st, int borderMask)
            {
                int f = 0, fill = 0, nf = 0;
                if (st != null)
                {
                    // An empty font name or a non-positive size falls back to the defaults.
                    f = IndexOf(_fonts, FontKey(string.IsNullOrEmpty(st.FontName) ? DefaultFont : st.FontName,
                        st.SizePt > 0 ? st.SizePt : DefaultSize, st.Bold, st.Italic));
                    if (st.FillRgb != null)
                    {
                        int i = -1;
                        // The search starts at 2, so the reserved placeholders are never matched.
                        for (int k = 2; k < _fills.Count; k++) if (_fills[k] == st.FillRgb) { i = k; break; }
                        if (i < 0) { _fills.Add(st.FillRgb); i = _fills.Count - 1; }
                        fill = i;
                    }
                    // Custom number formats get ids from 164 upward in order of first use; 0 stays
                    // General.
                    if (!string.IsNullOrEmpty(st.NumberFormat)) nf = 164 + IndexOf(_numFmts, st.NumberFormat);
                }
                int b = IndexOf(_borders, borderMask);
                // Alignment fields enter the key only for a non-null style, so null and an
                // all-default style give different xfs, the latter with an alignment element.
                string key = f + "|" + fill + "|" + b + "|" + nf + "|" + (st == null ? "" : st.HAlign + "|" + st.VAlign + "|" + st.Wrap + "|" + st.Rotate);
                int idx;
                if (_xfIndex.TryGetValue(key, out idx)) return idx;
                // New indexes follow insertion order, the order Write lists cellXfs in.
                idx = _xfData.Count;
                _xfIndex[key] = idx;
                _xfData.Add(Tuple.Create(f, fill, b, nf, st));
                return idx;
            }

            public void Write(XmlWriter w)
            {
                // Sections follow the order the styleSheet schema requires: numFmts, fonts, fills,
                // borders, cellStyleXfs, cellXfs, cellStyles.
                w.WriteStartElement("styleSheet", NsMain);

                if (_numFmts.Count > 0)
                {
                    w.WriteStartElement("numFmts", NsMain);
                    w.WriteAttributeString("count", _numFmts.Count.ToString(CultureInfo.InvariantCulture));
                    for (int i = 0; i < _numFmts.Count; i++)
                    {
                        w.WriteStartElement("numFmt", NsMain);
                        w.WriteAttributeString("numFmtId", (164 + i).ToString(CultureInfo.InvariantCulture));
                        w.WriteAttributeString("formatCode", _numFmts[i]);
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }

                w.WriteStartElement("fonts", NsMain);
                w.WriteAttributeString("count", _fonts.Count.ToString(CultureInfo.InvariantCulture));
                foreach (string key in _fonts)
                {
                    // The key is split back into name, size, bold and italic; b and i are written
                    // before sz and name.
                    string[] p = key.Split('|');
                    w.WriteStartElement("font", NsMain);
                    if (p[2] == "1") { w.WriteStartElement("b", NsMain); w.WriteEndElement(); }
                    if (p[3] == "1") { w.WriteStartElement("i", NsMain); w.WriteEndElement(); }
                    Val(w, "sz", p[1]);
                    Val(w, "name", p[0]);
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                w.WriteStartElement("fills", NsMain);
                w.WriteAttributeString("count", _fills.Count.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < _fills.Count; i++)
                {
                    w.WriteStartElement("fill", NsMain);
                    w.WriteStartElement("patternFill", NsMain);
                    // Fills 0 and 1 are the none and gray125 patterns. Later entries are solid
                    // fills whose colour gets an opaque FF alpha prefix, so 0x336699 becomes
                    // FF336699.
                    if (i == 0) w.WriteAttributeString("patternType", "none");
                    else if (i == 1) w.WriteAttributeString("patternType", "gray125");
                    else
                    {
                        w.WriteAttributeString("patternType", "solid");
                        w.WriteStartElement("fgColor", NsMain);
                        w.WriteAttributeString("rgb", "FF" + (_fills[i].Value & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture));
                        w.WriteEndElement();
                        w.WriteStartElement("bgColor", NsMain);
                        w.WriteAttributeString("indexed", "64");
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                w.WriteStartElement("borders", NsMain);
                w.WriteAttributeString("count", _borders.Count.ToString(CultureInfo.InvariantCulture));
                foreach (int mask in _borders)
                {
                    w.WriteStartElement("border", NsMain);
                    // Diagonal bits set the direction attributes. The left, right, top, bottom and
                    // diagonal elements are always present, empty when off.
                    if ((mask & TableModel.EdgeDiagUp) != 0) w.WriteAttributeString("diagonalUp", "1");   // "/"
                    if ((mask & TableModel.EdgeDiagDown) != 0) w.WriteAttributeString("diagonalDown", "1"); // "\"
                    BorderEdge(w, "left", (mask & TableModel.EdgeLeft) != 0);
                    BorderEdge(w, "right", (mask & TableModel.EdgeRight) != 0);
                    BorderEdge(w, "top", (mask & TableModel.EdgeTop) != 0);
                    BorderEdge(w, "bottom", (mask & TableModel.EdgeBottom) != 0);
                    BorderEdge(w, "diagonal", (mask & 48) != 0);
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                w.WriteStartElement("cellStyleXfs", NsMain);
                w.WriteAttributeString("count", "1");
                w.WriteStartElement("xf", NsMain);
                // A single base xf with all ids 0, which every cellXfs entry points to through
                // xfId 0.
                foreach (string a in new[] { "numFmtId", "fontId", "fillId", "borderId" }) w.WriteAttributeString(a, "0");
                w.WriteEndElement();
                w.WriteEndElement();

                w.WriteStartElement("cellXfs", NsMain);
                w.WriteAttributeString("count", _xfData.Count.ToString(CultureInfo.InvariantCulture));
                foreach (Tuple<int, int, int, int, CellStyle> x in _xfData)
                {
                    w.WriteStartElement("xf", NsMain);
                    w.WriteAttributeString("numFmtId", x.Item4.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("fontId", x.Item1.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("fillId", x.Item2.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("borderId", x.Item3.ToString(CultureInfo.InvariantCulture));
                    w.WriteAttributeString("xfId", "0");
                    // Apply flags are set only for non-zero ids, so an all-zero xf carries none.
                    if (x.Item4 != 0) w.WriteAttributeString("applyNumberFormat", "1");
                    if (x.Item1 != 0) w.WriteAttributeString("applyFont", "1");
                    if (x.Item2 != 0) w.WriteAttributeString("applyFill", "1");
                    if (x.Item3 != 0) w.WriteAttributeString("applyBorder", "1");
                    CellStyle st = x.Item5;
                    if (st != null)
                    {
                        w.WriteAttributeString("applyAlignment", "1");
                        w.WriteStartElement("alignment", NsMain);
                        if (st.HAlign != CellHAlign.General) w.WriteAttributeString("horizontal", st.HAlign.ToString().ToLowerInvariant());
                        // vertical is written for every non-null style, even at its default, while
                        // horizontal is omitted for General.
                        w.WriteAttributeString("vertical", st.VAlign == CellVAlign.Center ? "center" : st.VAlign.ToString().ToLowerInvariant());
                        if (st.Wrap) w.WriteAttributeString("wrapText", "1");
                        if (st.Rotate != 0) // -90..90 — góc dương giữ nguyên, góc âm ghi thành 90 - góc
                        {
                            // The angle is clamped to -90..90 first: -30 becomes 120, -120 becomes
                            // -90 and then 180, and 45 stays 45.
                            int rot = Math.Max(-90, Math.Min(90, st.Rotate));
                            w.WriteAttributeString("textRotation", (rot > 0 ? rot : 90 - rot).ToString(CultureInfo.InvariantCulture));
                        }
                        w.WriteEndElement();
                    }
                    w.WriteEndElement();
                }
                w.WriteEndElement();

                w.WriteStartElement("cellStyles", NsMain);
                w.WriteAttributeString("count", "1");
                w.WriteStartElement("cellStyle", NsMain);
                // The single Normal cell style, tied to the base xf 0.
                w.WriteAttributeString("name", "Normal");
                w.WriteAttributeString("xfId", "0");
                w.WriteAttributeString("builtinId", "0");
                w.WriteEndElement();
                w.WriteEndElement();

                w.WriteEndElement();
            }

            private static void BorderEdge(XmlWriter w, string name, bool on)
            {
                w.WriteStartElement(name, NsMain);
                // A set side is a thin line with indexed colour 64; an unset side is an empty
                // element.
                if (on)
                {
                    w.WriteAttributeString("style", "thin");
                    w.WriteStartElement("color", NsMain);
                    w.WriteAttributeString("indexed", "64");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }

            private static void Val(XmlWriter w, string name, string val)
            {
                // Writes an element whose only attribute is val, used here for the font size and
                // name.
                w.WriteStartElement(name, NsMain);
                w.WriteAttributeString("val", val);
                w.WriteEndElement();
            }
        }
    }
}
