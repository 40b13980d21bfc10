/*
 * Converts a road design to and from LandXML 1.2. Build turns a LandXmlRoad into a document with a
 * metric units header, stake points, one alignment with its horizontal geometry, profile and cross
 * sections, and any surfaces copied from stored XML; Write saves that document to disk. Read goes
 * the other way: it picks one alignment, parses each CoordGeom element into an Elem with unit
 * tangents at both ends, groups the curved elements into clusters, and rebuilds a DesignPI list
 * framed by the start and end points, along with the ground and PVI lists. Both directions keep
 * northing before easting through P and Pt, and invariant-culture numbers through N and D.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    /// <summary>
    /// Chuẩn LandXML 1.2. Phân thầu: bên A xuất thiết kế A → bên B
    /// nhập (hiện/xuất lại) → đối chiếu → xuất thiết kế B. "Hiểu lẫn nhau" = đi
    /// theo chuẩn này. Xuất: tim tuyến CoordGeom (Line/Curve/Spiral), trắc dọc
    /// (đường tự nhiên + PVI + ParaCurve), điểm cọc, mặt cắt. Nhập: dựng lại
    /// DesignPI + Pvi + đường tự nhiên.
    /// Quy ước tọa độ: LandXML viết (northing,easting) = (Y,X).
    /// </summary>
    public static class LandXml
    {
        /// <summary>
        /// Every element is created and looked up in this namespace, so Read does not find elements
        /// written under any other namespace.
        /// </summary>
        public static readonly XNamespace Ns = "http://www.landxml.org/schema/LandXML-1.2";
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>
        /// Writes at most six decimals with trailing zeros dropped and '.' as the separator:
        /// 12.5000004 becomes "12.5" and 3.0 becomes "3".
        /// </summary>
        static string N(double v) => v.ToString("0.######", IC);
        /// <summary>
        /// Y is written first: V2(X=500, Y=1200) becomes "1200 500". Pt reads the pair back in the
        /// same order.
        /// </summary>
        static string P(V2 p) => N(p.Y) + " " + N(p.X);   // northing easting

        // ------------------------------------------------------------- EXPORT

        public static XDocument Build(LandXmlRoad r)
        {
            // The date and time attributes come from the local clock at build time, so two exports
            // of the same road differ in these attributes.
            var root = new XElement(Ns + "LandXML",
                new XAttribute("version", "1.2"),
                new XAttribute("date", DateTime.Now.ToString("yyyy-MM-dd", IC)),
                new XAttribute("time", DateTime.Now.ToString("HH:mm:ss", IC)),
                new XElement(Ns + "Units", new XElement(Ns + "Metric",
                    new XAttribute("areaUnit", "squareMeter"), new XAttribute("linearUnit", "meter"),
                    new XAttribute("volumeUnit", "cubicMeter"), new XAttribute("temperatureUnit", "celsius"),
                    new XAttribute("pressureUnit", "milliBars"), new XAttribute("angularUnit", "decimal degrees"),
                    new XAttribute("directionUnit", "decimal degrees"))),
                new XElement(Ns + "Application", new XAttribute("name", "MIVELIA TKD"),
                    new XAttribute("manufacturer", "Sample Works"), new XAttribute("version", "0.4")));

            // Stake points are written only when there is at least one stake; otherwise no
            // CgPoints element appears.
            if (r.Stakes != null && r.Stakes.Count > 0)
            {
                var pts = new XElement(Ns + "CgPoints", new XAttribute("name", r.Name + " - Coc"));
                var used = new HashSet<string>(StringComparer.Ordinal);
                foreach (var s in r.Stakes)
                {
                    // A stake without a name is labelled by its formatted station.
                    var nm = s.Name ?? DFormat.Km(s.Station);
                    // Point names must be unique, so repeats get a counter suffix: three stakes
                    // named "C1" become "C1", "C1_2" and "C1_3".
                    var uniq = nm; int k = 2; while (!used.Add(uniq)) uniq = nm + "_" + (k++);
                    // When there is no ZAtStation delegate, or it returns NaN, the point is
                    // written with northing and easting only.
                    double z = r.ZAtStation != null ? r.ZAtStation(s.Station) : double.NaN;
                    var el = new XElement(Ns + "CgPoint",
                        new XAttribute("name", uniq), new XAttribute("desc", DFormat.Km(s.Station)),
                        P(s.Point) + (double.IsNaN(z) ? "" : " " + N(z)));
                    pts.Add(el);
                }
                root.Add(pts);
            }

            // The Alignments element is added even when the horizontal path is missing or empty;
            // in that case it has no children.
            var aligns = new XElement(Ns + "Alignments", new XAttribute("name", r.Name));
            var path = r.Horizontal?.Path;
            if (path != null && !path.IsEmpty)
            {
                var al = new XElement(Ns + "Alignment",
                    new XAttribute("name", r.Name), new XAttribute("length", N(path.Length)),
                    new XAttribute("staStart", N(r.StartStation)));
                var cg = new XElement(Ns + "CoordGeom");
                // Segments are written in path order, so an importer rebuilds the same chain.
                foreach (var seg in path.Segs) cg.Add(Element(seg));
                al.Add(cg);
                // A Profile element is added even when there is no ground line and no vertical
                // design; it is then empty.
                al.Add(Profile(r));
                if (r.Cross != null && r.Cross.Count > 0) al.Add(CrossSects(r.Cross));
                aligns.Add(al);
            }
            root.Add(aligns);

            // SurfaceXml must be a whole LandXML document. Only its Surfaces element in this
            // namespace is deep-copied into the output, and text that does not parse makes
            // XDocument.Parse throw.
            if (!string.IsNullOrEmpty(r.SurfaceXml))
            {
                var src = XDocument.Parse(r.SurfaceXml).Root;
                var sfs = src?.Element(Ns + "Surfaces");
                if (sfs != null) root.Add(new XElement(sfs));
            }

            return new XDocument(new XDeclaration("1.0", "UTF-8", null), root);
        }

        public static void Write(LandXmlRoad r, string path)
        {
            var doc = Build(r);
            // The encoder is created without a byte-order mark, and the output is indented.
            var settings = new System.Xml.XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false), Indent = true };
            using (var w = System.Xml.XmlWriter.Create(path, settings)) doc.Save(w);
        }

        /// <summary>
        /// Intersects the lines p + u·t and q + v·s using 2D cross products. For example, p=(0,0),
        /// u=(1,0), q=(10,5), v=(0,1) gives den=1 and t=10, which returns (10,0). Near-parallel
        /// directions (|den| &lt; 1e-12) fall back to the midpoint of p and q.
        /// </summary>
        static V2 Intersect(V2 p, V2 u, V2 q, V2 v)
        {
            double den = u.X * v.Y - u.Y * v.X;
            if (Math.Abs(den) < 1e-12) return (p + q) * 0.5;
            var w = q - p;
            double t = (w.X * v.Y - w.Y * v.X) / den;
            return p + u * t;
        }

        static XElement Element(Seg g)
        {
            if (g.IsLine)
                return new XElement(Ns + "Line", new XAttribute("length", N(g.Length)),
                    new XElement(Ns + "Start", P(g.A)), new XElement(Ns + "End", P(g.B)));

            // An infinite radius is written as "INF", which D turns back into +∞ on import.
            string Rr(double x) => double.IsInfinity(x) ? "INF" : N(x);
            // The PI is where the tangent at the segment's start meets the tangent at its end. It
            // is written for arcs and spirals, and Read uses a spiral's PI to recover that
            // spiral's end tangents.
            var pi = Intersect(g.A, g.Tangent(0), g.B, g.Tangent(1));
            // The arc's direction comes from the sign of Sweep: positive is written as ccw, zero
            // or negative as cw.
            if (g.IsArc)
                return new XElement(Ns + "Curve", new XAttribute("rot", g.Sweep > 0 ? "ccw" : "cw"),
                    new XAttribute("crvType", "arc"), new XAttribute("radius", N(g.Radius)),
                    new XAttribute("length", N(g.Length)), new XElement(Ns + "Start", P(g.A)),
                    new XElement(Ns + "Center", P(g.Center)), new XElement(Ns + "End", P(g.B)),
                    new XElement(Ns + "PI", P(pi)));

            // spiral: bán kính đầu/cuối = A2/|ΔL|, vô hạn ở đầu mút thẳng.
            double r0 = Math.Abs(g.SpiralL0) < 1e-9 ? double.PositiveInfinity : g.SpiralA2 / Math.Abs(g.SpiralL0);
            // For example, with SpiralA2 = 3600, SpiralL0 = 0 and SpiralL1 = 60, radiusStart is
            // "INF" and radiusEnd is 60.
            double r1 = Math.Abs(g.SpiralL1) < 1e-9 ? double.PositiveInfinity : g.SpiralA2 / Math.Abs(g.SpiralL1);
            return new XElement(Ns + "Spiral", new XAttribute("length", N(g.Length)),
                new XAttribute("radiusStart", Rr(r0)), new XAttribute("radiusEnd", Rr(r1)),
                new XAttribute("rot", g.Deflection > 0 ? "ccw" : "cw"),
                new XAttribute("spiType", "clothoid"),
                new XElement(Ns + "Start", P(g.A)), new XElement(Ns + "PI", P(pi)),
                new XElement(Ns + "End", P(g.B)));
        }

        /// <summary>
        /// The ground line is written as station–elevation pairs only when it has at least two
        /// points. Each design vertex is written as one ProfAlign child.
        /// </summary>
        static XElement Profile(LandXmlRoad r)
        {
            var prof = new XElement(Ns + "Profile", new XAttribute("name", r.Name));
            if (r.Ground != null && r.Ground.Count >= 2)
                prof.Add(new XElement(Ns + "ProfSurf", new XAttribute("name", "Tu nhien"),
                    new XElement(Ns + "PntList2D",
                        string.Join(" ", r.Ground.Select(g => N(g.S) + " " + N(g.Z))))));

            var v = r.Vertical;
            if (v != null && !v.IsEmpty)
            {
                var pa = new XElement(Ns + "ProfAlign", new XAttribute("name", "Duong do"));
                for (int i = 0; i < v.Pvis.Count; i++)
                {
                    var P0 = v.Pvis[i];
                    // A vertex gets a ParaCurve when some curve's Index equals the vertex's
                    // position. Only the curve length is written; Read derives the radius again
                    // from that length and the adjacent grades.
                    var curve = v.Curves.FirstOrDefault(c => c.Index == i);
                    if (curve != null)
                        pa.Add(new XElement(Ns + "ParaCurve", new XAttribute("length", N(curve.L)),
                            N(P0.S) + " " + N(P0.Z)));
                    else
                        pa.Add(new XElement(Ns + "PVI", N(P0.S) + " " + N(P0.Z)));
                }
                prof.Add(pa);
            }
            return prof;
        }

        /// <summary>
        /// Each section carries its station and an optional name. When it has a design, it also
        /// carries cut and fill areas rounded to 4 decimals and a design surface. Each surface
        /// point is written X first, then Y.
        /// </summary>
        static XElement CrossSects(List<CrossSectionResult> secs)
        {
            var cs = new XElement(Ns + "CrossSects");
            foreach (var q in secs)
            {
                var s = new XElement(Ns + "CrossSect", new XAttribute("sta", N(q.Station)));
                if (!string.IsNullOrEmpty(q.Name)) s.Add(new XAttribute("name", q.Name));
                if (q.HasDesign)
                {
                    s.Add(new XAttribute("areaCut", N(Math.Round(q.Cut, 4))));
                    s.Add(new XAttribute("areaFill", N(Math.Round(q.Fill, 4))));
                }
                // The ground surface is written only when it has two or more points, while the
                // design surface is written whenever HasDesign is true.
                if (q.Ground.Count >= 2)
                    s.Add(new XElement(Ns + "CrossSectSurf", new XAttribute("name", "Tu nhien"),
                        new XElement(Ns + "PntList2D", string.Join(" ",
                            q.Ground.Select(p => N(p.X) + " " + N(p.Y))))));
                if (q.HasDesign)
                    s.Add(new XElement(Ns + "CrossSectSurf", new XAttribute("name", "Thiet ke"),
                        new XElement(Ns + "PntList2D", string.Join(" ",
                            q.Design.Select(p => N(p.X) + " " + N(p.Y))))));
                cs.Add(s);
            }
            return cs;
        }

        // -------------------------------------------------------------- IMPORT

        public sealed class ReadResult
        {
            public string Name;
            public double StartStation;
            /// <summary>
            /// Filled in order: the start point of the first element, one PI per group, then the
            /// end point of the last element.
            /// </summary>
            public List<DesignPI> PIs = new List<DesignPI>();
            public List<RoadPvi> Pvis = new List<RoadPvi>();
            public List<GroundPoint> Ground = new List<GroundPoint>();
            /// <summary>
            /// Unsupported or missing parts are reported here rather than thrown.
            /// </summary>
            public List<string> Warnings = new List<string>();
        }

        /// <summary>
        /// Returns def when the attribute is missing or does not parse; "abc" gives NaN with the
        /// default. "INF" in any letter case gives +∞.
        /// </summary>
        static double D(XAttribute a, double def = double.NaN)
        {
            if (a == null) return def;
            var s = a.Value.Trim();
            if (s.Equals("INF", StringComparison.OrdinalIgnoreCase)) return double.PositiveInfinity;
            return double.TryParse(s, NumberStyles.Float, IC, out double v) ? v : def;
        }
        /// <summary>
        /// The first token is northing (Y) and the second is easting (X); a third token, such as an
        /// elevation, is ignored. Fewer than two tokens give a NaN point, and a non-numeric token
        /// makes double.Parse throw.
        /// </summary>
        static V2 Pt(XElement e)
        {
            var t = (e?.Value ?? "").Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return t.Length >= 2 ? new V2(double.Parse(t[1], IC), double.Parse(t[0], IC)) : new V2(double.NaN, double.NaN);
        }
        /// <summary>
        /// Splits on whitespace and commas. A token that is not a number throws.
        /// </summary>
        static List<double> Nums(string s) => (s ?? "")
            .Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => double.Parse(x, IC)).ToList();

        /// <summary>
        /// TA and TB are unit tangent directions at the element's start and end. R keeps its
        /// infinite default unless the element is a Curve.
        /// </summary>
        sealed class Elem // phần tử đã giải, mô tả trực tiếp
        {
            public string Kind; public V2 A, B;
            public double R0, R1, Len;       // spiral (∞ nếu đầu mút thẳng)
            public double R = double.PositiveInfinity; public V2 TA, TB;
        }

        public static ReadResult Read(string path, string alignmentName = null)
        {
            var doc = XDocument.Load(path);
            var r = new ReadResult();
            // With no name given, this takes the first Alignment anywhere in the document;
            // otherwise it takes the first one whose name matches exactly.
            var al = doc.Descendants(Ns + "Alignment")
                .FirstOrDefault(a => alignmentName == null || (string)a.Attribute("name") == alignmentName);
            if (al == null) { r.Warnings.Add("Không có Alignment trong tệp."); return r; }
            r.Name = (string)al.Attribute("name");
            // staStart defaults to 0 when it is missing or unreadable.
            r.StartStation = D(al.Attribute("staStart"), 0);

            var elems = new List<Elem>();
            var cg = al.Element(Ns + "CoordGeom");
            foreach (var e in cg?.Elements() ?? Enumerable.Empty<XElement>())
            {
                var g = new Elem
                {
                    Kind = e.Name.LocalName, A = Pt(e.Element(Ns + "Start")), B = Pt(e.Element(Ns + "End")),
                    Len = D(e.Attribute("length"), 0),
                };
                // A line's tangent is the same at both ends, pointing from A to B.
                if (g.Kind == "Line") { g.TA = g.TB = (g.B - g.A).Unit; }
                else if (g.Kind == "Curve")
                {
                    var c = Pt(e.Element(Ns + "Center"));
                    // When the radius attribute is missing or unreadable, the radius is taken as
                    // the distance from the center to the start point.
                    g.R = D(e.Attribute("radius"), double.NaN);
                    if (double.IsNaN(g.R)) g.R = c.DistTo(g.A);
                    int s = (string)e.Attribute("rot") == "cw" ? -1 : 1;
                    // Each tangent is perpendicular to its radius vector, and s flips that
                    // perpendicular for clockwise arcs, so both tangents follow the direction of
                    // travel.
                    g.TA = ((g.A - c).Perp * s).Unit; g.TB = ((g.B - c).Perp * s).Unit;
                }
                else if (g.Kind == "Spiral")
                {
                    var pi = Pt(e.Element(Ns + "PI"));
                    g.R0 = D(e.Attribute("radiusStart"), double.NaN);
                    g.R1 = D(e.Attribute("radiusEnd"), double.NaN);
                    // The start tangent points toward the PI and the end tangent points away from
                    // it. R0 and R1 stay NaN when their attributes are missing.
                    g.TA = (pi - g.A).Unit; g.TB = (g.B - pi).Unit;
                }
                else { r.Warnings.Add("Bỏ phần tử CoordGeom lạ: " + g.Kind); continue; }
                elems.Add(g);
            }
            if (elems.Count == 0) { r.Warnings.Add("Alignment không có CoordGeom."); return r; }

            // Gom thành cụm cong-có-đường-cong → 1 DesignPI mỗi cụm.
            var groups = new List<List<Elem>>();
            List<Elem> cur = null;
            Elem prev = null;
            foreach (var g in elems)
            {
                Elem before = prev; prev = g;
                if (g.Kind == "Line")
                {
                    // Two lines meeting at an angle are a vertex without a curve: a PI with R = 0.
                    if (before != null && before.Kind == "Line" && Math.Abs(before.TB.Cross(g.TA)) > 1e-9) groups.Add(new List<Elem> { before, g });
                    // Any line closes the open group, so the next curved element starts a new one.
                    cur = null; continue;
                }
                // A new group starts when none is open, when a spiral begins at infinite radius,
                // when a second arc would join, or when the previous spiral ended at infinite
                // radius. For example, Spiral(INF→200), Curve R200, Spiral(200→INF),
                // Spiral(INF→300) gives one group of three, and the fourth spiral opens another.
                if (cur == null ||
                    (g.Kind == "Spiral" && double.IsInfinity(g.R0)) ||                 // bắt đầu clothoid thường
                    (g.Kind == "Curve" && cur.Any(x => x.Kind == "Curve")) ||          // đường cong thứ 2 cùng cụm → cụm mới
                    (cur.Last().Kind == "Spiral" && double.IsInfinity(cur.Last().R1)))
                { cur = new List<Elem>(); groups.Add(cur); }
                cur.Add(g);
            }

            r.PIs.Add(new DesignPI { Point = elems[0].A });
            foreach (var grp in groups)
            {
                var first = grp[0]; var last = grp[grp.Count - 1];
                // The group's PI is where its entry tangent meets its exit tangent.
                var pi = Intersect(first.A, first.TA, last.B, last.TB);
                var curve = grp.FirstOrDefault(x => x.Kind == "Curve");
                // A group holds an arc or a spiral, or is two lines meeting at an angle (R = 0).
                // Without an arc, R is the smallest spiral radius, and an INF end yields the
                // finite one.
                double R = curve != null ? curve.R : grp.Where(x => x.Kind == "Spiral").Select(x => Math.Min(x.R0, x.R1)).DefaultIfEmpty(0).Min();
                // L1 counts only when the group opens with a spiral from infinite radius, and L2
                // only when it closes with a spiral to infinite radius.
                double L1 = first.Kind == "Spiral" && double.IsInfinity(first.R0) ? first.Len : 0;
                double L2 = last.Kind == "Spiral" && double.IsInfinity(last.R1) ? last.Len : 0;
                // Equal lengths store L2 as -1: L1=60 and L2=60 give -1, while L1=60 and L2=80
                // give 80.
                r.PIs.Add(new DesignPI { Point = pi, R = R, L1 = L1, L2 = Math.Abs(L1 - L2) < 1e-9 ? -1 : L2 });
            }
            r.PIs.Add(new DesignPI { Point = elems[elems.Count - 1].B });

            // Trắc dọc.
            var prof = al.Element(Ns + "Profile");
            // Only the first ProfSurf of the first Profile is read as the ground line.
            var gs = prof?.Element(Ns + "ProfSurf")?.Element(Ns + "PntList2D");
            if (gs != null)
            {
                var n = Nums(gs.Value);
                // Numbers are taken in station–elevation pairs, and an odd trailing number is
                // dropped.
                for (int i = 0; i + 1 < n.Count; i += 2) r.Ground.Add(new GroundPoint(n[i], n[i + 1], null));
            }
            var pal = prof?.Element(Ns + "ProfAlign");
            if (pal != null)
            {
                var raw = pal.Elements().ToList();
                var parsed = new List<KeyValuePair<RoadPvi, double>>(); // (PVI, chiều dài ParaCurve tại PVI đó)
                foreach (var e in raw)
                {
                    var nm = Nums(e.Value);
                    // Children with fewer than two numbers are skipped without a warning.
                    if (nm.Count < 2) continue;
                    double lc = e.Name.LocalName == "ParaCurve" ? D(e.Attribute("length"), 0) : 0;
                    if (e.Name.LocalName == "PVI" || e.Name.LocalName == "ParaCurve")
                        parsed.Add(new KeyValuePair<RoadPvi, double>(new RoadPvi(nm[0], nm[1], 0), lc));
                    else r.Warnings.Add("Bỏ " + e.Name.LocalName + " trong ProfAlign (chỉ hỗ trợ PVI, ParaCurve).");
                }
                for (int i = 0; i < parsed.Count; i++)
                {
                    var pvi = parsed[i].Key;
                    // A radius is derived only for a ParaCurve with positive length that has a
                    // vertex on each side, because both grades are needed.
                    if (parsed[i].Value > 0 && i > 0 && i + 1 < parsed.Count)
                    {
                        var a = parsed[i - 1].Key; var b = parsed[i + 1].Key;
                        double sin = (pvi.Z - a.Z) / (pvi.S - a.S), sout = (b.Z - pvi.Z) / (b.S - pvi.S);
                        // The radius is the curve length divided by the grade change. For example,
                        // (0,10), (100,12) and (200,11) give grades 0.02 and -0.01, so the change
                        // is 0.03; with L=90, R=3000.
                        double alg = Math.Abs(sout - sin);
                        // The result is rounded to 3 decimals. When the grade change is about
                        // zero, R stays as constructed.
                        if (alg > 1e-9) pvi.R = Math.Round(parsed[i].Value / alg, 3);
                    }
                    r.Pvis.Add(pvi);
                }
            }
            return r;
        }
    }
}
