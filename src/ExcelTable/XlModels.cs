/*
 * Plain data holders that describe a spreadsheet: named tables with header and totals rows, border
 * and cell styles, runs of rich text, cells, and a sheet grid. XlSheet keeps two parallel arrays.
 * Cells holds what is stored at each position, and Owner points every position of a merged area at
 * its anchor cell. Value and IsCovered read through those arrays, and AllCells walks the stored
 * cells.
 */
using System.Collections.Generic;

namespace MIVELIA.ExcelTable
{
    public sealed class XlTableInfo
    {
        public string Name = "";
        public string DisplayName = "";
        public string Sheet = "";

        // R1/R2 la tong pham vi ke ca hang tieu de va hang tong.
        public int R1, C1, R2, C2;

        public int HeaderRows = 1;
        public int TotalsRows;
        public readonly List<string> Columns = new List<string>();

        /// <summary>
        /// The data rows are the range with header and totals rows removed. With R1=3, R2=10, one
        /// header row and one totals row, they run from 4 to 9.
        /// </summary>
        public int DataR1 { get { return R1 + HeaderRows; } }
        public int DataR2 { get { return R2 - TotalsRows; } }

        public override string ToString()
        {
            return DisplayName + " (" + Sheet + "!" + R1 + ":" + R2 + ")";
        }
    }
    public sealed class XlBorder
    {
        public string LineStyle = "Continuous";
        public int Weight = 1;
        public int? Rgb;         // 0xRRGGBB, null la tu dong

        public bool IsDouble { get { return LineStyle == "Double"; } }
        /// <summary>
        /// Any style name containing "Dash" or "Dot" counts as dashed, a null name does not, and
        /// "Double" is not dashed.
        /// </summary>
        public bool IsDashed { get { return LineStyle != null && (LineStyle.Contains("Dash") || LineStyle.Contains("Dot")); } }
        public XlBorder Clone() { return (XlBorder)MemberwiseClone(); }
    }

    public sealed class XlStyle
    {
        public string Id;
        public bool Bold, Italic, Strike;
        public string Underline, VertAlign;
        public string FontName = "Arial";
        public double Size = 11;
        public int? FontRgb, FillRgb;
        public XlHAlign HAlign;
        public XlVAlign VAlign;
        public bool Wrap, VerticalText, Shrink;
        public int Rotate, Indent;
        // null nghia la muc Automatic / General.
        public string NumberFormat;
        public XlBorder Top, Bottom, Left, Right;

        /// <summary>
        /// The four borders are copied too, so changing a border on the copy leaves the source
        /// style unchanged.
        /// </summary>
        public XlStyle Clone()
        {
            XlStyle s = (XlStyle)MemberwiseClone();
            s.Top = Top == null ? null : Top.Clone();
            s.Bottom = Bottom == null ? null : Bottom.Clone();
            s.Left = Left == null ? null : Left.Clone();
            s.Right = Right == null ? null : Right.Clone();
            return s;
        }
    }

    public sealed class XlRun
    {
        public string Text = "";
        public bool Bold, Italic, Underline, Strike, Sup, Sub;
        public int? Rgb;
        public string Face;
        public double? Size;
    }

    public sealed class XlCell
    {
        public int Row, Col;
        public XlType Type;
        public double Number;
        public string Formula;
        public List<XlRun> Runs;
        public XlStyle Style;
        public string Raw = "";
        public string Display;
        public string HRef;
        public int MergeAcross, MergeDown;   // 0 khi khong gop

        /// <summary>
        /// A cell of Empty type that still has a formula does not count as empty.
        /// </summary>
        public bool IsEmpty { get { return Type == XlType.Empty && string.IsNullOrEmpty(Formula); } }
        /// <summary>
        /// Display text is preferred, then Raw, then an empty string.
        /// </summary>
        public string Text { get { return Display != null ? Display : (Raw ?? ""); } }
    }

    public sealed class XlSheet
    {
        public string Name = "";
        public int Rows, Cols;
        public double[] ColWidthsPt, RowHeightsPt;
        public bool[] RowHidden, ColHidden;
        public XlCell[,] Cells;
        public XlCell[,] Owner;     // moi o tro toi o goc cua vung gop chua no
        public XlStyle DefaultStyle = new XlStyle { Id = "Default" };
        public readonly Dictionary<string, XlStyle> Styles = new Dictionary<string, XlStyle>();

        /// <summary>
        /// Returns null both outside the grid and for a slot with no cell.
        /// </summary>
        public XlCell Get(int r, int c)
        {
            return r < 0 || c < 0 || r >= Rows || c >= Cols ? null : Cells[r, c];
        }

        /// <summary>Gia tri da luu cua o, de doc ket qua cong thuc.</summary>
        public object Value(int r, int c)
        {
            XlCell cell = Get(r, c);
            if (cell == null) return null;
            switch (cell.Type)
            {
                // Numbers, dates and booleans all come back as the stored double, and strings and
                // errors as Raw. Every other type gives null.
                case XlType.Number: case XlType.DateTime: case XlType.Boolean: return cell.Number;
                case XlType.String: case XlType.Error: return cell.Raw;
                default: return null;
            }
        }

        /// <summary>
        /// True only for the non-anchor cells of a merged area. An anchor cell, an unmerged cell
        /// and a position outside the grid all give false.
        /// </summary>
        public bool IsCovered(int r, int c)
        {
            XlCell o = r < 0 || c < 0 || r >= Rows || c >= Cols ? null : Owner[r, c];
            return o != null && (o.Row != r || o.Col != c);
        }

        /// <summary>
        /// Cells are produced lazily in row-major order, and empty slots are skipped.
        /// </summary>
        public IEnumerable<XlCell> AllCells()
        {
            for (int r = 0; r < Rows; r++)
                for (int c = 0; c < Cols; c++)
                    if (Cells[r, c] != null) yield return Cells[r, c];
        }
    }
}
