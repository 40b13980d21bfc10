using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using SPoint = System.Drawing.Point;
using SSize = System.Drawing.Size;

namespace MIVELIA.Tin
{
    // =====================================================================
    // BỘ ĐẶT NHÃN THU GỌN — tránh văn bản high-density overlap.
    //   Mỗi nhãn là 1 ô chữ nhật đã chiếm chỗ. Một điểm sẽ thử 8 chỗ xoay
    //   quanh nó (0.25h lề, ưu tiên trên-phải) và chỉ lấy ô đầu tiên KHÔNG
    //   lồng nhau. Nếu cả 8 chỗ đều bị chiếm (cụm điểm cực dày) thì thử tiếp
    //   3 vòng xa hơn và trả cờ dùng đường dẫn; hết chỗ thì vẫn ghi nhãn ở
    //   chỗ đầu tiên — không bỏ mất điểm.
    //   Lưới băm 4·cao chữ → mỗi ô chỉ gần vài ô lưới, nhanh cả khi hàng
    //   chục nghìn.
    // =====================================================================
    public sealed class LabelPlacer
    {
        private readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
        private readonly List<(double x0, double y0, double x1, double y1)> boxes
            = new List<(double, double, double, double)>();
        private readonly double cell;
        private bool hasOrigin; private double gx0, gy0;

        /// <summary>
        /// Cells are four text heights wide. The 1e-6 floor keeps the division in Cells finite when
        /// the height is zero or negative.
        /// </summary>
        public LabelPlacer(double textHeight) { cell = Math.Max(1e-6, textHeight * 4.0); }
        /// <summary>
        /// Packs the signed cell column into the high 32 bits and the row, reinterpreted as
        /// unsigned, into the low 32 bits, so negative indices still give distinct keys.
        /// </summary>
        private long Key(int i, int j) { return ((long)i << 32) ^ (uint)j; }
        private void Cells(double x0, double y0, double x1, double y1, Action<long> act)
        {
            // The grid origin is fixed at the lower-left of the first box queried or added. Boxes
            // left of or below it get negative cell indices, which Math.Floor keeps correct.
            if (!hasOrigin) { gx0 = x0; gy0 = y0; hasOrigin = true; }
            int i0 = (int)Math.Floor((x0 - gx0) / cell), i1 = (int)Math.Floor((x1 - gx0) / cell);
            int j0 = (int)Math.Floor((y0 - gy0) / cell), j1 = (int)Math.Floor((y1 - gy0) / cell);
            for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++) act(Key(i, j));
        }

        public bool IsFree(double x0, double y0, double x1, double y1)
        {
            bool free = true;
            Cells(x0, y0, x1, y1, delegate(long k)
            {
                // The delegate cannot break out of the cell loop, so once a hit is found the
                // remaining cells return at once.
                List<int> l; if (!free || !grid.TryGetValue(k, out l)) return;
                foreach (int bi in l)
                {
                    var b = boxes[bi];
                    // The comparisons are strict, so boxes that only share an edge count as free.
                    if (b.x0 < x1 && x0 < b.x1 && b.y0 < y1 && y0 < b.y1) { free = false; return; }
                }
            });
            return free;
        }

        public void Add(double x0, double y0, double x1, double y1)
        {
            int id = boxes.Count; boxes.Add((x0, y0, x1, y1));
            // A box is listed in every cell it spans, so a query only needs the cells of its own
            // extent.
            Cells(x0, y0, x1, y1, delegate(long k)
            {
                List<int> l; if (!grid.TryGetValue(k, out l)) grid[k] = l = new List<int>(); l.Add(id);
            });
        }

