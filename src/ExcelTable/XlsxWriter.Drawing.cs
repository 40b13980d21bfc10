/*
 * Turns each sheet's drawings into a SpreadsheetML drawing part, and holds the shared helpers that
 * write package parts, relationships, sheet names and cleaned text. WriteDrawing first builds
 * point-based row and column edges with RowTops and ColLefts, then places shapes on that grid.
 * Ungrouped polylines and texts each get their own two-cell anchor, located through MarkerAt and
 * Locate. A grouped drawing gets one anchor spanning whole cells and a group whose child space
 * equals its own extent. WritePath and WriteText write shapes in absolute EMU from the sheet's
 * top-left corner, and Emu is the single point-to-EMU conversion they all share.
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
    public static partial class XlsxWriter
    {
        // ---------------- drawing (XDR): hình vẽ → DrawingML, mỗi sheet một drawing căn thẳng lưới ô

        /// <summary>
        /// Ghi drawing (XDR) của sheet theo luồng, không dựng cây DOM.
        /// Hình không gộp nhóm: mỗi đường/chữ một twoCellAnchor riêng neo theo lưới ô;
        /// hình gộp nhóm: một grpSp phủ vùng ô R1..R2 × C1..C2.
        /// </summary>
        private static void WriteDrawing(XmlWriter w, XlsxSheet sh)
        {
            TableModel m = sh.Model;
            // Both edge arrays have one entry more than there are rows or columns, so tops[r+1]
            // and lefts[c+1] are the far edges of row r and column c. They come from the same
            // rounded heights and widths the sheet part writes, so shapes line up with the cells
            // shown.
            double[] tops = RowTops(m);
            double[] lefts = ColLefts(m);
            // One id counter serves the whole drawing. Outside groups, only shapes actually
            // written take an id. Inside a group, a polyline with fewer than two points or an
            // empty text still consumes one, so ids can have gaps.
            int id = 2;
            w.WriteStartElement("xdr", "wsDr", NsXdr);
            w.WriteAttributeString("xmlns", "a", null, NsA);
            foreach (SheetDrawing d in sh.Drawings)
            {
                // The cell range is forced into the grid and made non-inverted: an R2 below R1
                // becomes R1, so R1 = 5 with R2 = 3 gives the single row 5.
                int r1 = Clamp(d.R1, 0, m.Rows - 1);
                int r2 = Clamp(d.R2, r1, m.Rows - 1);
                int c1 = Clamp(d.C1, 0, m.Cols - 1);
                int c2 = Clamp(d.C2, c1, m.Cols - 1);
                // The block's offset and extent in EMU, each extent at least 1; only the grouped
                // branch uses them.
                long offX = Emu(lefts[c1]), offY = Emu(tops[r1]);
                long extX = Math.Max(1L, Emu(lefts[c2 + 1]) - offX);
                long extY = Math.Max(1L, Emu(tops[r2 + 1]) - offY);
                // Ungrouped: each shape is anchored on the cells under its own bounding box rather
                // than on the drawing's R1..R2 × C1..C2 range.
                if (!d.Grouped)
                {
                    foreach (SheetPolyline pl in d.Lines)
                    {
                        // A polyline needs at least two points; a shorter one gets neither an
                        // anchor nor an id.
                        if (pl.Points == null || pl.Points.Count < 2) continue;
                        // The anchor is the axis-aligned box of the points, in points; WritePath
                        // then derives the same box in EMU for its transform.
                        Anchor(w, lefts, tops, pl.Points.Min(p => p.X), pl.Points.Min(p => p.Y), pl.Points.Max(p => p.X), pl.Points.Max(p => p.Y));
                        WritePath(w, pl, d, id++);
                        EndAnchor(w);
                    }
                    foreach (SheetText t in d.Texts)
                    {
                        if (string.IsNullOrEmpty(t.Text)) continue;
                        // The angle is folded into 0..180 because rotating by θ and by θ + 180
                        // gives the same bounds: -90 gives (-90 + 180) % 180 = 90, and 270 gives
                        // (90 + 180) % 180 = 90.
                        double rot = (t.RotationDeg % 180d + 180d) % 180d;
                        bool vertical = rot >= 45d && rot < 135d; // chữ dọc: hộp bao đổi rộng/cao
                        // The anchor box is centred on (Cx, Cy). A 40×10 label at -90 degrees gets
                        // halfX 5 and halfY 20, while WriteText still writes the unswapped size
                        // plus a rotation.
                        double halfX = 0.5 * (vertical ? t.Height : t.Width);
                        double halfY = 0.5 * (vertical ? t.Width : t.Height);
                        Anchor(w, lefts, tops, t.Cx - halfX, t.Cy - halfY, t.Cx + halfX, t.Cy + halfY);
                        WriteText(w, t, d, id++);
                        EndAnchor(w);
                    }
                    // The anchors above were opened and closed one per shape, so the group writing
                    // below is skipped.
                    continue;
                }
                // Grouped: one anchor runs from the top-left corner of cell (r1, c1) to the
                // top-left corner of (r2+1, c2+1) with zero offsets, covering exactly the clamped
                // block.
                w.WriteStartElement("xdr", "twoCellAnchor", NsXdr);
                Marker(w, "from", c1, r1, 0L, 0L);
                Marker(w, "to", c2 + 1, r2 + 1, 0L, 0L);
                w.WriteStartElement("xdr", "grpSp", NsXdr);
                w.WriteStartElement("xdr", "nvGrpSpPr", NsXdr);
                // The group takes the next id ahead of its children; an empty Name falls back to a
                // generated Group label.
                NvPr(w, id++, string.IsNullOrEmpty(d.Name) ? "Group " + id : d.Name);
                w.WriteStartElement("xdr", "cNvGrpSpPr", NsXdr);
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteStartElement("xdr", "grpSpPr", NsXdr);
                w.WriteStartElement("a", "xfrm", NsA);
                // chOff and chExt equal off and ext, so child coordinates, which WritePath and
                // WriteText give in absolute sheet EMU, map one to one onto the group without
                // scaling.
                Xy(w, "off", "x", "y", offX, offY);
                Xy(w, "ext", "cx", "cy", extX, extY);
                Xy(w, "chOff", "x", "y", offX, offY);
                Xy(w, "chExt", "cx", "cy", extX, extY);
                w.WriteEndElement();
                w.WriteEndElement();
                // Children go straight into grpSp with no anchors of their own.
                foreach (SheetPolyline pl in d.Lines) WritePath(w, pl, d, id++);
                foreach (SheetText t in d.Texts) WriteText(w, t, d, id++);
                w.WriteEndElement();
                // An empty clientData closes the anchor, as EndAnchor does in the ungrouped
                // branch.
                w.WriteStartElement("xdr", "clientData", NsXdr);
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// Bounds v to [lo, hi]; when lo exceeds hi the result is lo, because Max is applied last.
        /// </summary>
        private static int Clamp(int v, int lo, int hi) { return Math.Max(lo, Math.Min(hi, v)); }

        /// <summary>
        /// The children go in the col, colOff, row, rowOff order the schema requires, with offsets
        /// in EMU from the cell's top-left corner.
        /// </summary>
        private static void Marker(XmlWriter w, string name, int col, int row, long colOff = 0L, long rowOff = 0L)
        {
            w.WriteStartElement("xdr", name, NsXdr);
            w.WriteElementString("xdr", "col", NsXdr, col.ToString(CultureInfo.InvariantCulture));
            w.WriteElementString("xdr", "colOff", NsXdr, colOff.ToString(CultureInfo.InvariantCulture));
            w.WriteElementString("xdr", "row", NsXdr, row.ToString(CultureInfo.InvariantCulture));
            w.WriteElementString("xdr", "rowOff", NsXdr, rowOff.ToString(CultureInfo.InvariantCulture));
            w.WriteEndElement();
        }

        /// <summary>Mở twoCellAnchor bao hộp (x0,y0)–(x1,y1); đóng bằng EndAnchor.</summary>
        private static void Anchor(XmlWriter w, double[] lefts, double[] tops, double x0, double y0, double x1, double y1)
        {
            // The caller must write exactly one shape next and then call EndAnchor, which closes
            // the element opened here. Taking Max keeps the to-corner from landing before the
            // from-corner when the box is inverted.
            w.WriteStartElement("xdr", "twoCellAnchor", NsXdr);
            MarkerAt(w, "from", lefts, tops, x0, y0);
            MarkerAt(w, "to", lefts, tops, Math.Max(x0, x1), Math.Max(y0, y1));
        }

        private static void EndAnchor(XmlWriter w)
        {
            // The second WriteEndElement closes the twoCellAnchor that Anchor opened.
            w.WriteStartElement("xdr", "clientData", NsXdr);
            w.WriteEndElement();
            w.WriteEndElement();
        }

        /// <summary>
        /// Toạ độ điểm tuyệt đối (điểm, gốc ở góc trái trên, Y hướng xuống) → ô from/to cùng độ lệch EMU trên lưới Excel.
        /// Độ lệch bị kẹp trong phạm vi ô chứa điểm.
        /// </summary>
        private static void MarkerAt(XmlWriter w, string name, double[] lefts, double[] tops, double x, double y)
        {
            // Offsets are measured from the found cell's edges and clamped to [0, cell size]. With
            // lefts {0, 50, 100} and x = 70, the column is 1 and colOff is Emu(20) = 254000. A
            // point left of the grid gets column 0 with offset 0; one past the last edge stays in
            // the last column at its full width.
            int c = Locate(lefts, x), r = Locate(tops, y);
            long ox = Math.Max(0, Math.Min(Emu(lefts[c + 1] - lefts[c]), Emu(x - lefts[c])));
            long oy = Math.Max(0, Math.Min(Emu(tops[r + 1] - tops[r]), Emu(y - tops[r])));
            Marker(w, name, c, r, ox, oy);
        }

        /// <summary>
        /// Chỉ số cột/hàng chứa điểm v (tìm nhị phân; điểm nằm đúng trên mép edges[k] thì thuộc cột/hàng k).
        /// </summary>
        internal static int Locate(double[] edges, double v)
        {
            // Finds the largest k in 0..Length-2 with edges[k] <= v, so the result is a valid cell
            // index even for v outside the grid.
            int lo = 0, hi = edges.Length - 2;
            while (lo < hi)
            {
                // Rounding mid up lets lo = mid make progress; rounded down, the loop would never
                // end once hi = lo + 1. With edges {0, 50, 50, 100}, where column 1 has zero
                // width, v = 50 yields 2, so the point lands in the following column.
                int mid = (lo + hi + 1) / 2;
                if (edges[mid] <= v) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        private static void WritePath(XmlWriter w, SheetPolyline pl, SheetDrawing d, int id)
        {
            // This is the same guard as in WriteDrawing; inside a group it is the only check, so a
            // rejected polyline writes nothing.
            if (pl.Points == null || pl.Points.Count < 2) return;
            // Each point is rounded to EMU before the bounds are taken, so the relative path
            // coordinates below are differences of rounded values and never negative.
            long minX = pl.Points.Min(p => Emu(p.X)), minY = pl.Points.Min(p => Emu(p.Y));
            long maxX = pl.Points.Max(p => Emu(p.X)), maxY = pl.Points.Max(p => Emu(p.Y));
            // A horizontal or vertical line has zero height or width; forcing at least 1 EMU keeps
            // both the extent and the path size positive.
            long w2 = Math.Max(1, maxX - minX), h2 = Math.Max(1, maxY - minY);
            w.WriteStartElement("xdr", "sp", NsXdr);
            w.WriteAttributeString("macro", "");
            w.WriteAttributeString("textlink", "");
            w.WriteStartElement("xdr", "nvSpPr", NsXdr);
            NvPr(w, id, "Freeform " + id);
            w.WriteStartElement("xdr", "cNvSpPr", NsXdr);
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteStartElement("xdr", "spPr", NsXdr);
            w.WriteStartElement("a", "xfrm", NsA);
            // The transform is absolute from the sheet origin in EMU, which is also the child
            // space WriteDrawing sets up for groups.
            Xy(w, "off", "x", "y", minX, minY);
            Xy(w, "ext", "cx", "cy", w2, h2);
            w.WriteEndElement();
            w.WriteStartElement("a", "custGeom", NsA);
            foreach (string el in new[] { "avLst", "gdLst", "ahLst", "cxnLst" })
            {
                w.WriteStartElement("a", el, NsA);
                w.WriteEndElement();
            }
            // The text rectangle spans the whole shape: l and t are 0, and r and b name the
            // shape's right and bottom guides.
            w.WriteStartElement("a", "rect", NsA);
            w.WriteAttributeString("l", "0");
            w.WriteAttributeString("t", "0");
            w.WriteAttributeString("r", "r");
            w.WriteAttributeString("b", "b");
            w.WriteEndElement();
            w.WriteStartElement("a", "pathLst", NsA);
            w.WriteStartElement("a", "path", NsA);
            // Path width and height equal the extent, so one path unit is one EMU and the point
            // coordinates need no scaling.
            w.WriteAttributeString("w", w2.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("h", h2.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("fill", "none");
            for (int i = 0; i < pl.Points.Count; i++)
            {
                // The first point starts the path and each later one draws a straight segment to
                // it; close then adds the segment back to the start.
                w.WriteStartElement("a", i == 0 ? "moveTo" : "lnTo", NsA);
                w.WriteStartElement("a", "pt", NsA);
                w.WriteAttributeString("x", (Emu(pl.Points[i].X) - minX).ToString(CultureInfo.InvariantCulture));
                w.WriteAttributeString("y", (Emu(pl.Points[i].Y) - minY).ToString(CultureInfo.InvariantCulture));
                w.WriteEndElement();
                w.WriteEndElement();
            }
            if (pl.Closed)
            {
                w.WriteStartElement("a", "close", NsA);
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
            // noFill on the shape, together with fill="none" on the path, leaves closed outlines
            // hollow.
            w.WriteStartElement("a", "noFill", NsA);
            w.WriteEndElement();
            w.WriteStartElement("a", "ln", NsA);
            // The polyline's own width is used when positive, otherwise the drawing default, and
            // never less than 1 EMU: 0.75pt gives 9525. The colour is the polyline's Rgb, or the
            // drawing's LineRgb when that is null.
            w.WriteAttributeString("w", Math.Max(1L, Emu(pl.WidthPt > 0 ? pl.WidthPt : d.LineWidthPt)).ToString(CultureInfo.InvariantCulture));
            Solid(w, pl.Rgb ?? d.LineRgb);
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void WriteText(XmlWriter w, SheetText t, SheetDrawing d, int id)
        {
            if (string.IsNullOrEmpty(t.Text)) return;
            // The box is Width×Height centred on (Cx, Cy) before rotation: a 40×10 label at (100,
            // 50) gets ext 508000×127000 and off (1016000, 571500). Rotation turns it about that
            // centre, which is why WriteDrawing swaps the anchor sides for near-vertical text.
            long wEmu = Math.Max(1, Emu(t.Width)), hEmu = Math.Max(1, Emu(t.Height));
            long offX = Emu(t.Cx) - wEmu / 2, offY = Emu(t.Cy) - hEmu / 2;
            w.WriteStartElement("xdr", "sp", NsXdr);
            w.WriteAttributeString("macro", "");
            w.WriteAttributeString("textlink", "");
            w.WriteStartElement("xdr", "nvSpPr", NsXdr);
            NvPr(w, id, "TextBox " + id);
            w.WriteStartElement("xdr", "cNvSpPr", NsXdr);
            w.WriteAttributeString("txBox", "1");
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteStartElement("xdr", "spPr", NsXdr);
            w.WriteStartElement("a", "xfrm", NsA);
            // The input angle is negated, folded into 0..360 and scaled by 60000 per degree; the
            // final modulo catches rounding up to a full turn. RotationDeg 90 gives 270 × 60000 =
            // 16200000. RotationDeg 1e-7 rounds to 21600000, which becomes 0 and writes no rot.
            long rot = ((long)Math.Round((((-t.RotationDeg) % 360.0) + 360.0) % 360.0 * 60000.0)) % 21600000L;
            if (rot != 0) w.WriteAttributeString("rot", rot.ToString(CultureInfo.InvariantCulture));
            Xy(w, "off", "x", "y", offX, offY);
            Xy(w, "ext", "cx", "cy", wEmu, hEmu);
            w.WriteEndElement();
            // A plain rectangle with no fill and no outline, so only its text shows.
            w.WriteStartElement("a", "prstGeom", NsA);
            w.WriteAttributeString("prst", "rect");
            w.WriteStartElement("a", "avLst", NsA);
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteStartElement("a", "noFill", NsA);
            w.WriteEndElement();
            w.WriteStartElement("a", "ln", NsA);
            w.WriteStartElement("a", "noFill", NsA);
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteEndElement();
            w.WriteStartElement("xdr", "txBody", NsXdr);
            w.WriteStartElement("a", "bodyPr", NsA);
            // Overflow on both axes with zero insets lets text larger than Width×Height extend
            // past the box instead of being cut; anchor ctr centres it vertically.
            w.WriteAttributeString("vertOverflow", "overflow");
            w.WriteAttributeString("horzOverflow", "overflow");
            w.WriteAttributeString("wrap", "none"); // không để Excel ngắt dòng giữa chừng
            foreach (string inset in new[] { "lIns", "tIns", "rIns", "bIns" })
                w.WriteAttributeString(inset, "0");
            w.WriteAttributeString("rtlCol", "0");
            w.WriteAttributeString("anchor", "ctr");
            w.WriteEndElement();
            w.WriteStartElement("a", "lstStyle", NsA);
            w.WriteEndElement();
            // CRLF is normalised first, so each line becomes its own centred paragraph: "a\nb"
            // gives two, and a trailing newline adds an empty one.
            foreach (string line in t.Text.Replace("\r\n", "\n").Split('\n'))
            {
                w.WriteStartElement("a", "p", NsA);
                w.WriteStartElement("a", "pPr", NsA);
                w.WriteAttributeString("algn", "ctr"); // hộp đã neo tại điểm giữa chữ → cả nhãn canh giữa
                w.WriteEndElement();
                w.WriteStartElement("a", "r", NsA);
                // Every run gets the same properties, and the colour comes from the drawing's
                // TextRgb.
                RunProps(w, "rPr", t, d.TextRgb);
                w.WriteStartElement("a", "t", NsA);
                w.WriteString(Clean(line));
                w.WriteEndElement();
                w.WriteEndElement();
                w.WriteEndElement();
            }
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void RunProps(XmlWriter w, string el, SheetText t, int rgb)
        {
            // sz is in hundredths of a point after the size is clamped to 1..400, so 10.5pt gives
            // 1050 and 0 gives 100.
            w.WriteStartElement("a", el, NsA);
            w.WriteAttributeString("lang", "vi-VN");
            w.WriteAttributeString("sz", ((long)Math.Round(Math.Max(1, Math.Min(400, t.SizePt)) * 100)).ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("b", t.Bold ? "1" : "0");
            w.WriteAttributeString("i", t.Italic ? "1" : "0");
            // The fill comes before latin, ea and cs, the order the DrawingML schema sets for run
            // properties. One FontName serves all three scripts, and without a FontName no
            // typeface element is written.
            Solid(w, rgb);
            if (!string.IsNullOrEmpty(t.FontName))
                foreach (string tag in new[] { "latin", "ea", "cs" })
                {
                    w.WriteStartElement("a", tag, NsA);
                    w.WriteAttributeString("typeface", t.FontName);
                    w.WriteEndElement();
                }
            w.WriteEndElement();
        }

        private static void Solid(XmlWriter w, int rgb)
        {
            w.WriteStartElement("a", "solidFill", NsA);
            w.WriteStartElement("a", "srgbClr", NsA);
            // Only the low 24 bits are kept, written as six uppercase hex digits: 0x12FF8000 gives
            // FF8000 and -1 gives FFFFFF.
            w.WriteAttributeString("val", (rgb & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture));
            w.WriteEndElement();
            w.WriteEndElement();
        }

        private static void NvPr(XmlWriter w, int id, string name)
        {
            // The name passes through Clean because the writer is created with character checking
            // off.
            w.WriteStartElement("xdr", "cNvPr", NsXdr);
            w.WriteAttributeString("id", id.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString("name", Clean(name));
            w.WriteEndElement();
        }

        private static void Xy(XmlWriter w, string el, string a1, string a2, long v1, long v2)
        {
            // Writes an element with two numeric attributes, such as off x/y or ext cx/cy, in
            // invariant digits.
            w.WriteStartElement("a", el, NsA);
            w.WriteAttributeString(a1, v1.ToString(CultureInfo.InvariantCulture));
            w.WriteAttributeString(a2, v2.ToString(CultureInfo.InvariantCulture));
            w.WriteEndElement();
        }

        /// <summary>
        /// Converts at 12700 EMU per point, rounding to a whole unit with Math.Round's default
        /// to-even rule at midpoints: 1.5pt gives 19050.
        /// </summary>
        private static long Emu(double pt) { return (long)Math.Round(pt * EmuPerPt); }

        // ---------------- KỸ THUẬT CHUNG: ZIP/OPC, ContentType, TÊN SHEET

        /// <summary>
        /// Ghi một part (Content_Types, workbook.xml, sheetN.xml, styles.xml...) vào ZIP của .xlsx bằng
        /// XmlWriter streaming.
        /// </summary>
        private static void Entry(ZipArchive zip, string name, Action<XmlWriter> body)
        {
            // Parts are written one after another; a ZipArchive in Create mode allows one open
            // entry at a time, so body must finish before the next Entry call.
            ZipArchiveEntry entry = zip.CreateEntry(name, CompressionLevel.Fastest);
            // The output is UTF-8 without a byte order mark and without indentation.
            // CheckCharacters is off, so any text put into parts has to go through Clean first.
            XmlWriterSettings settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false, CheckCharacters = false };
            using (Stream es = entry.Open())
            using (XmlWriter w = XmlWriter.Create(es, settings))
            {
                // The XML declaration carries standalone="yes". Disposing the writer before the
                // entry stream pushes all buffered output into the entry.
                w.WriteStartDocument(true);
                body(w);
                w.WriteEndDocument();
            }
        }

        private static void Default(XmlWriter w, string ext, string ct)
        {
            // Maps every part with the given extension to a content type; Override below maps one
            // part by its absolute name and takes precedence.
            w.WriteStartElement("Default", NsCt);
            w.WriteAttributeString("Extension", ext);
            w.WriteAttributeString("ContentType", ct);
            w.WriteEndElement();
        }

        private static void Override(XmlWriter w, string part, string ct)
        {
            w.WriteStartElement("Override", NsCt);
            w.WriteAttributeString("PartName", part);
            w.WriteAttributeString("ContentType", ct);
            w.WriteEndElement();
        }

        private static void Rels(XmlWriter w, params Tuple<string, string, string>[] rels)
        {
            // Each tuple is (Id, Type, Target); Target is relative to the folder that holds the
            // _rels folder.
            w.WriteStartElement("Relationships", NsPkgRel);
            foreach (Tuple<string, string, string> r in rels)
            {
                w.WriteStartElement("Relationship", NsPkgRel);
                w.WriteAttributeString("Id", r.Item1);
                w.WriteAttributeString("Type", r.Item2);
                w.WriteAttributeString("Target", r.Item3);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// Tên sheet không trùng nhau (không phân biệt hoa thường) và không vượt 31 ký tự.
        /// Tên rỗng dùng "B2E"; tên trùng được thêm hậu tố " (2)", " (3)", ...
        /// </summary>
        public static List<string> UniqueNames(IList<string> names)
        {
            // Names are compared ignoring case, so names that differ only in case count as
            // duplicates.
            HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> result = new List<string>();
            for (int i = 0; i < names.Count; i++)
            {
                // Blank names fall back to B2E before SafeSheetName runs; the suffix loop then
                // works on the name SafeSheetName returns.
                string baseName = SpreadsheetMlWriter.SafeSheetName(string.IsNullOrWhiteSpace(names[i]) ? "B2E" : names[i]);
                string name = baseName;
                int n = 2;
                // The counter rises until a free name is found. Names that come out as Data, data
                // and DATA give Data, data (2) and DATA (3), because DATA (2) matches data (2)
                // when case is ignored.
                while (used.Contains(name))
                {
                    string suffix = " (" + n + ")";
                    // The base is shortened so that base plus suffix fits in 31 characters: a
                    // 30-character base with " (2)" keeps 27 characters plus the 4-character
                    // suffix.
                    name = (baseName.Length + suffix.Length > 31 ? baseName.Substring(0, 31 - suffix.Length) : baseName) + suffix;
                    n++;
                }
                used.Add(name);
                result.Add(name);
            }
            return result;
        }

        /// <summary>
        /// Rounds to dec places and prints at most six decimals without trailing zeros, in
        /// invariant culture: 15.0 gives 15, and 8.4300001 with dec 2 gives 8.43.
        /// </summary>
        private static string Num(double v, int dec) { return Math.Round(v, dec).ToString("0.######", CultureInfo.InvariantCulture); }

        private static string Clean(string s)
        {
            // Null and empty both become an empty string.
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A valid high/low surrogate pair is copied as a unit. Any other character failing
                // IsXmlChar, such as U+0001 or a lone surrogate, is dropped.
                if (i + 1 < s.Length && XmlConvert.IsXmlSurrogatePair(s[i + 1], s[i])) { sb.Append(s[i]).Append(s[i + 1]); i++; }
                else if (XmlConvert.IsXmlChar(s[i])) sb.Append(s[i]);
            }
            // Both CRLF and a lone CR become LF, so line breaks are uniform in the written text.
            return sb.ToString().Replace("\r\n", "\n").Replace('\r', '\n');
        }
    }
}
