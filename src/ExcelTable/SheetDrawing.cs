using System.Collections.Generic;

namespace MIVELIA.ExcelTable
{
    /// <summary>
    /// A polyline of a sheet drawing block, expressed in cell coordinates.
    /// </summary>
    public sealed class SheetPolyline
    {
        public List<P2> Points = new List<P2>();

        /// <summary>
        /// When true, the last point joins back to the first.
        /// </summary>
        public bool Closed;
        /// <summary>0x00RRGGBB, or <c>null</c> = use the drawing default.</summary>
        public int? Rgb;
        public double WidthPt;          // 0 = default
    }

    public sealed class SheetText
    {
        public double Cx;               // cell coords of text centre
        public double Cy;
        public double Width;            // cells; 0 = auto-fit
        public double Height;           // cells; 0 = one text line
        /// <summary>
        /// Stored in AutoCAD's anticlockwise sense; Excel shape rotation runs clockwise, so the
        /// angle's sign is reversed between the two.
        /// </summary>
        public double RotationDeg;      // anticlockwise, AutoCAD-native
        public string Text = "";
        public double SizePt = 9.0;
        public bool Bold;
        public bool Italic;
        public string FontName;         // null = theme minor
    }

    /// <summary>
    /// One drawing block anchored to a sheet cell range — the exporter's
    /// unit of output.
    /// </summary>
    public sealed class SheetDrawing
    {
        /// <summary>
        /// Cell-coordinate corners of the range the block is placed over; R1, C1 and R2, C2 name
        /// opposite corners.
        /// </summary>
        public int R1, C1, R2, C2;      // rectangular anchor (cell coords)
        public readonly List<SheetPolyline> Lines = new List<SheetPolyline>();
        public readonly List<SheetText> Texts = new List<SheetText>();
        /// <summary>
        /// Colours use the same 0x00RRGGBB layout as SheetPolyline.Rgb.
        /// </summary>
        public int LineRgb = 0xFF0000;  // solid red
        public double LineWidthPt = 1.5;
        public string Name;
        public bool Grouped = true;     // false = flat shapes, one per primitive
        public int TextRgb = 0x000000;
    }

    /// <summary>
    /// Snapshot of one worksheet destined for the .xlsx package: the
    /// structured block from <see cref="TableModel"/> plus the
    /// drawing blocks that sit next to it.
    /// </summary>
    public sealed class XlsxSheet
    {
        public TableModel Model;
        public readonly List<SheetDrawing> Drawings = new List<SheetDrawing>();
    }
}
