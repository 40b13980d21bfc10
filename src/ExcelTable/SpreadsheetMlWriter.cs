/*
 * Writes a TableModel as one SpreadsheetML XML workbook with a single worksheet. A first pass
 * finds each merge's top-left anchor and marks the other cells it spans as covered. A second pass
 * gives each uncovered cell a style ID, and cells with the same style key and border mask share
 * one ID. Only after both passes is the XML written. The Styles element comes before the
 * Worksheet, so every ID must be known before writing starts. Covered cells get no Cell element,
 * and the anchor's merge attributes stand for them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace MIVELIA.ExcelTable {
    /// <summary>
    /// Serializes a <see cref="TableModel"/> to SpreadsheetML, Excel's single-file XML
    /// workbook format. Borders, alignment and rotation are emitted as styles, and
    /// line breaks inside a cell's text are kept.
    /// </summary>
    public static class SpreadsheetMlWriter {
        /// <summary>
        /// Namespace for every element, and for the attributes written with the ss prefix.
        /// </summary>
        private const string Ss = "urn:schemas-microsoft-com:office:spreadsheet";

        public static void Write(TableModel model, string path) {
            // File.Create replaces any existing file, and the using block closes it once the
            // stream overload returns.
            using (var fs = File.Create(path))
                Write(model, fs);
        }

        public static void Write(TableModel model, Stream stream) {
            // True for every cell of a merge except its anchor. For example, a merge from (0,0) to
            // (1,2) marks five of its six cells.
            var covered = new bool[model.Rows, model.Cols];
            // Keyed by the anchor cell. If two merges share an anchor, the later one replaces the
            // earlier.
            var mergeAt = new Dictionary<long, MergeRect>();
            foreach (var m in model.Merges) {
                mergeAt[TableModel.Key(m.R1, m.C1)] = m;
                for (int r = m.R1; r <= m.R2; r++)
                    for (int c = m.C1; c <= m.C2; c++)
                        if (r != m.R1 || c != m.C1) covered[r, c] = true;
            }

            // Build the de-duplicated style set: a (style, border-mask) pair maps to one
            // emitted Style so identical cells share a single style ID.
            var styleIds = new Dictionary<string, string>();
            // Holds the unique styles in first-seen order, which is also the order their Style
            // elements are written.
            var styles = new List<Tuple<string, CellStyle, int>>();
            var emptyStyle = new CellStyle();
            // Returns the ID for a style and border-mask pair. New pairs get s1, s2 and so on,
            // numbered by the count of styles found so far.
            Func<CellStyle, int, string> styleId = (CellStyle st, int mask) => {
                // A cell with no style uses the default CellStyle, so all such cells share one ID
                // per border mask.
                st = st ?? emptyStyle;
                string key = st.Key + "|b" + mask;
                string id;
                if (!styleIds.TryGetValue(key, out id)) {
                    id = "s" + (styles.Count + 1);
                    styleIds[key] = id;
                    styles.Add(Tuple.Create(id, st, mask));
                }
                return id;
            };

            // Filled before any XML is written, so the Styles list is complete when it is emitted.
            var cellStyleId = new string[model.Rows, model.Cols];
            for (int r = 0; r < model.Rows; r++)
                for (int c = 0; c < model.Cols; c++) {
                    if (covered[r, c]) continue;
                    MergeRect m;
                    // A cell that anchors no merge is treated as a one-cell merge, so BorderMask
                    // always gets a rectangle.
                    if (!mergeAt.TryGetValue(TableModel.Key(r, c), out m)) m = new MergeRect(r, c, r, c);
                    var cell = model.GetCell(r, c);
                    // Borders come from the whole merged area; diagonals come from the anchor cell
                    // only. Bits: 1 top, 2 bottom, 4 left, 8 right, 16 diagonal left (\), 32 diagonal
                    // right (/).
                    cellStyleId[r, c] = styleId(cell?.Style, model.BorderMask(m) | model.DiagonalMask(r, c));
                }

            // Line ends are written as character entities so they survive in cell text.
            var settings = new XmlWriterSettings {
                Encoding = new UTF8Encoding(false),
                Indent = false,
                NewLineHandling = NewLineHandling.Entitize
            };
            using (var x = XmlWriter.Create(stream, settings)) {
                x.WriteStartDocument();
                // Marks the XML as an Excel sheet so Office opens it in Excel.
                x.WriteProcessingInstruction("mso-application", "progid=\"Excel.Sheet\"");
                x.WriteStartElement("Workbook", Ss);
                // Declares the ss prefix for the spreadsheet namespace used by every attribute
                // below.
                x.WriteAttributeString("xmlns", "ss", null, Ss);

                x.WriteStartElement("Styles", Ss);
                foreach (var rec in styles) WriteStyle(x, rec.Item1, rec.Item2, rec.Item3);
                x.WriteEndElement();

                x.WriteStartElement("Worksheet", Ss);
                x.WriteAttributeString("Name", Ss, SafeSheetName(model.SheetName));
                x.WriteStartElement("Table", Ss);
                // The full grid size is given, including covered cells that get no Cell element.
                x.WriteAttributeString("ExpandedColumnCount", Ss, model.Cols.ToString(CultureInfo.InvariantCulture));
                x.WriteAttributeString("ExpandedRowCount", Ss, model.Rows.ToString(CultureInfo.InvariantCulture));

                for (int c = 0; c < model.Cols; c++) {
                    x.WriteStartElement("Column", Ss);
                    x.WriteAttributeString("Index", Ss, (c + 1).ToString(CultureInfo.InvariantCulture));
                    // With autofit off, the Width below is kept as given.
                    x.WriteAttributeString("AutoFitWidth", Ss, "0");
                    x.WriteAttributeString("Width", Ss, Num(model.ColWidthsPt[c]));
                    if (model.HiddenCols.Contains(c)) x.WriteAttributeString("Hidden", Ss, "1");
                    x.WriteEndElement();
                }

                // Each Row and Cell carries an explicit Index. This keeps a cell in its own column
                // even when covered cells before it were skipped.
                for (int r = 0; r < model.Rows; r++) {
                    x.WriteStartElement("Row", Ss);
                    x.WriteAttributeString("Index", Ss, (r + 1).ToString(CultureInfo.InvariantCulture));
                    x.WriteAttributeString("AutoFitHeight", Ss, "0");
                    x.WriteAttributeString("Height", Ss, Num(model.RowHeightsPt[r]));
                    for (int c = 0; c < model.Cols; c++) {
                        if (covered[r, c]) continue;
                        var cell = model.GetCell(r, c);
                        x.WriteStartElement("Cell", Ss);
                        x.WriteAttributeString("Index", Ss, (c + 1).ToString(CultureInfo.InvariantCulture));
                        x.WriteAttributeString("StyleID", Ss, cellStyleId[r, c]);
                        MergeRect m;
                        if (mergeAt.TryGetValue(TableModel.Key(r, c), out m)) {
                            // Merge spans count the extra columns or rows beyond the anchor. For
                            // example, C1=1 and C2=3 give MergeAcross 2.
                            if (m.C2 > m.C1) x.WriteAttributeString("MergeAcross", Ss, (m.C2 - m.C1).ToString(CultureInfo.InvariantCulture));
                            if (m.R2 > m.R1) x.WriteAttributeString("MergeDown", Ss, (m.R2 - m.R1).ToString(CultureInfo.InvariantCulture));
                        }
                        if (cell?.Value != null) {
                            x.WriteStartElement("Data", Ss);
                            // Doubles are written with round-trip formatting in the invariant
                            // culture. Any other value is converted to text and written as a
                            // String.
                            if (cell.Value is double v) {
                                x.WriteAttributeString("Type", Ss, "Number");
                                x.WriteString(v.ToString("R", CultureInfo.InvariantCulture));
                            } else {
                                x.WriteAttributeString("Type", Ss, "String");
                                // CleanXml has already turned every line end into a line feed.
                                // Each break is then written as a character entity so an XML
                                // reader does not normalise it away.
                                var lines = CleanXml(Convert.ToString(cell.Value, CultureInfo.InvariantCulture)).Split('\n');
                                for (int li = 0; li < lines.Length; li++) {
                                    if (li > 0) x.WriteCharEntity('\n');
                                    x.WriteString(lines[li]);
                                }
                            }
                            x.WriteEndElement();
                        }
                        x.WriteEndElement();
                    }
                    x.WriteEndElement();
                }

                x.WriteEndElement(); // Table
                x.WriteEndElement(); // Worksheet
                x.WriteEndElement(); // Workbook
                x.WriteEndDocument();
            }
        }

        private static void WriteStyle(XmlWriter w, string id, CellStyle st, int borderMask) {
            w.WriteStartElement("Style", Ss);
            w.WriteAttributeString("ID", Ss, id);

            w.WriteStartElement("Alignment", Ss);
            if (st.HAlign != CellHAlign.General) w.WriteAttributeString("Horizontal", Ss, st.HAlign.ToString());
            // The enum names are written as the attribute values. Vertical is always given;
            // Horizontal only when it is not General.
            w.WriteAttributeString("Vertical", Ss, st.VAlign.ToString());
            if (st.Wrap) w.WriteAttributeString("WrapText", Ss, "1");
            // Rotate is written only when it is nonzero. Zero leaves the text unrotated.
            if (st.Rotate != 0) w.WriteAttributeString("Rotate", Ss, st.Rotate.ToString(CultureInfo.InvariantCulture));
            w.WriteEndElement();

            if (borderMask != 0) {
                w.WriteStartElement("Borders", Ss);
                // Sets the order of the Border elements. Each bit set in the mask adds one thin
                // continuous border at that position.
                var positions = new[] {
                    Tuple.Create("Bottom", TableModel.EdgeBottom),
                    Tuple.Create("Left", TableModel.EdgeLeft),
                    Tuple.Create("Right", TableModel.EdgeRight),
                    Tuple.Create("Top", TableModel.EdgeTop),
                    Tuple.Create("DiagonalLeft", TableModel.EdgeDiagDown),
                    Tuple.Create("DiagonalRight", TableModel.EdgeDiagUp)
                };
                foreach (var p in positions) {
                    if ((borderMask & p.Item2) == 0) continue;
                    string pos = p.Item1;
                    w.WriteStartElement("Border", Ss);
                    w.WriteAttributeString("Position", Ss, pos);
                    w.WriteAttributeString("LineStyle", Ss, "Continuous");
                    w.WriteAttributeString("Weight", Ss, "1");
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }

            // The Font element is written only when at least one font property is set.
            if (!string.IsNullOrEmpty(st.FontName) || st.Bold || st.Italic || st.SizePt > 0) {
                w.WriteStartElement("Font", Ss);
                if (!string.IsNullOrEmpty(st.FontName)) w.WriteAttributeString("FontName", Ss, st.FontName);
                if (st.SizePt > 0) w.WriteAttributeString("Size", Ss, Num(st.SizePt));
                if (st.Bold) w.WriteAttributeString("Bold", Ss, "1");
                if (st.Italic) w.WriteAttributeString("Italic", Ss, "1");
                w.WriteEndElement();
            }

            if (st.FillRgb != null) {
                w.WriteStartElement("Interior", Ss);
                // Only the low 24 bits are kept, as six hex digits. For example, 0x1234ABCD
                // becomes #34ABCD.
                w.WriteAttributeString("Color", Ss, "#" + ((uint)st.FillRgb.Value & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture));
                w.WriteAttributeString("Pattern", Ss, "Solid");
                w.WriteEndElement();
            }

            // The format code is copied unchanged. Empty or null means no NumberFormat element.
            if (!string.IsNullOrEmpty(st.NumberFormat)) {
                w.WriteStartElement("NumberFormat", Ss);
                w.WriteAttributeString("Format", Ss, st.NumberFormat);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// Rounds to two decimals and drops trailing zeros, so 12.0 gives 12 and 12.50 gives 12.5.
        /// </summary>
        private static string Num(double v) => System.Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>Drop what XML cannot hold: surrogates that are not part of a valid pair and
        /// control characters other than tab, line feed and carriage return. Carriage returns are
        /// then turned into line feeds.</summary>
        private static string CleanXml(string s) {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++) {
                // A high surrogate followed by a matching low surrogate is copied as a pair. A
                // lone surrogate fails IsXmlChar and is dropped.
                if (i + 1 < s.Length && XmlConvert.IsXmlSurrogatePair(s[i + 1], s[i])) {
                    sb.Append(s[i]).Append(s[i + 1]);
                    i++;
                } else if (XmlConvert.IsXmlChar(s[i]))
                    sb.Append(s[i]);
            }
            // CR LF pairs are replaced first, so a Windows line end becomes one break, not two.
            return sb.ToString().Replace("\r\n", "\n").Replace('\r', '\n');
        }

        /// <summary>Excel sheet names forbid : \ / ? * [ ], a quote at either end and more than
        /// 31 characters.</summary>
        public static string SafeSheetName(string name) {
            // Null, empty or blank names fall back to the default sheet name.
            if (string.IsNullOrWhiteSpace(name)) name = "MIVELIA";
            foreach (char c in "[]:*?/\\") name = name.Replace(c, '_');
            // Quotes and spaces are trimmed together, then the name is cut to 31 characters.
            name = name.Trim('\'', ' ');
            if (name.Length > 31) name = name.Substring(0, 31);
            return name.Length == 0 ? "MIVELIA" : name;
        }
    }
}
