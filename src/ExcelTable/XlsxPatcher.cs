/*
 * Edits cell values inside an .xlsx package and leaves every other part as it was loaded. The
 * constructor copies each ZIP entry into memory and maps sheet names to worksheet part paths
 * through workbook.xml and its relationships. Doc parses a part on first use and caches it. Save
 * writes each cached document as re-serialized XML and every other entry as its original bytes, in
 * the original entry order. SetNumber, SetText and Clear all go through Cell, which finds or
 * creates the row and cell in ascending order, strips the old value and any removable formula, and
 * widens the sheet dimension. Nothing reaches disk until Save, which also forces a full
 * recalculation on open and drops the calculation chain once a formula has been removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace MIVELIA.ExcelTable
{
    /// <summary>
    /// Ghi trực tiếp vào tệp .xlsx của MS Excel bằng OpenXML, KHÔNG đụng đến bất kỳ bảng
    /// tính Excel nào đang mở.
    ///
    /// Cách làm bảo toàn tối đa định dạng: nạp nguyên byte mọi phần (ZIP entry) của tệp,
    /// phân tích phần XML của từng sheet bằng DOM, CHỈ thay <c>&lt;v&gt;</c>/<c>&lt;is&gt;</c>/
    /// thuộc tính <c>t</c> của các ô được yêu cầu. Định dạng số, font, màu, viền, nền, trang
    /// in, bình luận, công thức ngoài vùng ghi, v.v. đều được giữ nguyên như bản gốc.
    /// </summary>
    public sealed class XlsxPatcher
    {
        /// <summary>
        /// SpreadsheetML main namespace; internal so other classes in the assembly can query the
        /// sheet documents returned by SheetDoc.
        /// </summary>
        internal static readonly XNamespace M =
            "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        /// <summary>
        /// Namespace of the r:id attribute on each workbook sheet element, which points into the
        /// workbook relationships.
        /// </summary>
        private static readonly XNamespace R =
            "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        /// <summary>
        /// Namespace of the Relationship elements in .rels parts.
        /// </summary>
        private static readonly XNamespace PR =
            "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Namespace of the Override elements in [Content_Types].xml.
        /// </summary>
        private static readonly XNamespace CT =
            "http://schemas.openxmlformats.org/package/2006/content-types";

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Package path of the calculation chain part, removed on Save once any formula cell has
        /// been overwritten.
        /// </summary>
        private const string CalcChain = "xl/calcChain.xml";

        private readonly string _path;
        /// <summary>
        /// Entry names in their original ZIP order, so Save recreates the package with the same
        /// layout.
        /// </summary>
        private readonly List<string> _order = new List<string>();
        /// <summary>
        /// Raw bytes of every entry, keyed case-insensitively; removing a key here is what makes
        /// Save skip that entry.
        /// </summary>
        private readonly Dictionary<string, byte[]> _raw =
            new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Parsed parts; any part present here is re-serialized on Save instead of copied as bytes,
        /// even if it was only read.
        /// </summary>
        private readonly Dictionary<string, XDocument> _docs =
            new Dictionary<string, XDocument>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sheet name to part path such as xl/worksheets/sheet1.xml, resolved in the constructor.
        /// </summary>
        private readonly Dictionary<string, string> _sheetPath =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Sheet names in workbook order; the first one is used when a caller passes an empty sheet
        /// name.
        /// </summary>
        private readonly List<string> _sheetOrder = new List<string>();
        /// <summary>
        /// Set by Cell when a formula is removed, because the calculation chain would then list a
        /// cell that has no formula.
        /// </summary>
        private bool _dropCalcChain;

        /// <summary>
        /// Counts SetNumber, SetText and Clear calls that changed a cell; a NaN number counts once,
        /// through Clear.
        /// </summary>
        public int Changed { get; private set; }

        public XlsxPatcher(string path)
        {
            _path = path;
            byte[] bytes;
            // ReadWrite and Delete sharing lets the file be read while another process still has
            // it open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                bytes = ms.ToArray();
            }

            using (var za = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
            {
                foreach (var e in za.Entries)
                {
                    using (var s = e.Open())
                    using (var m = new MemoryStream())
                    {
                        s.CopyTo(m);
                        // Every entry is held fully in memory; XML parts are parsed later, only
                        // when Doc asks for them.
                        _raw[e.FullName] = m.ToArray();
                    }
                    _order.Add(e.FullName);
                }
            }

            var wb = Doc("xl/workbook.xml");
            var rels = Doc("xl/_rels/workbook.xml.rels");
            if (wb == null || rels == null)
                throw new InvalidDataException("Không phải tệp .xlsx hợp lệ: " + path);

            // ToDictionary throws if two relationships share an Id.
            var map = rels.Root.Elements(PR + "Relationship")
                               .ToDictionary(x => (string)x.Attribute("Id"), x => (string)x.Attribute("Target"));
            foreach (var s in wb.Root.Element(M + "sheets").Elements(M + "sheet"))
            {
                string target;
                // Sheets whose r:id has no relationship are left out of both the name map and the
                // order.
                if (!map.TryGetValue((string)s.Attribute(R + "id"), out target)) continue;
                // Targets starting with a slash are package-absolute; others are relative to xl/,
                // so "worksheets/sheet2.xml" becomes "xl/worksheets/sheet2.xml".
                target = target.StartsWith("/")
                    ? target.TrimStart('/') : "xl/" + target;
                var name = (string)s.Attribute("name");
                _sheetPath[name] = target;
                _sheetOrder.Add(name);
            }
        }

        public IList<string> Sheets { get { return _sheetOrder; } }

        public bool HasSheet(string name)
        {
            return !string.IsNullOrEmpty(name) && _sheetPath.ContainsKey(name);
        }

        /// <summary>Phần XML của sheet (cho XlsxReader); không có sheet thì null.</summary>
        internal XDocument SheetDoc(string name)
        {
            return HasSheet(name) ? Doc(_sheetPath[name]) : null;
        }

        public void SetNumber(string sheet, int row, int col, double value)
        {
            // NaN and infinities cannot be stored as a number value, so the cell is emptied
            // instead.
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                Clear(sheet, row, col);
                return;
            }
            var c = Cell(sheet, row, col);
            c.SetAttributeValue("t", null);                  // số là kiểu mặc định
            // Cell has already removed any old value and formula, so the new v element is the
            // first child.
            c.AddFirst(new XElement(M + "v",
                value.ToString("R", Inv)));                  // lưu giá trị thực, không làm tròn thêm
            Changed++;
        }

        public void SetText(string sheet, int row, int col, string text)
        {
            // An empty string is stored as an empty cell, not as an empty inline string.
            if (string.IsNullOrEmpty(text))
            {
                Clear(sheet, row, col);
                return;
            }
            var c = Cell(sheet, row, col);
            c.SetAttributeValue("t", "inlineStr");
            // Clean drops control characters below 0x20 other than tab, LF and CR, because XML 1.0
            // cannot hold them.
            var t = new XElement(M + "t", Clean(text));
            // xml:space="preserve" keeps leading or trailing spaces and line breaks from being
            // dropped when the text is read back.
            if (text.Trim() != text || text.Contains("\n"))
                t.Add(new XAttribute(XNamespace.Xml + "space", "preserve"));
            c.AddFirst(new XElement(M + "is", t));
            Changed++;
        }

        public void SetValue(string sheet, int row, int col, object value)
        {
            if (value == null) { Clear(sheet, row, col); return; }
            // Only these boxed numeric types are written as numbers; anything else, such as bool,
            // byte or DateTime, becomes text through invariant-culture conversion.
            if (value is double || value is float || value is int || value is long ||
                value is decimal || value is short)
                SetNumber(sheet, row, col, Convert.ToDouble(value, Inv));
            else
                SetText(sheet, row, col, Convert.ToString(value, Inv));
        }

        public void Clear(string sheet, int row, int col)
        {
            // Cell has already removed the formula, v and is children; dropping t finishes
            // emptying the cell, while its style attribute s stays.
            var c = Cell(sheet, row, col);
            c.SetAttributeValue("t", null);
            Changed++;
        }

        public void Save()
        {
            Save(_path);
        }

        public void Save(string path)
        {
            // Buộc Excel tính lại mọi công thức khi mở tệp.
            SetFullCalcOnLoad(Doc("xl/workbook.xml"));
            // The flag can be set while the package has no calcChain part, so the part's presence
            // is checked too.
            if (_dropCalcChain && _raw.ContainsKey(CalcChain))
                DropCalcChain();

            byte[] outBytes;
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true because the ZIP central directory is written only when the
                // archive is disposed, and the stream must stay readable for ToArray afterwards.
                using (var za = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    foreach (var name in _order)
                    {
                        if (!_raw.ContainsKey(name)) continue;   // đã bỏ (vd calcChain)
                        var e = za.CreateEntry(name, CompressionLevel.Optimal);
                        using (var s = e.Open())
                        {
                            XDocument d;
                            if (_docs.TryGetValue(name, out d)) WriteXml(d, s);
                            else { var b = _raw[name]; s.Write(b, 0, b.Length); }
                        }
                    }
                }
                outBytes = ms.ToArray();
            }
            // Ghi đè tệp với FileShare.None.
            using (var fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                // OpenOrCreate does not truncate, so the old length is cut first; otherwise a
                // shorter package would keep stale trailing bytes.
                fs.SetLength(0);
                fs.Write(outBytes, 0, outBytes.Length);
            }
        }

        // ---------------- khác ----------------------------------------------------

        /// <summary>
        /// Định vị "Sheet1!A1:D10" (có/không $, dấu nháy đơn nếu có khoảng trắng).
        /// </summary>
        public static bool TryParseRange(string address, out string sheet,
            out int r1, out int c1, out int r2, out int c2)
        {
            // Ref reports the number part first, so x is the row and y the column; "$B$2:$A$5"
            // gives rows 2..5 and columns 1..2 after the min/max swap. Three or more colon parts,
            // or a mix of column-only and full references, return false.
            sheet = "";
            r1 = c1 = r2 = c2 = 0;
            if (string.IsNullOrWhiteSpace(address)) return false;

            var a = address.Trim();
            int bang = a.LastIndexOf('!');
            if (bang >= 0)
            {
                sheet = a.Substring(0, bang).Trim();
                // A quoted name such as "'Q1 ''25'!A1" loses its outer quotes and has doubled
                // quotes undone, giving "Q1 '25".
                if (sheet.Length >= 2 && sheet[0] == '\'' && sheet[sheet.Length - 1] == '\'')
                    sheet = sheet.Substring(1, sheet.Length - 2).Replace("''", "'");
                a = a.Substring(bang + 1);
            }
            a = a.Replace("$", "").Trim();

            var parts = a.Split(':');
            if (parts.Length < 1 || parts.Length > 2) return false;
            int x1, y1, x2, y2;
            if (!Ref(parts[0], out x1, out y1)) return false;
            if (parts.Length == 2)
            {
                if (!Ref(parts[1], out x2, out y2)) return false;
            }
            else { x2 = x1; y2 = y1; }

            // Chỉ có cột ("A:A") -> hàng 1..1048576
            if (x1 == 0 && x2 == 0) { x1 = 1; x2 = 1048576; }
            if (x1 == 0 || x2 == 0 || y1 == 0 || y2 == 0) return false;

            r1 = Math.Min(x1, x2); r2 = Math.Max(x1, x2);
            c1 = Math.Min(y1, y2); c2 = Math.Max(y1, y2);
            return true;
        }

        /// <summary>
        /// Parses an A1-style reference into 1-based row and column, allowing one to three letters;
        /// "AB12" gives column 1*26+2 = 28 and row 12. A letters-only input returns true with row
        /// 0, which callers treat as "column only".
        /// </summary>
        internal static bool Ref(string s, out int row, out int col)
        {
            row = col = 0;
            s = s.Trim();
            int i = 0;
            while (i < s.Length && char.IsLetter(s[i])) i++;
            if (i == 0 || i > 3) return false;
            string letters = s.Substring(0, i).ToUpperInvariant();
            for (int k = 0; k < letters.Length; k++)
            {
                char ch = letters[k];
                // char.IsLetter also accepts non-ASCII letters, so anything outside A–Z is
                // rejected here after upper-casing.
                if (ch < 'A' || ch > 'Z') return false;
                col = col * 26 + (ch - 'A' + 1);
            }
            if (i == s.Length) return true;                  // chỉ có cột
            // NumberStyles.None rejects signs and spaces, so "A-1" or "A 1" fail, and row 0 is
            // rejected explicitly.
            return int.TryParse(s.Substring(i), NumberStyles.None, Inv, out row) && row >= 1;
        }

        /// <summary>Chỉ số cột (1..) thành tên cột Excel.</summary>
        public static string ColName(int col)
        {
            // Bijective base 26 with no zero digit: 28 gives (27 % 26) = 1 → 'B', then c = 1 gives
            // 'A', so "AB"; 0 or a negative value gives an empty string.
            var sb = new StringBuilder();
            for (int c = col; c > 0; )
            {
                int m = (c - 1) % 26;
                sb.Insert(0, (char)('A' + m));
                c = (c - 1) / 26;
            }
            return sb.ToString();
        }

        // ---------------- nội bộ ---------------------------------------------------

        internal XDocument Doc(string name)
        {
            // Parts are parsed once with whitespace preserved, and later calls return the same
            // instance, so edits made through one caller are seen by every caller and by Save. A
            // missing part returns null.
            XDocument d;
            if (_docs.TryGetValue(name, out d)) return d;
            byte[] b;
            if (!_raw.TryGetValue(name, out b)) return null;
            using (var ms = new MemoryStream(b))
                d = XDocument.Load(ms, LoadOptions.PreserveWhitespace);
            _docs[name] = d;
            return d;
        }

        private XElement Cell(string sheet, int row, int col)
        {
            // Rows and columns are 1-based.
            if (row < 1 || col < 1)
                throw new ArgumentOutOfRangeException("row", "Hàng/cột tính từ 1");
            if (string.IsNullOrEmpty(sheet))
                sheet = _sheetOrder.FirstOrDefault();
            string part;
            if (sheet == null || !_sheetPath.TryGetValue(sheet, out part))
                throw new ArgumentException("Không có sheet: " + sheet);

            var doc = Doc(part);
            var data = doc.Root.Element(M + "sheetData");
            if (data == null)
                doc.Root.Add(data = new XElement(M + "sheetData"));

            // tìm/tạo hàng, giữ thứ tự tăng dần
            XElement r = null, prevRow = null;
            // Rows are expected in ascending r order; the scan stops at the first larger index, so
            // prevRow ends as the last smaller row and the new row is inserted after it to keep
            // the order. A row without r counts as 0.
            foreach (var x in data.Elements(M + "row"))
            {
                int idx = (int?)x.Attribute("r") ?? 0;
                if (idx == row) { r = x; break; }
                if (idx > row) break;
                prevRow = x;
            }
            if (r == null)
            {
                r = new XElement(M + "row", new XAttribute("r", row));
                if (prevRow != null) prevRow.AddAfterSelf(r);
                else data.AddFirst(r);
            }

            // Bỏ thuộc tính spans vì có thể không còn đúng sau khi thêm ô.
            r.SetAttributeValue("spans", null);

            string addr = ColName(col) + row.ToString(Inv);
            XElement x0 = null, prevCell = null;
            // Cells are located by the column parsed from their r attribute; cells without a
            // parseable r are skipped, so they are never matched or used as an insertion point.
            foreach (var x in r.Elements(M + "c"))
            {
                int rr, cc;
                if (!Ref((string)x.Attribute("r") ?? "", out rr, out cc)) continue;
                if (cc == col) { x0 = x; break; }
                if (cc > col) break;
                prevCell = x;
            }
            if (x0 == null)
            {
                x0 = new XElement(M + "c", new XAttribute("r", addr));
                // ô mới kế thừa định dạng của hàng nếu hàng có định dạng tùy chỉnh
                string dataStyle = (string)r.Attribute("s");
                // The row style is copied only when customFormat is "1", the case in which Excel
                // applies the row format to cells in that row.
                if (dataStyle != null && (string)r.Attribute("customFormat") == "1")
                    x0.SetAttributeValue("s", dataStyle);
                if (prevCell != null) prevCell.AddAfterSelf(x0);
                else r.AddFirst(x0);
            }

            var f = x0.Element(M + "f");
            if (f != null)
            {
                // Ghi đè ô có công thức thì bỏ công thức; riêng gốc của công thức dùng
                // chung thì không được ghi đè.
                if ((string)f.Attribute("t") == "shared" && f.Attribute("ref") != null)
                    throw new InvalidOperationException(
                        "Ô " + sheet + "!" + addr + " là gốc của công thức dùng chung – "
                        + "không ghi đè được.");
                f.Remove();
                _dropCalcChain = true;
            }
            // The t attribute is left for the caller to set, since the caller knows the value
            // type.
            x0.Elements(M + "v").Remove();
            x0.Elements(M + "is").Remove();

            Expand(doc, row, col);
            return x0;
        }

        /// <summary>Nới vùng dimension nếu ô ghi nằm ngoài vùng đó.</summary>
        private static void Expand(XDocument doc, int row, int col)
        {
            // Sheets without a dimension element are left alone, as is a ref that TryParseRange
            // cannot read.
            var dim = doc.Root.Element(M + "dimension");
            if (dim == null) return;
            string sheet; int r1, c1, r2, c2;
            if (!TryParseRange((string)dim.Attribute("ref"), out sheet, out r1, out c1, out r2, out c2))
                return;
            // Example: dimension "A1" (rows 1..1, columns 1..1) and a write to row 5, column 3
            // give "A1:C5".
            int nr1 = Math.Min(r1, row), nc1 = Math.Min(c1, col);
            int nr2 = Math.Max(r2, row), nc2 = Math.Max(c2, col);
            if (nr1 == r1 && nc1 == c1 && nr2 == r2 && nc2 == c2) return;
            dim.SetAttributeValue("ref",
                ColName(nc1) + nr1.ToString(Inv) + ":" + ColName(nc2) + nr2.ToString(Inv));
        }

        private static void SetFullCalcOnLoad(XDocument wb)
        {
            // fullCalcOnLoad makes Excel recalculate on open, so formulas depending on the new
            // values are not shown with stale cached results.
            var calc = wb.Root.Element(M + "calcPr");
            if (calc == null)
            {
                calc = new XElement(M + "calcPr");
                // A new calcPr goes after the first of these elements found, scanning from the one
                // latest in the schema, so the workbook keeps the element order its schema
                // requires.
                var after = new[] { "definedNames", "externalReferences", "functionGroups", "sheets" }
                    .Select(n => wb.Root.Element(M + n)).FirstOrDefault(x => x != null);
                if (after != null) after.AddAfterSelf(calc);
                else wb.Root.Add(calc);
            }
            calc.SetAttributeValue("fullCalcOnLoad", "1");
        }

        private void DropCalcChain()
        {
            // Dropping the part alone would leave the relationship and content-type override
            // pointing at a missing part, so both are removed as well.
            _raw.Remove(CalcChain);
            _docs.Remove(CalcChain);
            var rels = Doc("xl/_rels/workbook.xml.rels");
            rels.Root.Elements(PR + "Relationship")
                     .Where(x => ((string)x.Attribute("Target") ?? "")
                         .EndsWith("calcChain.xml", StringComparison.OrdinalIgnoreCase))
                     .Remove();
            var ct = Doc("[Content_Types].xml");
            if (ct == null) return;
            ct.Root.Elements(CT + "Override")
                   .Where(x => ((string)x.Attribute("PartName") ?? "")
                       .EndsWith("/calcChain.xml", StringComparison.OrdinalIgnoreCase))
                   .Remove();
        }

        private static void WriteXml(XDocument d, Stream s)
        {
            // UTF-8 without a byte order mark and without indentation, so whitespace loaded with
            // PreserveWhitespace is written back unchanged.
            var set = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = false,
                OmitXmlDeclaration = false,
            };
            using (var w = XmlWriter.Create(s, set)) d.Save(w);
        }

        private static string Clean(string s)
        {
            // Keeps tab, LF, CR and every character from 0x20 up.
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
                if (c == '\t' || c == '\n' || c == '\r' || c >= 0x20) sb.Append(c);
            return sb.ToString();
        }
    }
}
