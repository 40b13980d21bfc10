/*
 * Holds the in-memory table as fixed row and column counts with sizes in points, plus a sparse
 * cell dictionary, merges, open regions, hidden columns and diagonal marks. CellStyle carries
 * formatting, and its Key lets equal styles be grouped. MergeRect is a value type whose corners
 * are always kept ordered. TableModel's edge bit flags serve both BorderMask, which decides the
 * outer edges drawn for an area, and DiagonalMask, which adds diagonal lines in separate bits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MIVELIA.ExcelTable
{
    public sealed class CellStyle
    {
        public CellHAlign HAlign = CellHAlign.Center;
        public CellVAlign VAlign = CellVAlign.Center;
        public string FontName;
        public bool Bold, Italic, Wrap;
        public int Rotate;
        public double SizePt;
        public string NumberFormat;
        public int? FillRgb;   // 0xRRGGBB, null neu khong co mau nen

        /// <summary>
        /// Every field is joined into one string, so equal styles give equal keys. SizePt keeps one
        /// decimal (10.0 gives "10", 10.5 gives "10.5"), so sizes that round to the same tenth
        /// share a key. A fill prints as six hex digits, and no fill leaves the last field empty.
        /// </summary>
        public string Key
        {
            get
            {
                return FontName + "|" + Bold + "|" + Italic + "|" + HAlign + "|" + VAlign
                    + "|" + Wrap + "|" + Rotate + "|" + SizePt.ToString("0.#", CultureInfo.InvariantCulture)
                    + "|" + NumberFormat + "|" + (FillRgb.HasValue ? FillRgb.Value.ToString("X6") : "");
            }
        }

        /// <summary>
        /// A shallow copy gives an independent style, since every field is a value type or an
        /// immutable string.
        /// </summary>
        public CellStyle Clone() { return (CellStyle)MemberwiseClone(); }
    }

    public sealed class TableCell
    {
        public int Row, Col;
        public object Value;     // string hoac double
        public string Formula;   // khong kem '='
        public CellStyle Style;
    }

    public struct MergeRect
    {
        public int R1, C1, R2, C2;

        /// <summary>
        /// Corners are reordered, so (3,2,1,0) becomes R1=1, C1=0, R2=3, C2=2.
        /// </summary>
        public MergeRect(int r1, int c1, int r2, int c2)
        {
            R1 = Math.Min(r1, r2); C1 = Math.Min(c1, c2);
            R2 = Math.Max(r1, r2); C2 = Math.Max(c1, c2);
        }

        public bool IsSingle { get { return R1 == R2 && C1 == C2; } }
        /// <summary>
        /// Bounds are inclusive, so rectangles that share even one cell overlap, while R2=2 against
        /// R1=3 does not.
        /// </summary>
        public bool Overlaps(MergeRect o) { return R1 <= o.R2 && o.R1 <= R2 && C1 <= o.C2 && o.C1 <= C2; }
        public bool Contains(int r, int c) { return r >= R1 && r <= R2 && c >= C1 && c <= C2; }

        /// <summary>
        /// The bounding rectangle can include cells that belong to neither input.
        /// </summary>
        public MergeRect Union(MergeRect o)
        {
            return new MergeRect(Math.Min(R1, o.R1), Math.Min(C1, o.C1),
                                 Math.Max(R2, o.R2), Math.Max(C2, o.C2));
        }

        public override string ToString() { return "R" + (R1 + 1) + "C" + (C1 + 1) + ":R" + (R2 + 1) + "C" + (C2 + 1); }
    }

    public sealed class TableModel
    {
        public readonly int Rows, Cols;
        public readonly double[] RowHeightsPt, ColWidthsPt;

        /// <summary>
        /// The four side flags OR together to EdgeAll=15. The diagonal flags sit outside that
        /// range, so the two kinds of mask can be combined.
        /// </summary>
        public const int EdgeTop = 1;
        public const int EdgeBottom = 2;
        public const int EdgeLeft = 4;
        public const int EdgeRight = 8;
        public const int EdgeAll = 15;
        public const int EdgeDiagDown = 16;
        public const int EdgeDiagUp = 32;

        public readonly List<MergeRect> Merges = new List<MergeRect>();
        public readonly Dictionary<long, TableCell> Cells = new Dictionary<long, TableCell>();
        public string SheetName = "MIVELIA";
        public bool BorderAll = true;   // false: khong ke vien o

        /// <summary>
        /// Vung mo: trong tung vung khong ve vach ben trong, bien ngoai cua vung van ve.
        /// </summary>
        public readonly List<MergeRect> OpenRegions = new List<MergeRect>();

        public readonly HashSet<int> HiddenCols = new HashSet<int>();

        /// <summary>Duong cheo trong o: true ve \ , false ve /.</summary>
        public readonly Dictionary<long, bool> Diagonals = new Dictionary<long, bool>();

        public TableModel(int rows, int cols)
        {
            Rows = rows; Cols = cols;
            RowHeightsPt = new double[rows];
            ColWidthsPt = new double[cols];
        }

        public int DiagonalMask(int r, int c)
        {
            bool down;
            if (!Diagonals.TryGetValue(Key(r, c), out down)) return 0;
            return down ? EdgeDiagDown : EdgeDiagUp;
        }

        /// <summary>
        /// For each open region that fully contains the area, any side of the area strictly inside
        /// the region loses its flag, while sides on the region's own edge keep theirs. For
        /// example, with open region R1C1:R3C3, the area R2C1:R2C1 keeps only EdgeLeft, giving 4.
        /// </summary>
        public int BorderMask(MergeRect area)
        {
            if (!BorderAll) return 0;
            int mask = EdgeAll;
            foreach (MergeRect open in OpenRegions)
            {
                if (area.R1 >= open.R1 && area.R2 <= open.R2 && area.C1 >= open.C1 && area.C2 <= open.C2)
                {
                    if (area.R1 > open.R1) mask &= ~EdgeTop;
                    if (area.R2 < open.R2) mask &= ~EdgeBottom;
                    if (area.C1 > open.C1) mask &= ~EdgeLeft;
                    if (area.C2 < open.C2) mask &= ~EdgeRight;
                }
            }
            return mask;
        }

        /// <summary>
        /// Cells are packed as row * 100000 + column, so (2,5) gives 200005. Keys stay distinct
        /// while the column is below 100000.
        /// </summary>
        public static long Key(int r, int c) { return r * 100000L + c; }

        public void SetCell(int r, int c, object value, CellStyle style)
        {
            // Out-of-range positions are ignored without error, and an existing cell at the same
            // position is replaced.
            if (r < 0 || c < 0 || r >= Rows || c >= Cols) return;
            Cells[Key(r, c)] = new TableCell { Row = r, Col = c, Value = value, Style = style };
        }

        public void SetFormula(int r, int c, string formula, object cached, CellStyle style)
        {
            if (r < 0 || c < 0 || r >= Rows || c >= Cols) return;
            // After trimming, one leading '=' is removed, so "  =SUM(A1:A3)" is stored as
            // "SUM(A1:A3)". Blank or null input stores no formula, and cached becomes the cell's
            // Value.
            string f = (formula ?? "").Trim();
            if (f.StartsWith("=")) f = f.Substring(1);
            Cells[Key(r, c)] = new TableCell
            {
                Row = r,
                Col = c,
                Value = cached,
                Formula = f.Length > 0 ? f : null,
                Style = style
            };
        }

        public TableCell GetCell(int r, int c)
        {
            TableCell cell;
            return Cells.TryGetValue(Key(r, c), out cell) ? cell : null;
        }

        /// <summary>
        /// Tra double neu text doc duoc thanh so,
        /// nguoc lai tra nguyen text.
        /// </summary>
        public static object SmartValue(string text, DecimalSep sep = DecimalSep.Unknown)
        {
            // Blank text gives null. Otherwise the result is the parsed double when NumberParser
            // accepts the text, and the untrimmed text when it does not.
            if (string.IsNullOrWhiteSpace(text)) return null;
            double d;
            return NumberParser.TryParse(text, sep, out d) ? (object)d : text;
        }
    }
}
