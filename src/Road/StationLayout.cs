using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.Road
{
    /// <summary>Vị trí ghi chú cắt dọc trên tim. Lõi tính toán thuần.</summary>
    public struct StationMark
    {
        public double Station;
        public StationKind Kind;
        public string Name;
        /// <summary>Bán kính cong đang áp dụng.</summary>
        public double Radius;
        /// <summary>Góc chuyển hướng của đường cong hoặc tại đỉnh.</summary>
        public double Deflection;

        public override string ToString() { return (string.IsNullOrEmpty(Name) ? "" : Name + " ") + Alignment.FormatKm(Station, "0.00"); }
    }

    public sealed class StationLayoutOptions
    {
        /// <summary>Khoảng cách giữa các cọc chi tiết; 0 = không sinh.</summary>
        public double Detail;
        public bool StartEnd = true;
        public bool Km = true;
        public bool H = true;
        public bool CurvePoints = true;
        public bool Vertices = true;
        /// <summary>Khoảng cách tối thiểu giữa 2 ghi chú; mốc ưu tiên cao hơn được giữ.</summary>
        public double MinGap = 0.5;
        /// <summary>Bỏ góc chuyển hướng quá nhỏ, tránh sinh nhiều "Đỉnh" vì nhiễu vài giây.</summary>
        public double MinDeflection = 0.0001;
    }

    public static class StationLayout
    {
        /// <summary>
        /// Here a higher value wins, unlike Stake merging, where the lower Priority is placed
        /// first.
        /// </summary>
        static int Priority(StationKind k)
        {
            switch (k)
            {
                case StationKind.Start:
                case StationKind.End:
                    return 5;
                case StationKind.Km: return 4;
                case StationKind.CurveStart:
                case StationKind.CurveMid:
                case StationKind.CurveEnd:
                case StationKind.Vertex:
                    return 3;
                case StationKind.H: return 2;
                default: return 1;
            }
        }

        public static List<StationMark> Generate(Alignment al, StationLayoutOptions o, double? from = null, double? to = null)
        {
            o = o ?? new StationLayoutOptions();
            var res = new List<StationMark>();
            if (al == null || al.Path.IsEmpty) return res;
            // The requested range is clamped to the alignment; an empty intersection yields no
            // marks.
            double s0 = Math.Max(al.StartStation, from ?? al.StartStation), s1 = Math.Min(al.EndStation, to ?? al.EndStation);
            if (s1 < s0) return res;
            if (o.StartEnd)
            {
                // Start and end use the alignment's own stations. The range filter below drops
                // them when they fall outside from..to.
                res.Add(new StationMark { Station = al.StartStation, Kind = StationKind.Start, Name = "ĐT" });
                res.Add(new StationMark { Station = al.EndStation, Kind = StationKind.End, Name = "CT" });
            }
            if (o.Km || o.H)
            {
                // With H off, stepping by 1000 visits only kilometre stations.
                double step = o.H ? 100.0 : 1000.0;
                for (double s = Math.Ceiling((s0 - 1e-6) / step) * step; s <= s1 + 1e-6; s += step)
                {
                    // s accumulates float error, so the 100 m index is rounded rather than
                    // truncated. For example, s 2300 gives n 23 and the name H3.
                    long n = (long)Math.Round(s / 100.0);
                    bool km = n % 10 == 0;
                    if (km && o.Km) res.Add(new StationMark { Station = s, Kind = StationKind.Km, Name = "Km" + (n / 10) });
                    else if (!km && o.H) res.Add(new StationMark { Station = s, Kind = StationKind.H, Name = "H" + Math.Abs(n % 10) });
                }
            }
            // A Detail spacing of 0 disables detail marks. Multiples are counted from station 0,
            // not from s0.
            if (o.Detail > 1e-6)
            {
                for (double s = Math.Ceiling((s0 - 1e-6) / o.Detail) * o.Detail; s <= s1 + 1e-6; s += o.Detail)
                    res.Add(new StationMark { Station = s, Kind = StationKind.Detail, Name = "" });
            }
            if (o.CurvePoints || o.Vertices) AddGeometry(al, o, res);
            // chỉ giữ mốc trong khoảng đã yêu cầu
            res = res.Where(m => m.Station >= s0 - 1e-6 && m.Station <= s1 + 1e-6).ToList();
            return Merge(res, o.MinGap);
        }

        static void AddGeometry(Alignment al, StationLayoutOptions o, List<StationMark> res)
        {
            var seg = al.Path.Segs;
            int seq = 0, vtx = 0;
            for (int i = 0; i < seg.Count; i++)
            {
                var s = seg[i];
                if (s.IsArc)
                {
                    int j = i;
                    // Consecutive arcs with the same turning side, centre and radius (within 1e-6
                    // × max(1, R)) form one curve. A curve split into several arc segments
                    // therefore gets a single TĐ/P/TC set.
                    while (j + 1 < seg.Count && seg[j + 1].IsArc && Math.Sign(seg[j + 1].Bulge) == Math.Sign(s.Bulge)
                           && seg[j + 1].Center.DistTo(s.Center) < 1e-6 * Math.Max(1.0, s.Radius)
                           && Math.Abs(seg[j + 1].Radius - s.Radius) < 1e-6 * Math.Max(1.0, s.Radius)) j++;
                    seq++;
                    if (o.CurvePoints)
                    {
                        double a = al.StartStation + al.Path.SegStart(i), b = al.StartStation + al.Path.SegEnd(j);
                        // Deflection is the summed sweep of all merged segments. P sits at the
                        // station midpoint of the curve.
                        double delta = 0; for (int k = i; k <= j; k++) delta += seg[k].Sweep;
                        res.Add(new StationMark { Station = a, Kind = StationKind.CurveStart, Name = "TĐ" + seq, Radius = s.Radius, Deflection = delta });
                        res.Add(new StationMark { Station = 0.5 * (a + b), Kind = StationKind.CurveMid, Name = "P" + seq, Radius = s.Radius, Deflection = delta });
                        res.Add(new StationMark { Station = b, Kind = StationKind.CurveEnd, Name = "TC" + seq, Radius = s.Radius, Deflection = delta });
                    }
                    // Skip the segments already merged into this curve.
                    i = j;
                    continue;
                }
                // Đỉnh chuyển hướng giữa hai đoạn thẳng: góc giữa tiếp tuyến cuối đoạn này và tiếp tuyến đầu đoạn kế.
                if (o.Vertices && i + 1 < seg.Count && !seg[i + 1].IsArc)
                {
                    // A vertex is produced only where two straight segments meet directly; a line
                    // next to an arc produces none. Turns smaller than MinDeflection are ignored.
                    double d = Geo.NormPi(seg[i + 1].Tangent(0).Angle - s.Tangent(1).Angle);
                    if (Math.Abs(d) >= o.MinDeflection)
                    {
                        vtx++;
                        res.Add(new StationMark { Station = al.StartStation + al.Path.SegEnd(i), Kind = StationKind.Vertex, Name = "Đ" + vtx, Deflection = d });
                    }
                }
            }
        }

        public static List<StationMark> Merge(List<StationMark> marks, double minGap)
        {
            var sorted = marks.Select((m, i) => (m, i)).OrderBy(x => x.m.Station).ThenByDescending(x => Priority(x.m.Kind)).ThenBy(x => x.i).Select(x => x.m).ToList();
            var res = new List<StationMark>();
            foreach (var m in sorted)
            {
                // The gap is measured to the last kept mark, and a closer mark with higher
                // priority replaces it. For example, detail at 999.8 then Km at 1000.0 with MinGap
                // 0.5 keeps only the Km. A mark of equal or lower priority is dropped.
                if (res.Count > 0 && m.Station - res[res.Count - 1].Station < minGap)
                {
                    // Mốc ưu tiên cao hơn thay thế mốc liền trước.
                    if (Priority(m.Kind) > Priority(res[res.Count - 1].Kind)) res[res.Count - 1] = m;
                    continue;
                }
                res.Add(m);
            }
            return res;
        }
    }

    /// <summary>Tọa độ trên trải thẳng: S = sta, O = lệch ngang.</summary>
    public struct SO
    {
        public readonly double S, O;
        public SO(double s, double o) { S = s; O = o; }
        public override string ToString() { return RoadNum.Fmt(S, "0.###") + "/" + RoadNum.Fmt(O, "0.###"); }
    }

    /// <summary>Ánh xạ [S, O] ↔ WCS. KS và KO do caller truyền theo tỉ lệ bản vẽ.</summary>
    public sealed class StraightMap
    {
        public V2 Base;
        public double S0;
        public bool Vertical;
        /// <summary>Đơn vị WCS trên một mét dọc tuyến.</summary>
        public double KS = 1;
        /// <summary>Đơn vị WCS trên một mét lệch ngang.</summary>
        public double KO = 1;

        public V2 ToXY(SO p) { return ToXY(p.S, p.O); }

        public V2 ToXY(double s, double o)
        {
            // Horizontal: S runs along +X and +O along +Y. Vertical: S runs along +Y and +O along
            // -X. In both, +O stays to the left of +S. Example (horizontal, Base (0,0), S0 1000,
            // KS = KO = 1): (1050, 2) maps to (50, 2).
            return Vertical ? new V2(Base.X - o * KO, Base.Y + (s - S0) * KS) : new V2(Base.X + (s - S0) * KS, Base.Y + o * KO);
        }

        public SO ToSO(V2 p)
        {
            // This is the exact inverse of ToXY; KS and KO must be non-zero.
            return Vertical ? new SO(S0 + (p.Y - Base.Y) / KS, -(p.X - Base.X) / KO) : new SO(S0 + (p.X - Base.X) / KS, (p.Y - Base.Y) / KO);
        }

        /// <summary>Hướng trục S trong bản vẽ: ngang (0) hoặc dọc (π/2).</summary>
        public double AxisAngle { get { return Vertical ? Math.PI / 2 : 0.0; } }
    }

    /// <summary>Trải thẳng: chuyển hình học mặt bằng sang hệ [S, O] theo đường tim và cắt theo lưới.</summary>
    public static class Unfold
    {
        public static SO Point(Alignment al, V2 p, out bool outside)
        {
            var h = al.Path.Project(p, true);
            // outside flags points whose projection falls beyond either end of the path, with a
            // 1e-6 tolerance.
            outside = h.S < -1e-6 || h.S > al.Path.Length + 1e-6;
            return new SO(h.S + al.StartStation, h.Offset);
        }

        public static SO Point(Alignment al, V2 p) { bool o; return Point(al, p, out o); }

        /// <summary>Góc quay khi xoay thẳng: vẫn +O vuông góc +S và không đảo gương trái/phải.</summary>
        public static double Rotation(Alignment al, double station, double planAngle, StraightMap map)
        {
            // Subtracting the alignment direction straightens the object; adding AxisAngle turns
            // it onto the S axis of the map.
            return Geo.NormPi(planAngle - al.DirectionAt(station) + (map == null ? 0 : map.AxisAngle));
        }

        /// <summary>Mật độ dày chuỗi điểm thành bước cố định. closed=true dày cả cạnh nối điểm cuối về điểm đầu.</summary>
        public static List<V2> Densify(IList<V2> pts, double step, bool closed = false)
        {
            var res = new List<V2>();
            if (pts == null || pts.Count == 0) return res;
            int n = pts.Count, segs = closed ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                var a = pts[i]; var b = pts[(i + 1) % n];
                res.Add(a);
                // Each edge is cut into ceil(length/step) equal parts. Length 10 with step 3 gives
                // points at 0, 2.5, 5 and 7.5 before the next vertex. A non-positive step leaves
                // edges whole.
                int k = step > 1e-12 ? (int)Math.Ceiling(a.DistTo(b) / step) : 1;
                for (int j = 1; j < k; j++) res.Add(a + (b - a) * ((double)j / k));
            }
            // Closed output does not repeat the first point; open output ends on the last input
            // point.
            if (!closed) res.Add(pts[n - 1]);
            return res;
        }

        /// <summary>Chuyển polyline thành các chuỗi liên tục trong [sta,O]; khi S nhảy quá jumpFactor lần
        /// bước thì bắt đầu chuỗi mới.</summary>
        public static List<List<SO>> Polyline(Alignment al, IList<V2> pts, bool closed, double step, double jumpFactor = 3.0)
        {
            var res = new List<List<SO>>();
            var dense = Densify(pts, step, closed);
            // Repeating the first point closes the ring in [S, O], so the last edge is mapped too.
            if (closed && dense.Count > 0) dense.Add(dense[0]);
            List<SO> cur = null; SO prev = new SO();
            V2 pprev = new V2();
            for (int i = 0; i < dense.Count; i++)
            {
                var m = Point(al, dense[i]);
                // Neighbouring points whose stations differ by more than jumpFactor × max(step,
                // plan spacing) start a new chain. With step 1 and factor 3, a station change over
                // 3 between points 1 apart splits the chain.
                if (cur != null && Math.Abs(m.S - prev.S) > jumpFactor * Math.Max(step, pprev.DistTo(dense[i])) + 1e-9)
                    cur = null;
                if (cur == null) { cur = new List<SO>(); res.Add(cur); }
                cur.Add(m); prev = m; pprev = dense[i];
            }
            res.RemoveAll(l => l.Count == 0);
            return res;
        }

        /// <summary>Vòng kín → một chuỗi SO đã dày; jumps đếm số lần S nhảy quá ngưỡng.</summary>
        public static List<SO> Ring(Alignment al, IList<V2> ring, double step, out int jumps, double jumpFactor = 3.0)
        {
            var pts = Densify(ring, step, true);
            var res = new List<SO>(pts.Count); jumps = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                var m = Point(al, pts[i]);
                // Only consecutive pairs in list order are compared. The step from the last point
                // back to the first is not counted, and the ring is never split.
                if (i > 0 && Math.Abs(m.S - res[i - 1].S) > jumpFactor * Math.Max(step, pts[i - 1].DistTo(pts[i])) + 1e-9) jumps++;
                res.Add(m);
            }
            return res;
        }

        /// <summary>Clip (Liang–Barsky) polyline theo vùng [s0..s1]×[o0..o1];
        /// trả các đoạn nằm trong vùng, điểm cắt nội suy trên cạnh vùng.</summary>
        public static List<List<SO>> ClipPolyline(IList<SO> pts, double s0, double s1, double o0, double o1)
        {
            var res = new List<List<SO>>();
            if (pts == null || pts.Count == 0) return res;
            if (pts.Count == 1)
            {
                var p = pts[0];
                if (p.S >= s0 - 1e-9 && p.S <= s1 + 1e-9 && p.O >= o0 - 1e-9 && p.O <= o1 + 1e-9)
                    res.Add(new List<SO> { p });
                return res;
            }
            List<SO> cur = null;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                double t0, t1;
                if (!ClipSeg(a, b, s0, s1, o0, o1, out t0, out t1)) { cur = null; continue; }
                var pa = Lerp(a, b, t0); var pb = Lerp(a, b, t1);
                // A new chain starts where the segment enters the box (t0 > 0) or after the
                // previous chain has left it. Otherwise the segment continues the current chain.
                if (cur == null || t0 > 1e-12) { cur = new List<SO> { pa }; res.Add(cur); }
                cur.Add(pb);
                // Leaving before the segment end closes the chain.
                if (t1 < 1.0 - 1e-12) cur = null;
            }
            return res;
        }

        static SO Lerp(SO a, SO b, double t) { return new SO(a.S + (b.S - a.S) * t, a.O + (b.O - a.O) * t); }

        static bool ClipSeg(SO a, SO b, double s0, double s1, double o0, double o1, out double t0, out double t1)
        {
            t0 = 0; t1 = 1;
            double ds = b.S - a.S, dO = b.O - a.O;
            return Edge(-ds, a.S - s0, ref t0, ref t1) && Edge(ds, s1 - a.S, ref t0, ref t1)
                && Edge(-dO, a.O - o0, ref t0, ref t1) && Edge(dO, o1 - a.O, ref t0, ref t1);
        }

        static bool Edge(double p, double q, ref double t0, ref double t1)
        {
            // A segment parallel to this edge is either wholly inside or wholly outside it. A
            // zero-length segment reduces to a point-inside test.
            if (Math.Abs(p) < 1e-15) return q >= -1e-9;
            double t = q / p;
            // p < 0 means entering across this edge, which raises t0; p > 0 means leaving, which
            // lowers t1. An empty interval rejects the segment.
            if (p < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }

        /// <summary>Clip vùng Polygon (danh sách điểm kín) vào hình chữ nhật [s0..s1]×[o0..o1],
        /// lần lượt theo bốn cạnh.</summary>
        public static List<SO> ClipPolygon(IList<SO> poly, double s0, double s1, double o0, double o1)
        {
            if (poly == null || poly.Count < 3) return new List<SO>();
            // Sutherland–Hodgman, one pass per side. A concave polygon cut into several pieces
            // comes back as one ring joined along the box border.
            var res = Half(poly, p => p.S >= s0 - 1e-9, (p, q) => AtS(p, q, s0));
            res = Half(res, p => p.S <= s1 + 1e-9, (p, q) => AtS(p, q, s1));
            res = Half(res, p => p.O >= o0 - 1e-9, (p, q) => AtO(p, q, o0));
            res = Half(res, p => p.O <= o1 + 1e-9, (p, q) => AtO(p, q, o1));
            // Fewer than three vertices left means nothing lies inside.
            return res.Count >= 3 ? res : new List<SO>();
        }

        static SO AtS(SO p, SO q, double s)
        {
            // For an edge parallel to the cut line, t falls back to 0 and takes p's offset.
            double t = Math.Abs(q.S - p.S) < 1e-15 ? 0 : (s - p.S) / (q.S - p.S);
            return new SO(s, p.O + (q.O - p.O) * t);
        }

        static SO AtO(SO p, SO q, double o)
        {
            double t = Math.Abs(q.O - p.O) < 1e-15 ? 0 : (o - p.O) / (q.O - p.O);
            return new SO(p.S + (q.S - p.S) * t, o);
        }

        static List<SO> Half(IList<SO> pg, Func<SO, bool> inside, Func<SO, SO, SO> cut)
        {
            var res = new List<SO>();
            if (pg.Count == 0) return res;
            for (int i = 0; i < pg.Count; i++)
            {
                var cur = pg[i]; var prev = pg[(i + pg.Count - 1) % pg.Count];
                bool cin = inside(cur), pin = inside(prev);
                // Each edge from prev to cur that crosses the boundary adds the crossing point
                // before cur.
                if (cin != pin) res.Add(cut(prev, cur));
                if (cin) res.Add(cur);
            }
            return res;
        }

        /// <summary>Diện tích [S,O] của vùng.</summary>
        public static double Area(IList<SO> p)
        {
            double a = 0;
            for (int i = 0; i < p.Count; i++)
            { var c = p[i]; var d = p[(i + 1) % p.Count]; a += c.S * d.O - d.S * c.O; }
            // Shoelace sum; the absolute value makes the result independent of orientation.
            return Math.Abs(a) / 2.0;
        }
    }
}
