/*
 * Exercises the table export and import code from end to end. It covers a writer that turns a
 * TableModel into an xlsx package, a reader that reads cells back, a patcher that edits cells
 * inside an existing package, a SpreadsheetML writer, a CSV writer, and the helpers that rebuild a
 * table grid from drawn lines and texts. Most xlsx tests write to a unique temp file, check its
 * parts through Part or read it back with XlsxReader, and delete the file in a finally block.
 * MakeXlsx builds small packages by hand, so the reader and patcher can be tested on inputs the
 * writer never produces. The remaining tests pin down the numeric helpers (unit conversion, scale
 * fitting, interpolation, number parsing and formatting) with worked values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using MIVELIA.ExcelTable;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    public class ExcelTests
    {
        /// <summary>
        /// Round trip: a text with spaces at both ends and two formula cells must come back from
        /// the reader unchanged, and formula cells are read as their cached result.
        /// </summary>
        [Fact]
        public void XlsxReader_ReadsBackWhatXlsxWriterWrote()
        {
            // A fresh GUID in the name keeps tests that run in parallel from sharing a file.
            string path = Path.Combine(Path.GetTempPath(), "xlsx-" + Guid.NewGuid().ToString("N") + ".xlsx");
            var m = new TableModel(4, 3);
            m.SetCell(0, 0, " Cao độ ", null);
            m.SetCell(0, 1, 12.5, null);
            m.SetFormula(1, 0, "B1*2", 25.0, null);
            m.SetFormula(1, 1, "A1&\"x\"", " Cao độ x", null);
            try
            {
                XlsxWriter.Write(new[] { new XlsxSheet { Model = m } }, path);
                using (var book = new XlsxReader(path))
                {
                    // The model sets no SheetName, so its one sheet is named "MIVELIA", and
                    // HasSheet matches only that name.
                    Assert.Equal(new[] { "MIVELIA" }, book.Sheets);
                    Assert.True(book.HasSheet("MIVELIA"));
                    Assert.False(book.HasSheet("So do TD"));

                    // As SurveyBook reads it: the result stops at the last cell with a value.
                    XlSheet s = book.Read("MIVELIA", 1, 1, 20000, 12);
                    // Read takes a 1-based start row and column, while Value and Get on the result
                    // are 0-based from that start.
                    Assert.Equal(2, s.Rows);
                    Assert.Equal(2, s.Cols);
                    Assert.Equal(" Cao độ ", s.Value(0, 0));
                    Assert.Equal(12.5, s.Value(0, 1));
                    Assert.Equal(25.0, s.Value(1, 0));
                    Assert.Equal(" Cao độ x", s.Value(1, 1));

                    // Row 0 / column 0 of the result is the first row / column asked for.
                    XlSheet b2 = book.Read("MIVELIA", 2, 2, 1, 1);
                    // The last two arguments limit the size, so 1 × 1 from B2 returns only the
                    // second formula's cached text.
                    Assert.Equal(" Cao độ x", b2.Value(0, 0));
                    Assert.Equal(1, b2.Rows);
                }
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// Main namespace of SpreadsheetML parts, used both to build hand-made sheets and to query
        /// the writer's output.
        /// </summary>
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        static readonly XNamespace M = Main;

        static string TempXlsx() => Path.Combine(Path.GetTempPath(), "xl-" + Guid.NewGuid().ToString("N") + ".xlsx");

        /// <summary>A hand-made package: workbook with the sheets given (name, xml), plus extra parts.</summary>
        static void MakeXlsx(string path, (string Name, string Xml)[] sheets, params (string Part, string Xml)[] extra)
        {
            // The archive owns the file stream and both close at the end of the using, so the
            // package is complete before any test opens it.
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // Each entry is written through its own StreamWriter and disposed at once, because
                // a ZipArchive in Create mode allows only one open entry stream at a time.
                void Put(string name, string xml) { using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml); }
                string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
                // The content types list only a calcChain override, which the patcher test later
                // expects to see removed.
                Put("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Override PartName=\"/xl/calcChain.xml\" ContentType=\"cc\"/></Types>");
                // Sheet i gets sheetId i + 1 and relationship rId(i + 1), matching
                // worksheets/sheet(i + 1).xml written below.
                Put("xl/workbook.xml", "<workbook xmlns=\"" + Main + "\" xmlns:r=\"" + R + "\"><sheets>"
                    + string.Concat(sheets.Select((s, i) => "<sheet name=\"" + s.Name + "\" sheetId=\"" + (i + 1) + "\" r:id=\"rId" + (i + 1) + "\"/>")) + "</sheets></workbook>");
                // After the sheet relationships, rId9 always points at calcChain.xml, whether or
                // not that part is passed in extra.
                Put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + string.Concat(sheets.Select((s, i) => "<Relationship Id=\"rId" + (i + 1) + "\" Type=\"" + R + "/worksheet\" Target=\"worksheets/sheet" + (i + 1) + ".xml\"/>"))
                    + "<Relationship Id=\"rId9\" Type=\"" + R + "/calcChain\" Target=\"calcChain.xml\"/></Relationships>");
                // Each sheet's XML is wrapped in the worksheet root here, so callers pass only the
                // inner elements.
                for (int i = 0; i < sheets.Length; i++) Put("xl/worksheets/sheet" + (i + 1) + ".xml", "<worksheet xmlns=\"" + Main + "\">" + sheets[i].Xml + "</worksheet>");
                // Extra parts such as sharedStrings.xml or calcChain.xml are stored as given, at
                // the given path.
                foreach (var e in extra) Put(e.Part, e.Xml);
            }
        }

        /// <summary>
        /// Loads one part of a package as XML, or returns null when the entry is absent, which lets
        /// tests assert that a part was removed.
        /// </summary>
        static XDocument Part(string path, string part)
        {
            using (var zip = ZipFile.OpenRead(path))
            {
                var e = zip.GetEntry(part);
                if (e == null) return null;
                using (var s = e.Open()) return XDocument.Load(s);
            }
        }

        [Fact]
        public void XlsxReader_SharedStringsBooleansErrorsAndImplicitRefs()
        {
            string path = TempXlsx();
            // B2 points at shared string 1. The next cell has no r, so it lands in C2. The second
            // row has no r either and becomes row 3. C3 has a style but no value, and D3 is an
            // inline string of two runs.
            MakeXlsx(path, new[] { ("Số liệu", "<sheetData>"
                + "<row r=\"2\"><c r=\"B2\" t=\"s\"><v>1</v></c><c t=\"b\"><v>1</v></c><c r=\"E2\" t=\"e\"><v>#DIV/0!</v></c></row>"
                + "<row><c r=\"B3\" t=\"str\"><f>A1</f><v>x</v></c><c r=\"C3\" s=\"1\"/><c r=\"D3\" t=\"inlineStr\"><is><r><t>in</t></r><r><t>line</t></r></is></c><c r=\"E3\"><v>2.5E3</v></c><c t=\"b\"><v>0</v></c></row>"
                + "</sheetData>") },
                ("xl/sharedStrings.xml", "<sst xmlns=\"" + Main + "\"><si><t>zero</t></si><si><r><t>Cao </t></r><r><rPr><b/></rPr><t>độ</t></r><rPh sb=\"0\" eb=\"1\"><t>PH</t></rPh></si></sst>"));
            try
            {
                using (var book = new XlsxReader(path))
                {
                    // Reading from B2 gives 2 rows (2 and 3) and 5 columns (B to F). Shared string
                    // 1 comes back as its runs joined, without the phonetic rPh text.
                    XlSheet s = book.Read("Số liệu", 2, 2, 10, 10);
                    Assert.Equal((2, 5), (s.Rows, s.Cols));
                    // Booleans come back as 1.0 or 0.0 with type Boolean, errors come back as
                    // their text with type Error, and exponent notation is parsed, so 2.5E3
                    // becomes 2500.
                    Assert.Equal(new object[] { "Cao độ", 1.0, null, "#DIV/0!", null }, Enumerable.Range(0, 5).Select(c => s.Value(0, c)));
                    Assert.Equal(new object[] { "x", null, "inline", 2500.0, 0.0 }, Enumerable.Range(0, 5).Select(c => s.Value(1, c)));
                    Assert.Equal(new[] { XlType.String, XlType.Boolean, XlType.Error }, new[] { s.Get(0, 0).Type, s.Get(0, 1).Type, s.Get(0, 3).Type });
                    Assert.Equal(XlType.Boolean, s.Get(1, 4).Type);
                    Assert.Null(s.Get(1, 1));                                  // a styled cell without value
                    // An unknown sheet name gives null rather than an empty sheet.
                    Assert.Null(book.Read("Không có", 1, 1, 5, 5));
                    Assert.Equal(0, book.Read("Số liệu", 1, 1, 1, 10).Rows);    // nothing in row 1
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void XlsxWriter_TableWithMergeNumberFormatAndDrawing()
        {
            var m = new TableModel(3, 3);
            for (int c = 0; c < 3; c++) m.ColWidthsPt[c] = 48;
            for (int r = 0; r < 3; r++) m.RowHeightsPt[r] = 20;
            // MergeRect takes a 0-based first row, first column, last row and last column, so (0,
            // 0, 1, 1) is A1:B2.
            m.Merges.Add(new MergeRect(0, 0, 1, 1));
            m.SetCell(0, 0, "Tiêu đề", new CellStyle { Bold = true });
            // A custom NumberFormat must become a numFmt entry, and A3's xf must point at that
            // entry's id.
            m.SetCell(2, 0, 1234.5, new CellStyle { NumberFormat = "#,##0.00" });
            // With Grouped off, the line and the text each get their own anchor, read below as
            // anchors[0] and anchors[1].
            var d = new SheetDrawing { Grouped = false };
            d.Lines.Add(new SheetPolyline { Points = { new P2(10, 5), new P2(100, 50) } });
            // Cx and Cy give the centre. The box is 20 wide and 4 high before rotation.
            d.Texts.Add(new SheetText { Text = "Km0+100", Cx = 30, Cy = 15, Width = 20, Height = 4, RotationDeg = 90 });
            var sheet = new XlsxSheet { Model = m };
            sheet.Drawings.Add(d);
            string path = TempXlsx();
            try
            {
                XlsxWriter.Write(new[] { sheet }, path);
                var ws = Part(path, "xl/worksheets/sheet1.xml");
                var styles = Part(path, "xl/styles.xml");
                Assert.Equal("A1:B2", (string)ws.Descendants(M + "mergeCell").Single().Attribute("ref"));
                Assert.NotNull(ws.Descendants(M + "drawing").SingleOrDefault());

                // Cell A3 points at an xf whose number format is the custom #,##0.00.
                XElement Xf(string cell) => styles.Descendants(M + "cellXfs").Single().Elements()
                    .ElementAt((int?)ws.Descendants(M + "c").Single(c => (string)c.Attribute("r") == cell).Attribute("s") ?? 0);
                var fmt = styles.Descendants(M + "numFmt").Single();
                Assert.Equal("#,##0.00", (string)fmt.Attribute("formatCode"));
                Assert.Equal((string)fmt.Attribute("numFmtId"), (string)Xf("A3").Attribute("numFmtId"));
                // Bold must reach the font that A1's xf names, seen as a b child element.
                Assert.NotNull(styles.Descendants(M + "font").ElementAt((int)Xf("A1").Attribute("fontId")).Element(M + "b"));

                // A 2 × 2 merge: each corner cell keeps only the merge's outer sides.
                string Sides(string cell) => string.Join(",", styles.Descendants(M + "borders").Single().Elements()
                    .ElementAt((int)Xf(cell).Attribute("borderId")).Elements().Where(e => e.Attribute("style") != null).Select(e => e.Name.LocalName));
                // C3 lies outside the merge and keeps all four sides, while each merge corner
                // loses its two inner sides.
                Assert.Equal(new[] { "left,top", "right,top", "left,bottom", "right,bottom", "left,right,top,bottom" },
                    new[] { "A1", "B1", "A2", "B2", "C3" }.Select(Sides));

                // The line's box: 48 pt columns, rows 20 pt snapped to 20.25 pt; offsets in EMU.
                XNamespace xdr = "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing";
                var anchors = Part(path, "xl/drawings/drawing1.xml").Descendants(xdr + "twoCellAnchor").ToList();
                var anchor = anchors[0];
                long[] Mark(string n) => anchor.Element(xdr + n).Elements().Select(e => long.Parse(e.Value)).ToArray();
                // The from marker is column 0 at 10 pt and row 0 at 5 pt, times 12700 EMU per
                // point: x = 10 falls in column 0 (0 to 48) and y = 5 in row 0 (0 to 20.25).
                Assert.Equal(new long[] { 0, 10 * 12700, 0, 5 * 12700 }, Mark("from"));
                // x = 100 passes two 48 pt columns (96) and ends 4 pt into column 2. y = 50 passes
                // two 20.25 pt rows (40.5) and ends 9.5 pt into row 2.
                Assert.Equal(new long[] { 2, 4 * 12700, 2, (long)Math.Round((50 - 40.5) * 12700) }, Mark("to"));
                // The drawing part must also be registered in the content types.
                Assert.Contains("drawing1.xml", Part(path, "[Content_Types].xml").ToString());
                // Text turned 90° anticlockwise: its box stands upright about the centre (4 wide, 20 high),
                // and DrawingML turns clockwise, so 270° × 60000.
                anchor = anchors[1];
                // The upright box spans x from 30 − 2 to 30 + 2 (28 to 32) and y from 15 − 10 to
                // 15 + 10 (5 to 25), so it starts in column 0 and row 0.
                Assert.Equal(new long[] { 0, 28 * 12700, 0, 5 * 12700 }, Mark("from"));
                // y = 25 passes row 0's 20.25 pt and ends 4.75 pt into row 1, while x stays inside
                // column 0.
                Assert.Equal(new long[] { 0, 32 * 12700, 1, (long)Math.Round((25 - 20.25) * 12700) }, Mark("to"));
                XNamespace a = "http://schemas.openxmlformats.org/drawingml/2006/main";
                // 270 × 60000 = 16200000.
                Assert.Equal("16200000", (string)anchor.Descendants(a + "xfrm").Single().Attribute("rot"));
            }
            finally { File.Delete(path); }
        }

        [Theory]
        [InlineData(new[] { "Data", "data", "", "a/b:c", "Data" }, new[] { "Data", "data (2)", "B2E", "a_b_c", "Data (3)" })]
        [InlineData(new[] { "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx" }, new[] { "xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx", "xxxxxxxxxxxxxxxxxxxxxxxxxxx (2)" })]
        public void XlsxWriter_UniqueSheetNames(string[] names, string[] expected)
        {
            // Names compare without regard to case, so "data" is the second of its kind and gets "
            // (2)", and the third "Data" gets " (3)". '/' and ':' become '_', and an empty name
            // becomes the name the first case expects. In the second case names are cut to 31
            // characters, and a suffix shortens the base to 27 characters, so "x… (2)" stays 31
            // long.
            Assert.Equal(expected, XlsxWriter.UniqueNames(names));
        }

        [Theory]
        [InlineData("=R[-1]C+RC[1]", 5, 2, "C5+D6")]
        [InlineData("SUM(R1C1:R2C3)&\"R1C1\"&ERR", 0, 0, "SUM(A1:C2)&\"R1C1\"&ERR")]
        [InlineData("R[-1]C+R1C1(2)+x.R1C1", 0, 0, "R[-1]C+R1C1(2)+x.R1C1")]
        public void XlsxWriter_R1C1ToA1(string formula, int row, int col, string expected)
        {
            // Row and column are 0-based: at row 5, column 2 (C6), R[-1]C is C5 and RC[1] is D6,
            // and the leading "=" is dropped. Absolute references inside SUM convert, while quoted
            // text and a name like ERR stay. The third formula has a relative row above row 0, a
            // R1C1 followed by "(" and one after ".", and it comes back unchanged.
            Assert.Equal(expected, XlsxWriter.R1C1ToA1(formula, row, col));
        }

        [Fact]
        public void XlsxWriter_GridUnitsRoundTrip()
        {
            // XlsxWriter.ColName is 0-based (25 is Z, 26 is AA, 701 is ZZ, 702 is AAA), while
            // XlsxPatcher.ColName is 1-based, so 28 is AB.
            Assert.Equal(new[] { "A", "Z", "AA", "ZZ", "AAA" }, new[] { 0, 25, 26, 701, 702 }.Select(XlsxWriter.ColName));
            Assert.Equal("AB", XlsxPatcher.ColName(28));
            // 48 pt gives exactly 2341/256 characters, and ColumnPt maps that back to 48 within
            // 1e-9.
            Assert.Equal(2341 / 256.0, XlsxWriter.ColumnChars(48));
            Assert.Equal(48, XlsxWriter.ColumnPt(XlsxWriter.ColumnChars(48)), 9);
            // RowPt turns 20 into 20.25 and caps 500 at 409.
            Assert.Equal(20.25, XlsxWriter.RowPt(20));
            Assert.Equal(409, XlsxWriter.RowPt(500));
        }

        [Fact]
        public void XlsxPatcher_PatchesWriterOutputInPlace()
        {
            var m = new TableModel(2, 2);
            m.SetCell(0, 0, "Cao độ", null);
            m.SetFormula(0, 1, "=A2*2", 4.0, null);
            m.SetCell(1, 0, 2.0, null);
            string path = TempXlsx();
            try
            {
                XlsxWriter.Write(new[] { new XlsxSheet { Model = m } }, path);
                var p = new XlsxPatcher(path);
                p.SetNumber("MIVELIA", 1, 2, 7.5);            // overwrites the formula
                p.SetText("MIVELIA", 2, 1, "Km0+100");
                // C3 lies past the old range, so the dimension must grow to A1:C3.
                p.SetValue("MIVELIA", 3, 3, 42);
                p.Save();
                // Changed counts one per edit, three here.
                Assert.Equal(3, p.Changed);
                using (var book = new XlsxReader(path))
                {
                    XlSheet s = book.Read("MIVELIA", 1, 1, 10, 10);
                    // The nine values are read row by row: B1 now holds 7.5, A2's text replaced
                    // the 2.0, and C3 holds 42.
                    Assert.Equal(new object[] { "Cao độ", 7.5, null, "Km0+100", null, null, null, null, 42.0 },
                        Enumerable.Range(0, 9).Select(i => s.Value(i / 3, i % 3)));
                }
                var ws = Part(path, "xl/worksheets/sheet1.xml");
                // Overwriting the only formula leaves no f element in the sheet.
                Assert.Empty(ws.Descendants(M + "f"));
                Assert.Equal("A1:C3", (string)ws.Root.Element(M + "dimension").Attribute("ref"));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void XlsxPatcher_Rules_SharedFormulaRowOrderStyleAndCalcChain()
        {
            string path = TempXlsx(), outPath = TempXlsx();
            // A1 is the master of a shared formula over A1:A2 and A2 is its child. Row 1 carries
            // spans, row 4 has style 3 with customFormat, and the calcChain part lists A2.
            MakeXlsx(path, new[] { ("Sheet2", "<dimension ref=\"A1:C2\"/><sheetData>"
                + "<row r=\"1\" spans=\"1:3\"><c r=\"A1\"><f t=\"shared\" ref=\"A1:A2\" si=\"0\">B1*2</f><v>2</v></c><c r=\"B1\"><v>1</v></c></row>"
                + "<row r=\"2\"><c r=\"A2\"><f t=\"shared\" si=\"0\"/><v>4</v></c></row>"
                + "<row r=\"4\" s=\"3\" customFormat=\"1\"><c r=\"B4\"><v>7</v></c></row></sheetData>") },
                ("xl/calcChain.xml", "<calcChain xmlns=\"" + Main + "\"><c r=\"A2\" i=\"1\"/></calcChain>"));
            try
            {
                var p = new XlsxPatcher(path);
                // Overwriting a shared formula's master throws InvalidOperationException, and the
                // patcher stays usable for the edits that follow.
                Assert.Throws<InvalidOperationException>(() => p.SetNumber("Sheet2", 1, 1, 5));
                p.SetText("Sheet2", 2, 1, " mới ");           // a shared formula's child may be overwritten
                p.SetNumber("Sheet2", 3, 2, 9);               // a new row between 2 and 4
                p.SetNumber("sheet2", 4, 1, 8);               // a new cell before B4 takes the row's style
                // A decimal value is accepted and reads back as 12.0.
                p.SetValue(null, 4, 5, 12m);                  // no sheet name: the first sheet
                p.Clear("Sheet2", 1, 2);
                p.SetNumber("Sheet2", 4, 2, double.NaN);      // NaN clears
                Assert.Throws<ArgumentException>(() => p.SetText("Sheet9", 1, 1, "x"));
                // Rows are 1-based, so row 0 is out of range.
                Assert.Throws<ArgumentOutOfRangeException>(() => p.SetText("Sheet2", 0, 1, "x"));
                // Save with a path writes the edited package to a second file.
                p.Save(outPath);

                var ws = Part(outPath, "xl/worksheets/sheet1.xml");
                // Row 3 is inserted between rows 2 and 4, so rows stay in ascending order.
                Assert.Equal(new[] { "1", "2", "3", "4" }, ws.Descendants(M + "row").Select(r => (string)r.Attribute("r")));
                // The spans attribute on the edited row 1 is dropped.
                Assert.Null(ws.Descendants(M + "row").First().Attribute("spans"));
                var a4 = ws.Descendants(M + "c").Where(c => ((string)c.Attribute("r")).EndsWith("4")).ToList();
                // A4 goes before B4 and E4 after it, keeping the row's cells in column order.
                Assert.Equal(new[] { "A4", "B4", "E4" }, a4.Select(c => (string)c.Attribute("r")));
                // The new A4 takes the row's style 3 because the row has customFormat.
                Assert.Equal("3", (string)a4[0].Attribute("s"));
                // The only t element holds " mới ", whose spaces at both ends need
                // xml:space="preserve".
                Assert.Equal("preserve", (string)ws.Descendants(M + "t").Single().Attribute(XNamespace.Xml + "space"));
                // The dimension grows to A1:E4 to take in E4.
                Assert.Equal("A1:E4", (string)ws.Root.Element(M + "dimension").Attribute("ref"));
                using (var book = new XlsxReader(outPath))
                {
                    XlSheet s = book.Read("Sheet2", 1, 1, 10, 10);
                    // A1 keeps its cached 2.0, B1 and B4 are now empty, and A2 holds the text that
                    // replaced the shared formula's child.
                    Assert.Equal(new object[] { 2.0, null, " mới ", null, null, 9.0, 8.0, null, 12.0 },
                        new[] { (0, 0), (0, 1), (1, 0), (1, 1), (2, 0), (2, 1), (3, 0), (3, 1), (3, 4) }.Select(rc => s.Value(rc.Item1, rc.Item2)));
                }
                // The formula went, so the calculation chain goes with its relationship and content type.
                Assert.Null(Part(outPath, "xl/calcChain.xml"));
                Assert.DoesNotContain("calcChain", Part(outPath, "xl/_rels/workbook.xml.rels").ToString());
                Assert.DoesNotContain("calcChain", Part(outPath, "[Content_Types].xml").ToString());
                var wb = Part(outPath, "xl/workbook.xml").Root;
                // With the chain gone, calcPr sets fullCalcOnLoad so values are recalculated on
                // open, and it must sit right after sheets.
                Assert.Equal("1", (string)wb.Element(M + "calcPr").Attribute("fullCalcOnLoad"));
                Assert.Equal(M + "sheets", ((XElement)wb.Element(M + "calcPr").PreviousNode).Name);
            }
            finally { File.Delete(path); File.Delete(outPath); }
        }

        [Theory]
        [InlineData("'Bảng ''1'''!$A$1:D10", true, "Bảng '1'", 1, 1, 10, 4)]
        [InlineData("D10:a1", true, "", 1, 1, 10, 4)]
        [InlineData("S!B:C", true, "S", 1, 2, 1048576, 3)]
        [InlineData("AB7", true, "", 7, 28, 7, 28)]
        [InlineData("A1:B", false, "", 0, 0, 0, 0)]
        [InlineData("A0", false, "", 0, 0, 0, 0)]
        [InlineData("ABCD1", false, "", 0, 0, 0, 0)]
        [InlineData("A1:B2:C3", false, "", 0, 0, 0, 0)]
        public void XlsxPatcher_TryParseRange(string a, bool ok, string sheet, int r1, int c1, int r2, int c2)
        {
            // Corners come back 1-based and ordered low to high, so "D10:a1" gives 1, 1, 10, 4 and
            // lowercase is accepted. Doubled quotes in a quoted sheet name become single, "$" is
            // ignored, B:C spans all 1048576 rows, and a single cell gives equal corners. A corner
            // without a row, row 0, a four-letter column or three corners are rejected.
            Assert.Equal(ok, XlsxPatcher.TryParseRange(a, out var s, out var x1, out var y1, out var x2, out var y2));
            if (ok) Assert.Equal((sheet, r1, c1, r2, c2), (s, x1, y1, x2, y2));
        }

        [Fact]
        public void SpreadsheetMl_MergesStylesAndLineBreaks()
        {
            // ':' and '/' in the sheet name become '_'.
            var m = new TableModel(3, 3) { SheetName = "Bảng: 1/2" };
            // Widths are written with two decimals, so 50.126 becomes "50.13".
            m.ColWidthsPt[0] = 50.126;
            m.Merges.Add(new MergeRect(0, 0, 1, 1));
            // The open region is row 3 across all three columns.
            m.OpenRegions.Add(new MergeRect(2, 0, 2, 2));
            m.HiddenCols.Add(2);
            // The fill drops its top byte, so 0x12FF8000 becomes #FF8000, and "\r\n" in text is
            // written as "\n".
            m.SetCell(0, 0, "Dòng 1\r\nDòng 2", new CellStyle { Bold = true, FillRgb = 0x12FF8000, NumberFormat = "0.00" });
            m.SetCell(0, 2, 0.1, null);
            m.SetCell(2, 1, "x", null);
            // TableModel.Key(0, 2) marks C1 as carrying a diagonal.
            m.Diagonals[TableModel.Key(0, 2)] = true;
            var ms = new MemoryStream();
            SpreadsheetMlWriter.Write(m, ms);
            XNamespace ss = "urn:schemas-microsoft-com:office:spreadsheet";
            var doc = XDocument.Parse(Encoding.UTF8.GetString(ms.ToArray()));
            Assert.Equal("Bảng_ 1_2", (string)doc.Descendants(ss + "Worksheet").Single().Attribute(ss + "Name"));
            var cols = doc.Descendants(ss + "Column").ToList();
            Assert.Equal("50.13", (string)cols[0].Attribute(ss + "Width"));
            Assert.Equal("1", (string)cols[2].Attribute(ss + "Hidden"));
            var rows = doc.Descendants(ss + "Row").Select(r => r.Elements(ss + "Cell").ToList()).ToList();
            // Covered cells are left out; the next cell says where it is.
            Assert.Equal(new[] { "1,3", "3", "1,2,3" }, rows.Select(r => string.Join(",", r.Select(c => (string)c.Attribute(ss + "Index")))));
            var a1 = rows[0][0];
            Assert.Equal(("1", "1"), ((string)a1.Attribute(ss + "MergeAcross"), (string)a1.Attribute(ss + "MergeDown")));
            Assert.Equal("Dòng 1\nDòng 2", a1.Element(ss + "Data").Value);
            // A double is written as Number with invariant text "0.1".
            Assert.Equal(("Number", "0.1"), ((string)rows[0][1].Element(ss + "Data").Attribute(ss + "Type"), rows[0][1].Element(ss + "Data").Value));

            var styles = doc.Descendants(ss + "Style").ToDictionary(s => (string)s.Attribute(ss + "ID"));
            // St looks up a cell's Style element by its StyleID.
            XElement St(XElement cell) => styles[(string)cell.Attribute(ss + "StyleID")];
            string Borders(XElement cell) => string.Join(",", St(cell).Descendants(ss + "Border").Select(b => (string)b.Attribute(ss + "Position")));
            Assert.Equal("#FF8000", (string)St(a1).Element(ss + "Interior").Attribute(ss + "Color"));
            Assert.Equal("0.00", (string)St(a1).Element(ss + "NumberFormat").Attribute(ss + "Format"));
            Assert.Equal("1", (string)St(a1).Element(ss + "Font").Attribute(ss + "Bold"));
            // The merged A1 still gets all four sides, listed in position-name order.
            Assert.Equal("Bottom,Left,Right,Top", Borders(a1));
            // A "\" diagonal (xlsx diagonalDown) is SpreadsheetML's DiagonalLeft, from the top-left corner.
            Assert.Equal("Bottom,Left,Right,Top,DiagonalLeft", Borders(rows[0][1]));
            // Inside the open row only its outline is drawn.
            Assert.Equal(new[] { "Bottom,Left,Top", "Bottom,Top", "Bottom,Right,Top" }, rows[2].Select(Borders));
        }

        [Fact]
        public void CsvWriter_QuotesOnlyWhatNeedsIt()
        {
            var m = new TableModel(2, 4);
            m.SetCell(0, 0, "a,b", null);
            m.SetCell(0, 1, "say \"hi\"", null);
            m.SetCell(0, 3, 0.1, null);
            m.SetCell(1, 0, "2\n3", null);
            m.SetCell(1, 2, "x;y", null);
            // A field is quoted only when it holds the separator, a quote or a line break, and
            // inner quotes are doubled. Empty cells stay empty, and every row, including the last,
            // ends in CRLF. With ';' as the separator "a,b" needs no quotes.
            Assert.Equal("\"a,b\",\"say \"\"hi\"\"\",,0.1\r\n\"2\n3\",,x;y,\r\n", CsvWriter.ToCsv(m));
            Assert.StartsWith("a,b;", CsvWriter.ToCsv(m, ';'));
            string path = Path.GetTempFileName();
            try
            {
                CsvWriter.Write(m, path, ';');
                var bytes = File.ReadAllBytes(path);
                // Write puts a UTF-8 byte order mark before the same text that ToCsv returns.
                Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
                Assert.Equal(CsvWriter.ToCsv(m, ';'), Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void TableRebuiltFromDrawnLinesAndTexts()
        {
            // Drawn: a 60 × 20 table (rows 10 high, columns 20 wide) inside a frame 5 units off. The frame
            // comes in two pieces, the line x = 20 in two pieces (one reversed), x = 0 twice a hair apart,
            // and x = 40 only in the lower row, so the upper row's last two cells are one.
            var paths = new List<List<P2>>
            {
                new List<P2> { new P2(-5, -5), new P2(65, -5), new P2(65, 25) },
                new List<P2> { new P2(20, 0), new P2(20, 10) },
                new List<P2> { new P2(65, 25), new P2(-5, 25), new P2(-5, -5) },
                new List<P2> { new P2(20, 20), new P2(20, 10) },
                new List<P2> { new P2(0, 0), new P2(60, 0) }, new List<P2> { new P2(0, 10), new P2(60, 10) }, new List<P2> { new P2(60, 20), new P2(0, 20) },
                new List<P2> { new P2(0, 0), new P2(0, 20) }, new List<P2> { new P2(0.001, 20), new P2(0.001, 0) },
                new List<P2> { new P2(60, 0), new P2(60, 20) }, new List<P2> { new P2(40, 0), new P2(40, 10) },
            };
            // Each text is content, centre x, centre y and height.
            var texts = new[] { ("Tên", 10.0, 15.0, 2.5), ("Cao độ", 35.0, 15.0, 3.0), ("1.234,5", 10.0, 5.0, 2.5), ("2,5", 30.0, 5.0, 2.5), ("3", 50.0, 5.0, 2.5) };

            // The heights sorted are 2.5, 2.5, 2.5, 2.5 and 3. The middle is 2.5, and a quarter of
            // it is 0.625.
            double tol = TableGrid.Tolerance(texts.Select(t => t.Item4), 70, 30);
            Assert.Equal(0.625, tol);
            // Chain joins paths whose ends meet within tol, reversing pieces as needed, so the two
            // frame halves close into one loop and the table's outline into another.
            var chains = PolylineChainer.Chain(paths, tol);
            Assert.Equal(2, chains.Count(ch => PolylineChainer.IsClosed(ch, tol)));   // the frame and the table's outline
            // The two x = 20 pieces meet at (20, 10) and form one three-point chain.
            Assert.Single(chains, ch => ch.Count == 3 && ch.All(p => p.X == 20));
            // Each chain is cut back into segments between consecutive points.
            var segs = chains.SelectMany(ch => ch.Zip(ch.Skip(1), (a, b) => new Seg(a.X, a.Y, b.X, b.Y))).ToList();
            // FindFrame returns the indices of the frame's four segments.
            var frame = TableGrid.FindFrame(segs, tol);
            Assert.Equal(4, frame.Count);
            var inner = segs.Where((s, i) => !frame.Contains(i)).ToList();
            var vertical = inner.Where(s => Math.Abs(s.X1 - s.X2) < tol).ToList();
            // The lines at x = 0 and x = 0.001 collapse into one column line.
            var xs = ExcelTableSizing.CollapseClose(vertical.Select(s => s.X1).Distinct().OrderBy(x => x).ToList(), tol);
            var ys = ExcelTableSizing.CollapseClose(inner.Where(s => Math.Abs(s.Y1 - s.Y2) < tol).Select(s => s.Y1).Distinct().OrderBy(y => y).ToList(), tol);
            Assert.Equal(new[] { 0.0, 20, 40, 60 }, xs);
            Assert.Equal(new[] { 0.0, 10, 20 }, ys);

            // Rows count from the top; an inner column line missing at a row's middle merges the two cells.
            int rows = ys.Count - 1, cols = xs.Count - 1;
            var merges = new List<MergeRect>();
            for (int r = 0; r < rows; r++)
                for (int c = 1; c < cols; c++)
                {
                    // ym is the middle height of row r counted from the top. For r = 0 it is (20 +
                    // 10) / 2 = 15, where x = 40 has no line, so columns 2 and 3 of that row
                    // merge.
                    double ym = (ys[rows - r] + ys[rows - r - 1]) / 2;
                    if (!vertical.Any(s => Math.Abs(s.X1 - xs[c]) < tol && Math.Min(s.Y1, s.Y2) < ym && Math.Max(s.Y1, s.Y2) > ym))
                        merges.Add(new MergeRect(r, c - 1, r, c));
                }
            // 11 divided by the middle text height 2.5 is 4.4.
            double scale = ExcelTableSizing.ScaleFromTextHeight(texts.Select(t => t.Item4), null, 11);
            Assert.Equal(4.4, scale, 9);
            var m = new TableModel(rows, cols);
            m.Merges.AddRange(MergeNormalizer.Normalize(merges, rows, cols));
            // Rows are 10 units high, so each becomes 44 pt, and 20-unit columns become 88 pt.
            for (int r = 0; r < rows; r++) m.RowHeightsPt[r] = ExcelTableSizing.ToRowHeight((ys[rows - r] - ys[rows - r - 1]) * scale);
            for (int c = 0; c < cols; c++) m.ColWidthsPt[c] = (xs[c + 1] - xs[c]) * scale;
            // These sizes fit the row and column limits, so FitScale keeps the scale unchanged.
            Assert.Equal(scale, ExcelTableSizing.FitScale(m.RowHeightsPt.Select(h => h / scale).ToList(), m.ColWidthsPt.Select(w => w / scale).ToList(), scale, ExcelTableSizing.DefaultColumnUnitA, ExcelTableSizing.DefaultColumnUnitB), 9);

            var sep = NumberParser.Detect(texts.Select(t => t.Item1));
            // rowAt counts down from rows because y grows upward while rows count from the top.
            // Interp puts y = 15 at 0.5, truncated to row 0, and x = 35 at 1.75, column 1.
            double[] colAt = Enumerable.Range(0, xs.Count).Select(i => (double)i).ToArray(), rowAt = Enumerable.Range(0, ys.Count).Select(i => (double)(rows - i)).ToArray();
            foreach (var t in texts)
                m.SetCell((int)GridMap.Interp(ys.ToArray(), rowAt, t.Item3), (int)GridMap.Interp(xs.ToArray(), colAt, t.Item2), TableModel.SmartValue(t.Item1, sep), null);

            // "1.234,5" is evidence of a comma decimal mark, so "2,5" reads as 2.5.
            Assert.Equal(DecimalSep.Comma, sep);
            Assert.Equal("R1C2:R1C3", m.Merges.Single().ToString());
            Assert.True(MergeNormalizer.Validate(m, out var err), err);
            // The merged cell at (0, 2) stays empty.
            Assert.Equal(new object[] { "Tên", "Cao độ", null, 1234.5, 2.5, 3.0 }, Enumerable.Range(0, 6).Select(i => m.GetCell(i / 3, i % 3)?.Value));
            Assert.Equal(new[] { 44.0, 44 }, m.RowHeightsPt);
            // Even with 0 passed as the first unit, the width comes out as (88 − 3.75) / 5.25.
            Assert.Equal((88 - 3.75) / 5.25, ExcelTableSizing.ToColumnWidth(m.ColWidthsPt[0], 0, ExcelTableSizing.DefaultColumnUnitB), 9);
        }

        [Fact]
        public void PolylineChainer_AttachesAtEitherEndWithoutTouchingInput()
        {
            var a = new List<P2> { new P2(1, 0), new P2(2, 0) };
            var paths = new List<List<P2>>
            {
                a,
                new List<P2> { new P2(3, 0), new P2(2, 0.05) },      // tail to tail: reversed
                new List<P2> { new P2(0, 0), new P2(1, 0) },         // tail of this to head
                new List<P2> { new P2(0, 0), new P2(-1, 0) },        // head to head: reversed
                new List<P2> { new P2(3, 0), new P2(4, 0) },         // tail to head
                new List<P2> { new P2(9, 9) },                       // too short: dropped
                new List<P2> { new P2(7, 7), new P2(8, 8) },
            };
            // Ends within 0.1 join, so (2, 0.05) meets (2, 0).
            var chains = PolylineChainer.Chain(paths, 0.1);
            Assert.Equal(2, chains.Count);
            // The five segments join into one chain from −1 to 4 whatever their direction. (7,
            // 7)–(8, 8) stands alone, and the single-point path is dropped.
            Assert.Equal(new[] { -1.0, 0, 1, 2, 3, 4 }, chains[0].Select(p => p.X));
            // Chain leaves the input lists unchanged.
            Assert.Equal(2, a.Count);
            Assert.False(PolylineChainer.IsClosed(chains[0], 0.1));
            // A ring counts as closed when its last point lies within tol of its first, as (0.05,
            // −0.05) does of (0, 0).
            Assert.True(PolylineChainer.IsClosed(new List<P2> { new P2(0, 0), new P2(1, 0), new P2(0, 1), new P2(0.05, -0.05) }, 0.1));
            // Two equal points are not a closed ring.
            Assert.False(PolylineChainer.IsClosed(new List<P2> { new P2(0, 0), new P2(0, 0) }, 0.1));
        }

        [Fact]
        public void TableGrid_FrameOnlyWhenInnerLinesStayOff()
        {
            // The outer lines of a bare 2 × 2 grid are cell borders: inner lines end on them.
            var grid = new List<Seg> { new Seg(0, 0, 20, 0), new Seg(0, 10, 20, 10), new Seg(0, 20, 20, 20), new Seg(0, 0, 0, 20), new Seg(10, 0, 10, 20), new Seg(20, 0, 20, 20) };
            Assert.Empty(TableGrid.FindFrame(grid, 0.5));
            // Two nested frames around it, the outer in pieces, are both peeled.
            var framed = grid.Concat(new[] { new Seg(-2, -2, 22, -2), new Seg(22, -2, 22, 22), new Seg(22, 22, -2, 22), new Seg(-2, 22, -2, -2),
                new Seg(-4, -4, 10, -4), new Seg(10, -4, 24, -4), new Seg(24, -4, 24, 24), new Seg(24, 24, -4, 24), new Seg(-4, 24, -4, -4) }).ToList();
            // Indices 6 to 14 are the nine segments of both frames.
            Assert.Equal(Enumerable.Range(6, 9), TableGrid.FindFrame(framed, 0.5).OrderBy(i => i));
            // A frame with a gap is no frame.
            framed[14] = new Seg(-4, 24, -4, 5);
            // With the outer frame broken, nothing is returned, not even the inner frame.
            Assert.Empty(TableGrid.FindFrame(framed, 0.5));
            // Heights that are not positive fall back to 3 for this 1000 × 500 extent.
            Assert.Equal(3, TableGrid.Tolerance(new[] { 0.0, -1 }, 1000, 500));
            // 3 / 4 = 0.75.
            Assert.Equal(0.75, TableGrid.Tolerance(new[] { 4, 1.0, 2, 3 }, 1000, 500));   // the upper middle height
        }

        [Fact]
        public void MergeNormalizer_UnitesChainsAndValidates()
        {
            // Rectangles that share a cell unite into their bounding box. (0,0)–(0,1) and
            // (0,1)–(1,1) give rows 0–1 and columns 0–1, which then covers (1,0) and takes in
            // (1,0)–(2,0), ending at R1C1:R3C2. (2,2)–(3,5) is cut to the 4 × 4 grid, and (4,4)
            // lies outside and is dropped.
            var n = MergeNormalizer.Normalize(new[] { new MergeRect(0, 0, 0, 1), new MergeRect(2, 2, 3, 5), new MergeRect(0, 1, 1, 1), new MergeRect(1, 0, 2, 0), new MergeRect(4, 4, 4, 4) }, 4, 4);
            // ToString writes 1-based R…C… corners.
            Assert.Equal(new[] { "R1C1:R3C2", "R3C3:R4C4" }, n.Select(r => r.ToString()));

            var m = new TableModel(3, 3);
            m.Merges.Add(new MergeRect(0, 0, 1, 1));
            m.SetCell(0, 0, "giữ", null);
            // A covered cell that has only a style still passes.
            m.SetCell(1, 1, null, new CellStyle());
            Assert.True(MergeNormalizer.Validate(m, out var err));
            m.SetCell(1, 1, 5.0, null);
            // A value in a covered cell fails, and the message names that cell.
            Assert.False(MergeNormalizer.Validate(m, out err));
            Assert.Contains("R2C2", err);
            m.SetCell(1, 1, null, null);
            m.Merges.Add(new MergeRect(1, 1, 2, 2));
            // Overlapping merges are rejected.
            Assert.False(MergeNormalizer.Validate(m, out err));
            Assert.Contains("chồng nhau", err);
            m.Merges[1] = new MergeRect(2, 2, 2, 3);
            // A merge reaching past the grid edge is rejected.
            Assert.False(MergeNormalizer.Validate(m, out err));
            Assert.Contains("ra ngoài", err);
        }

        [Fact]
        public void ExcelTableSizing_CollapseScaleAndFit()
        {
            // The first and last values are always kept, and an inner value within tol of a
            // neighbour is dropped: 0.6 goes, in {0, 5, 5.3} the 5 goes, and {0, 0.2} stays whole.
            Assert.Equal(new[] { 0.0, 1.2 }, ExcelTableSizing.CollapseClose(new List<double> { 0, 0.6, 1.2 }, 1));
            Assert.Equal(new[] { 0.0, 5.3 }, ExcelTableSizing.CollapseClose(new List<double> { 0, 5, 5.3 }, 1));
            Assert.Equal(new[] { 0.0, 0.2 }, ExcelTableSizing.CollapseClose(new List<double> { 0, 0.2 }, 1));
            // The upper middle of 2, 2.5, 3 and 4 is 3, which gives 11 / 3.
            Assert.Equal(11 / 3.0, ExcelTableSizing.ScaleFromTextHeight(new[] { 4, 2.5, 2, 3 }, null, 11), 9);
            Assert.Equal(1.4 * 11 / 5, ExcelTableSizing.ScaleFromTextHeight(new double[0], new[] { 8, 5.0, 0 }, -1), 9);
            // With no heights at all the scale is 1.
            Assert.Equal(1, ExcelTableSizing.ScaleFromTextHeight(null, null, 11));
            // 100 × 10 = 1000 pt passes the 409 pt row cap, so the scale drops to 409 / 100.
            Assert.Equal(409 / 100.0, ExcelTableSizing.FitScale(new[] { 100.0 }, new[] { 10.0 }, 10, 5.25, 3.75), 9);
            // 1000 × 10 passes the widest column, 255 characters or 255 × 5.25 + 3.75 pt, so the
            // scale becomes that width over 1000.
            Assert.Equal((255 * 5.25 + 3.75) / 1000, ExcelTableSizing.FitScale(new[] { 1.0 }, new[] { 1000.0 }, 10, 5.25, 3.75), 9);
            // ToColumnWidth caps at 255 characters and floors at 0.1.
            Assert.Equal(new[] { 255, 0.1 }, new[] { ExcelTableSizing.ToColumnWidth(5000, 5.25, 3.75), ExcelTableSizing.ToColumnWidth(1, 5.25, 3.75) });
            // ToRowHeight caps at 409 and floors at 1.
            Assert.Equal(new[] { 409, 1.0 }, new[] { ExcelTableSizing.ToRowHeight(1000), ExcelTableSizing.ToRowHeight(0) });
        }

        [Theory]
        [InlineData(-5, -10)]   // before the first point: the first interval extended
        [InlineData(5, 10)]
        [InlineData(40, 60)]    // past the last point: the last interval extended
        [InlineData(10, 20)]
        public void GridMap_InterpolatesAndExtends(double v, double expected)
        {
            // Between points the map is linear, and outside them the nearest interval's slope
            // continues. −5 uses the slope 2 of 0→0, 10→20 and gives −10. 40 uses the slope 1.5 of
            // 30→45 and gives 60.
            Assert.Equal(expected, GridMap.Interp(new[] { 0.0, 10, 20, 30 }, new[] { 0.0, 20, 30, 45 }, v), 9);
        }

        [Fact]
        public void GridMap_DegenerateAxes()
        {
            // A single point shifts by slope 1, so 100 + (10 − 3) = 107. No points leave the value
            // as it is. With a repeated x the first match wins, so 1 maps to 5.
            Assert.Equal(107, GridMap.Interp(new[] { 3.0 }, new[] { 100.0 }, 10));
            Assert.Equal(10, GridMap.Interp(new double[0], new double[0], 10));
            Assert.Equal(5, GridMap.Interp(new[] { 0.0, 1, 1 }, new[] { 0.0, 5, 9 }, 1));
        }

        [Theory]
        [InlineData("1.234,50", DecimalSep.Unknown, 1234.5, "#,##0.00", false)]
        [InlineData("1,234.5", DecimalSep.Unknown, 1234.5, "#,##0.0", false)]
        [InlineData("1.234.567", DecimalSep.Unknown, 1234567.0, "#,##0", false)]
        [InlineData(" -3,25 ", DecimalSep.Unknown, -3.25, "0.00", false)]
        [InlineData("+42", DecimalSep.Unknown, 42.0, "0", false)]
        [InlineData("1,234", DecimalSep.Unknown, null, null, true)]
        [InlineData("1,234", DecimalSep.Dot, 1234.0, "#,##0", false)]
        [InlineData("1,234", DecimalSep.Comma, 1.234, "0.000", false)]
        [InlineData("1234,567", DecimalSep.Dot, null, null, false)]
        [InlineData("007", DecimalSep.Dot, null, null, false)]
        [InlineData("12:30", DecimalSep.Dot, null, null, false)]
        [InlineData("1,", DecimalSep.Dot, null, null, false)]
        [InlineData("1234567890123456", DecimalSep.Dot, null, null, false)]
        public void NumberParser_ReadsTypedNumbers(string text, DecimalSep sep, double? value, string format, bool ambiguous)
        {
            // The format records grouping and the number of decimals seen, so "1.234,50" gives
            // "#,##0.00". "1,234" is ambiguous under Unknown and is not parsed, while Dot or Comma
            // settles it. Comma groups that are not three digits, a leading zero, a colon, a
            // trailing mark and 16 digits are all rejected.
            bool ok = NumberParser.TryParse(text, sep, out double v, out string f, out bool amb);
            Assert.Equal((value != null, format, ambiguous), (ok, f, amb));
            if (ok) Assert.Equal(value.Value, v, 12);
        }

        [Fact]
        public void NumberParser_EvidenceAndDetect()
        {
            // Both marks together show which one is decimal, repeated dots can only be grouping,
            // "3.25" has two decimals so its dot is decimal, and "1,234" says nothing.
            Assert.Equal("Dot Comma Comma Dot Unknown Unknown",
                string.Join(" ", new[] { "1,234.5", "1.234,5", "1.234.567", "3.25", "1,234", "abc" }.Select(NumberParser.Evidence)));
            // As the cases read, one comma against one dot ties to Unknown, and two dots against
            // one comma give Dot.
            Assert.Equal(DecimalSep.Unknown, NumberParser.Detect(new[] { "1,5", "2.5", "7" }));
            Assert.Equal(DecimalSep.Dot, NumberParser.Detect(new[] { "1,5", "2.5", "3.75" }));
            Assert.Equal(DecimalSep.Unknown, NumberParser.Detect(null));
        }

        [Fact]
        public void NumberFormat_RoundTripsTypedNumbers()
        {
            // As typed in a drawing with the comma mark, and rendered back with its format in vi-VN.
            var vi = new CultureInfo("vi-VN");
            foreach (var text in new[] { "1.234,50", "3,5", "1.234.567", "12" })
            {
                Assert.True(NumberParser.TryParse(text, DecimalSep.Comma, out double v, out string f, out _));
                // Formatting the parsed value with its own format under vi-VN gives back the exact
                // typed text.
                Assert.Equal(text, ExcelNumberFormat.Format(v, f, vi));
            }
        }

        [Theory]
        [InlineData(1234.5, null, "1234.5")]
        [InlineData(1234.5, "Standard", "1,234.50")]
        [InlineData(0.125, "PERCENT", "12.50%")]
        [InlineData(1, "Yes/No", "Yes")]
        [InlineData(0, "on/off", "Off")]
        [InlineData(3.14159, "@", "3.14159")]
        [InlineData(-5, "0;(0)", "(5)")]
        [InlineData(-5, "0;;0", "-5")]
        [InlineData(0, "0.0;(0.0);\"-\"", "-")]
        [InlineData(1234.5, "[Red]#,##0.0_);[Blue](#,##0.0)", "1,234.5")]
        [InlineData(5, "0.0 \"a;b\"", "5.0 a;b")]
        [InlineData(45000.5, "dd/mm/yyyy hh:mm", "15/03/2023 12:00")]
        [InlineData(45000.75, "h:mm", "18:00")]
        [InlineData(45000, "Short Date", "03/15/2023")]
        public void ExcelNumberFormat_Renders(double v, string format, string expected)
        {
            // A null format gives plain invariant text, and named formats match without regard to
            // case. "@" shows the number as it is. A negative uses the second section, "0;;0"
            // still gives "-5", and zero uses the third. Colour tags are dropped, and quoted
            // literals may hold ';'. Serial day numbers render as dates and their fraction as time
            // of day, so .75 becomes 18:00.
            Assert.Equal(expected, ExcelNumberFormat.Format(v, format, CultureInfo.InvariantCulture));
        }
    }
}