        // 8 vị trí thử quanh điểm: kề, xa dần — trả góc dưới-trái của nhãn
        public (double x, double y, bool leader) Place(double px, double py,
                                                    double w, double h)
        {
            // The returned flag is true only when a ring position was taken.
            double a = 0.25 * h;
            // pass 1: kề (0.25h), xoay quanh.
            var tries = new[]
            {
                (a, a),                 // trên bên phải
                (-w - a, a),            // trên bên trái
                (a, -h - a),            // dưới bên phải
                (-w - a, -h - a),       // dưới bên trái
                (-w / 2,  a),           // trên giữa
                (-w / 2, -h - a),       // dưới giữa
                (a, -h / 2), (-w - a, -h / 2)   // hai bên giữa
            };
            foreach (var t in tries)
            {
                double x = px + t.Item1, y = py + t.Item2;
                if (IsFree(x, y, x + w, y + h)) { Add(x, y, x + w, y + h); return (x, y, false); }
            }
            // pass 2 (cụm dày): 3 vòng, bán kính vòng·1.5·(h + w/2), 8 tia mỗi vòng
            for (int ring = 1; ring <= 3; ring++)
            {
                // Example: h = 2 and w = 6 give radii 7.5, 15 and 22.5. The π/8 offset puts the
                // eight centres at 22.5°, 67.5° and so on.
                double r = ring * 1.5 * (h + w / 2);
                for (int k = 0; k < 8; k++)
                {
                    double ang = k * Math.PI / 4 + Math.PI / 8;
                    double cx = px + r * Math.Cos(ang), cy = py + r * Math.Sin(ang);
                    double x = cx - w / 2, y = cy - h / 2;
                    if (IsFree(x, y, x + w, y + h))
                    { Add(x, y, x + w, y + h); return (x, y, true); }
                }
            }
            // The fallback box is still recorded so later labels steer around it, even though it
            // may overlap.
            Add(px + a, py + a, px + a + w, py + a + h);
            return (px + a, py + a, false);       // vẫn ghi: không bỏ sót điểm
        }
    }

    /// <summary>Nhập file điểm: Điểm Tên, X (E), Y (N), Z, Mã.</summary>
    public static class PointFile
    {
        public sealed class Row { public string Name, Code; public double X, Y, Z; }

        public static List<Row> Parse(string text, bool northFirst, out int skipped)
        {
            var rows = new List<Row>(); skipped = 0;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim().TrimEnd('\r');
                if (line.Length == 0) continue;
                // Delimiter priority is semicolon, then tab, then comma when the line has at least
                // two, otherwise runs of spaces.
                string[] f = line.Contains(';') ? line.Split(';')
                            : (line.Contains('\t') ? line.Split('\t')
                               : (line.Count(c => c == ',') >= 2 ? line.Split(',')
                                                                 : line.Split(new[] { ' ' },
                                                                        StringSplitOptions.RemoveEmptyEntries)));
                f = f.Select(s => s.Trim()).ToArray();
                // When commas separate fields they cannot be decimal marks. Otherwise TryNum turns
                // "12,5" into 12.5.
                bool commaSep = !line.Contains(';') && !line.Contains('\t') && line.Count(c => c == ',') >= 2;
                Func<string, double?> Num = delegate(string s)
                {
                    double v; return TryNum(s, commaSep, out v) ? (double?)v : null;
                };
                // Tìm 3 số liên tiếp đầu tiên (x, y, z); ô ngay trước đó là tên
                // điểm, không có thì tự sinh tên theo thứ tự.
                int numStart = -1;
                for (int i = 0; i + 2 < f.Length; i++)
                    if (Num(f[i]) != null && Num(f[i + 1]) != null && Num(f[i + 2]) != null)
                    {
                        // Dòng bắt đầu bằng 4 số: số đầu tiên là tên điểm.
                        if (i == 0 && f.Length >= 4 && Num(f[3]) != null) numStart = 1;
                        else numStart = i; break; }
                // A line without three consecutive numbers is counted here, not rejected with an
                // error.
                if (numStart < 0) { skipped++; continue; }
                double v0 = Num(f[numStart]).Value, v1 = Num(f[numStart + 1]).Value, v2 = Num(f[numStart + 2]).Value;
                rows.Add(new Row
                {
                    Name = numStart > 0 ? f[numStart - 1] : (rows.Count + 1).ToString(CultureInfo.InvariantCulture),
                    X = northFirst ? v1 : v0, Y = northFirst ? v0 : v1, Z = v2,
                    Code = f.Length > numStart + 3 ? string.Join(" ", f.Skip(numStart + 3)) : ""
                });
            }
            return rows;
        }

        private static bool TryNum(string s, bool commaIsSeparator, out double v)
        {
            s = s.Trim().Trim('"');
            if (!commaIsSeparator) s = s.Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        /// <summary>Ghi mặt TIN ra LandXML 1.2.</summary>
        public static string ToLandXml(TinSurface s, string name, string description = "")
        {
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            // Date and time are the local clock time, written with invariant formatting.
            sb.AppendLine("<LandXML xmlns=\"http://www.landxml.org/schema/LandXML-1.2\" version=\"1.2\" date=\""
                          + DateTime.Now.ToString("yyyy-MM-dd", inv) + "\" time=\""
                          + DateTime.Now.ToString("HH:mm:ss", inv) + "\">");
            sb.AppendLine("  <Units><Metric areaUnit=\"squareMeter\" linearUnit=\"meter\" volumeUnit=\"cubicMeter\" temperatureUnit=\"celsius\" pressureUnit=\"milliBars\" angularUnit=\"decimal degrees\" directionUnit=\"decimal degrees\"/></Units>");
            sb.AppendLine("  <Application name=\"MIVELIA NSCD\" manufacturer=\"Sample Survey Tools\"/>");
            sb.AppendLine("  <Surfaces>");
            sb.AppendLine("    <Surface name=\"" + Esc(name) + "\" desc=\"" + Esc(description) + "\">");
            sb.AppendLine("      <Definition surfType=\"TIN\">");
            sb.AppendLine("        <Pnts>");
            // Vertex ids are 1-based and follow vertex order. The face loop adds 1 to the same
            // indices so the two stay in step.
            for (int i = 0; i < s.VertexCount; i++)
            {
                TPoint p = s.Vertex(i);
                // Trong LandXML, <P> = N E Z.
                sb.Append("          <P id=\"").Append(i + 1).Append("\">")
                  .Append(p.Y.ToString("0.0000", inv)).Append(' ')
                  .Append(p.X.ToString("0.0000", inv)).Append(' ')
                  .Append(p.Z.ToString("0.0000", inv)).AppendLine("</P>");
            }
            sb.AppendLine("        </Pnts>");
            sb.AppendLine("        <Faces>");
            for (int i = 0; i < s.TriangleCount; i++)
                sb.Append("          <F>").Append(s.TriVertex(i, 0) + 1).Append(' ')
                  .Append(s.TriVertex(i, 1) + 1).Append(' ')
                  .Append(s.TriVertex(i, 2) + 1).AppendLine("</F>");
            sb.AppendLine("        </Faces>");
            sb.AppendLine("      </Definition>");
            sb.AppendLine("    </Surface>");
            sb.AppendLine("  </Surfaces>");
            sb.AppendLine("</LandXML>");
            return sb.ToString();
        }
        /// <summary>
        /// Ampersand must be replaced first, or the entities added after it would be escaped again.
        /// </summary>
        private static string Esc(string s) { return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;"); }
    }
}
