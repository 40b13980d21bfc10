using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace MIVELIA.ExcelTable
{
    /// <summary>
    /// Đọc giá trị ô của tệp .xlsx: chuỗi dùng chung, chuỗi nội tuyến, số, logic và giá trị
    /// đã lưu của ô công thức. Gói được nạp bằng XlsxPatcher (đọc hết vào bộ nhớ, không giữ tệp).
    /// </summary>
    public sealed class XlsxReader : IDisposable
    {
        private static readonly XNamespace M = XlsxPatcher.M;

        private readonly XlsxPatcher _pkg;
        private List<string> _shared;

        public XlsxReader(string path)
        {
            _pkg = new XlsxPatcher(path);
        }

        public IList<string> Sheets { get { return _pkg.Sheets; } }

        public bool HasSheet(string name)
        {
            return _pkg.HasSheet(name);
        }

        public void Dispose() { }

        /// <summary>
        /// Đọc tối đa rows × cols ô bắt đầu từ (firstRow, firstCol), đếm từ 1; ô [0, 0] của kết
        /// quả là ô (firstRow, firstCol). Kết quả chỉ rộng tới ô có giá trị cuối cùng.
        /// Không có sheet thì trả null.
        /// </summary>
        public XlSheet Read(string sheet, int firstRow, int firstCol, int rows, int cols)
        {
            var doc = _pkg.SheetDoc(sheet);
            if (doc == null) return null;
            var found = new List<XlCell>();
            int nr = 0, nc = 0, r = 0;
            foreach (var row in doc.Root.Elements(M + "sheetData").Elements(M + "row"))
            {
                // Thiếu r thì hàng/ô nối tiếp hàng/ô trước.
                r = (int?)row.Attribute("r") ?? r + 1;
                int c = 0;
                foreach (var x in row.Elements(M + "c"))
                {
                    int rr, cc;
                    c = XlsxPatcher.Ref((string)x.Attribute("r") ?? "", out rr, out cc) ? cc : c + 1;
                    if (r < firstRow || c < firstCol || r - firstRow >= rows || c - firstCol >= cols) continue;
                    XlCell cell = Cell(x);
                    if (cell == null) continue;
                    cell.Row = r - firstRow;
                    cell.Col = c - firstCol;
                    found.Add(cell);
                    nr = Math.Max(nr, cell.Row + 1);
                    nc = Math.Max(nc, cell.Col + 1);
                }
            }
            var s = new XlSheet { Name = sheet, Rows = nr, Cols = nc, Cells = new XlCell[nr, nc] };
            foreach (var cell in found) s.Cells[cell.Row, cell.Col] = cell;
            return s;
        }

        /// <summary>Ô không có giá trị thì null.</summary>
        private XlCell Cell(XElement x)
        {
            string t = (string)x.Attribute("t"), v = (string)x.Element(M + "v");
            if (t == "inlineStr") return new XlCell { Type = XlType.String, Raw = string.Concat(x.Elements(M + "is").Select(Text)) };
            if (v == null) return null;
            var cell = new XlCell { Raw = v };
            double d;
            switch (t)
            {
                case "s": cell.Type = XlType.String; cell.Raw = Shared()[int.Parse(v, CultureInfo.InvariantCulture)]; break;
                case "str": cell.Type = XlType.String; break;
                case "e": cell.Type = XlType.Error; break;
                case "b": cell.Type = XlType.Boolean; cell.Number = v == "1" ? 1 : 0; break;
                default:
                    if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return null;
                    cell.Type = XlType.Number; cell.Number = d; break;
            }
            return cell;
        }

        private List<string> Shared()
        {
            if (_shared != null) return _shared;
            var doc = _pkg.Doc("xl/sharedStrings.xml");
            return _shared = doc == null ? new List<string>() : doc.Root.Elements(M + "si").Select(Text).ToList();
        }

        /// <summary>Nối các đoạn chữ (kể cả rich text), bỏ phần phiên âm rPh.</summary>
        private static string Text(XElement e)
        {
            return string.Concat(e.Descendants(M + "t").Where(t => t.Parent.Name != M + "rPh").Select(t => t.Value));
        }
    }
}
