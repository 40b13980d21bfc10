/*
 * Treats an ordered list of segments as one curve measured by station s, the distance from its
 * start. A prefix sum of segment lengths maps each station to a segment and a local parameter in
 * [0,1]. Points, tangents, projection, line intersection, sub-paths, offsets and polyline output
 * all build on that mapping. Stations below 0 or past Length continue along the end tangent lines.
 * Projection scans segments in a loop, or for long paths uses a grid of segment boxes that is
 * built on first use and then kept on the instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.Road
{
    /// <summary>Path composed of line, arc and spiral segments in order.</summary>
    public sealed class Path2
    {
        public readonly List<Seg> Segs;
        /// <summary>
        /// cum[i] is the station where segment i starts and cum[Segs.Count] is the total length;
        /// for lengths 3 and 4, cum is {0, 3, 7}.
        /// </summary>
        private readonly double[] cum;     // cumulative length

        public Path2(IEnumerable<Seg> segs)
        {
            // Null segments and those no longer than 1e-12 are dropped, so every kept segment has
            // a positive length and the divisions by g.Length below never divide by zero.
            Segs = segs.Where(s => s != null && s.Length > 1e-12).ToList();
            cum = new double[Segs.Count + 1];
            for (int i = 0; i < Segs.Count; i++) cum[i + 1] = cum[i] + Segs[i].Length;
        }

        /// <summary>Build from a vertex list and optional per-segment bulge array (closed = true adds closing segment).</summary>
        public static Path2 FromVertices(IList<V2> pts, IList<double> bulges = null, bool closed = false)
        {
            var segs = new List<Seg>();
            int n = pts.Count;
            // A closed path wraps the last vertex back to the first through the modulo. When
            // bulges is given it needs one entry per segment. One vertex on an open path gives an
            // empty path.
            int count = closed ? n : n - 1;
            for (int i = 0; i < count; i++)
                segs.Add(new Seg(pts[i], pts[(i + 1) % n], bulges == null ? 0 : bulges[i]));
            return new Path2(segs);
        }

        public static Path2 Line(V2 a, V2 b) { return new Path2(new[] { new Seg(a, b, 0) }); }

        /// <summary>
        /// Start, End and the two end tangents index Segs[0] or the last segment, so they throw on
        /// an empty path; check IsEmpty first.
        /// </summary>
        public bool IsEmpty { get { return Segs.Count == 0; } }
        public double Length { get { return cum[cum.Length - 1]; } }
        public V2 Start { get { return Segs[0].A; } }
        public V2 End { get { return Segs[Segs.Count - 1].B; } }
        public V2 StartTangent { get { return Segs[0].Tangent(0); } }
        public V2 EndTangent { get { return Segs[Segs.Count - 1].Tangent(1); } }

        public double SegStart(int i) { return cum[i]; }
        public double SegEnd(int i) { return cum[i + 1]; }

        /// <summary>
        /// Returns the segment containing station s, clamped to the first or last segment.
        /// BinarySearch on cum handles both cases: with cum {0, 3, 7}, s = 5 is not found and gives
        /// ~2, so 2 - 1 = 1; s = 3 is found at 1, so the segment starting there is chosen.
        /// </summary>
        public int SegIndexAt(double s)
        {
            if (s <= 0) return 0;
            if (s >= Length) return Segs.Count - 1;
            int idx = Array.BinarySearch(cum, s);
            if (idx >= 0) return Math.Min(idx, Segs.Count - 1);
            return Math.Max(0, Math.Min((~idx) - 1, Segs.Count - 1));
        }

        /// <summary>Travel station is allowed off either end by extending from the end tangent.</summary>
        public V2 PointAt(double s)
        {
            // Off either end the point is not clamped but moved along the end tangent by the
            // overshoot, which is negative before the start.
            if (s <= 0) return Start + StartTangent * s;
            if (s >= Length) return End + EndTangent * (s - Length);
            int i = SegIndexAt(s); Seg g = Segs[i];
            // The local parameter is the fraction of the segment covered; s = 5 in a segment
            // starting at 3 with length 4 gives 0.5.
            return g.PointAt((s - cum[i]) / g.Length);
        }

        /// <summary>
        /// o is measured along NormalAt, the Perp of the tangent, so its sign follows that Perp
        /// convention.
        /// </summary>
        public V2 PointAt(double s, double o) { return PointAt(s) + NormalAt(s) * o; }

        public V2 TangentAt(double s)
        {
            if (s <= 0) return StartTangent;
            if (s >= Length) return EndTangent;
            int i = SegIndexAt(s); Seg g = Segs[i];
            return g.Tangent((s - cum[i]) / g.Length);
        }

        public V2 NormalAt(double s) { return TangentAt(s).Perp; }

        public PathHit Project(V2 p, bool extend = true)
        {
            if (Segs.Count == 0) return default(PathHit);
            int bi;
            double bt, bestD;
            // GridThreshold is a public static field, so changing it affects every path. The grid
            // is built lazily from Segs as they are at first use.
            if (Segs.Count >= GridThreshold)
            {
                if (grid == null) grid = new SegGrid(this);
                grid.Nearest(p, out bi, out bt, out bestD);
            }
            else
            {
                NearestLinear(p, 0, Segs.Count - 1, out bi, out bt, out bestD);
            }
            return Finish(p, bi, bt, bestD, extend);
        }

        private SegGrid grid;
        public static int GridThreshold = 24;

        /// <summary>Project P near a hint station; falls back to the global nearest when that is closer by more than <paramref name="slack"/>.</summary>
        public PathHit ProjectNear(V2 p, double sHint, double window, bool extend = true, double slack = double.PositiveInfinity)
        {
            if (Segs.Count == 0) return default(PathHit);
            // The window becomes the run of segments covering [sHint - window, sHint + window],
            // and only those segments are scanned.
            int lo = SegIndexAt(sHint - window);
            int hi = SegIndexAt(sHint + window);
            int bi; double bt, dist;
            NearestLinear(p, lo, hi, out bi, out bt, out dist);
            // With a finite slack, an unextended global projection is also run. Its hit is taken
            // when the local result is farther by more than slack. The local parameter is
            // recomputed with ClosestT because PathHit does not carry it.
            if (!double.IsPositiveInfinity(slack))
            {
                PathHit g = Project(p, false);
                if (dist > g.Dist + slack)
                    return Finish(p, g.Seg, Segs[g.Seg].ClosestT(p), g.Dist, extend);
            }
            return Finish(p, bi, bt, dist, extend);
        }

        private void NearestLinear(V2 p, int i0, int i1, out int bi, out double bt, out double bestD)
        {
            bi = i0; bt = 0; bestD = double.MaxValue;
            for (int i = i0; i <= i1; i++)
            {
                Seg g = Segs[i];
                double t = g.ClosestT(p);
                double d = g.PointAt(t).DistTo(p);
                // Only an improvement larger than 1e-12 replaces the best, so on ties the lowest
                // segment index wins, the same rule the grid search uses.
                if (d < bestD - 1e-12) { bestD = d; bi = i; bt = t; }
            }
        }

        private PathHit Finish(V2 p, int bi, double bt, double bestD, bool extend)
        {
            Seg s = Segs[bi];
            var hit = new PathHit { S = cum[bi] + bt * s.Length, Point = s.PointAt(bt), Seg = bi, Dist = bestD };
            // With extend, the feet of P on the start and end tangent lines are also tried. One
            // replaces the hit only if it lies before the start (u0 < 0) or past the end (u1 > 0)
            // and is strictly closer. This gives a negative station, or a station past Length.
            if (extend)
            {
                double u0 = (p - Start).Dot(StartTangent);
                if (u0 < 0)
                {
                    V2 q = Start + StartTangent * u0; double d = q.DistTo(p);
                    if (d < bestD - 1e-12) { bestD = d; hit = new PathHit { S = u0, Point = q, Seg = 0, Dist = d }; }
                }
                double u1 = (p - End).Dot(EndTangent);
                if (u1 > 0)
                {
                    V2 q = End + EndTangent * u1; double d = q.DistTo(p);
                    if (d < bestD - 1e-12) hit = new PathHit { S = Length + u1, Point = q, Seg = Segs.Count - 1, Dist = d };
                }
            }
            // Offset is the cross product of the tangent at the hit station with the vector from
            // the foot to P. Its magnitude is the lateral distance and its sign tells which side P
            // lies on.
            V2 T = TangentAt(hit.S);
            hit.Offset = T.Cross(p - hit.Point);
            return hit;
        }

        /// <summary>All stations where this path meets the infinite line (point,u⃗). Both ends may be extended along their tangents by up to maxExtend.</summary>
        public List<KeyValuePair<double, double>> IntersectLine(V2 p, V2 u, double maxExtend = 0)
        {
            var res = new List<KeyValuePair<double, double>>();
            for (int i = 0; i < Segs.Count; i++)
            {
                Seg g = Segs[i];
                foreach (var it in g.IntersectLine(p, u, false))
                {
                    // The segment's local intersection parameter is converted to a station. The
                    // value paired with it is passed through unchanged.
                    double s = cum[i] + it.Key * g.Length;
                    // A hit within 1e-7 of a station already found is skipped, so a crossing at a
                    // shared vertex, reported by both neighbouring segments, is kept once.
                    if (!res.Any(r => Math.Abs(r.Key - s) < 1e-7)) res.Add(new KeyValuePair<double, double>(s, it.Value));
                }
            }
            if (maxExtend > 0)
            {
                double t, v;
                // The extension hit is used only behind the start (t < 0) or beyond the end (t >
                // 0), and only within maxExtend. Its station is t itself, or Length + t.
                if (Geo.LineLine(Start, StartTangent, p, u, out t, out v) && t < 0 && -t <= maxExtend)
                    res.Add(new KeyValuePair<double, double>(t, v));
                if (Geo.LineLine(End, EndTangent, p, u, out t, out v) && t > 0 && t <= maxExtend)
                    res.Add(new KeyValuePair<double, double>(Length + t, v));
            }
            // Extension hits are appended last, so sorting restores station order.
            res.Sort((a, b) => a.Key.CompareTo(b.Key));
            return res;
        }

        /// <summary>Sub-path between two stations (may extend beyond ends).</summary>
        public Path2 Sub(double s0, double s1)
        {
            // Reversed station order is handled by building the forward sub-path and reversing it.
            if (s1 < s0) return Sub(s1, s0).Reversed();
            var list = new List<Seg>();
            double len = Length;
            // When both stations lie off the same end, the result is one straight piece between
            // the two extended points.
            if (s1 <= 0 || s0 >= len) return new Path2(new[] { new Seg(PointAt(s0), PointAt(s1), 0) });
            if (s0 < 0) list.Add(new Seg(PointAt(s0), Start, 0));
            double a = Math.Max(0, s0), b = Math.Min(len, s1);
            if (b > a)
            {
                for (int i = 0; i < Segs.Count; i++)
                {
                    double c0 = cum[i], c1 = cum[i + 1];
                    if (c1 <= a || c0 >= b) continue;
                    Seg g = Segs[i];
                    // u0 and u1 trim each overlapped segment. With cum {0, 3, 7}, s0 = 1 and s1 =
                    // 5, segment 0 is cut to [1/3, 1] and segment 1 to [0, 0.5].
                    double u0 = (Math.Max(a, c0) - c0) / g.Length;
                    double u1 = (Math.Min(b, c1) - c0) / g.Length;
                    if (u1 - u0 <= 1e-12) continue;
                    // A fully covered segment is reused as it is instead of being split.
                    list.Add(u0 <= 0 && u1 >= 1 ? g : g.Sub(u0, u1));
                }
            }
            if (s1 > len) list.Add(new Seg(End, PointAt(s1), 0));
            return new Path2(list);
        }

        public Path2 Reversed()
        {
            var list = new List<Seg>(Segs.Count);
            // Both the segment order and each segment's direction are reversed.
            for (int i = Segs.Count - 1; i >= 0; i--) list.Add(Segs[i].Reversed);
            return new Path2(list);
        }

        /// <summary>Lateral offset with miter joins between straight pieces; spirals are offset as chords.</summary>
        public Path2 Offset(double d)
        {
            var seg = new List<Seg>();
            foreach (Seg s in Segs)
            {
                if (s.IsSpiral)
                {
                    // Spirals are not offset exactly. They become straight chords between points
                    // moved by d along the normal at the parameters from SpiralOffsetParams.
                    var ro = s.SpiralOffsetParams(d);
                    for (int k = 1; k < ro.Count; k++)
                        seg.Add(new Seg(s.PointAt(ro[k - 1]) + s.Tangent(ro[k - 1]).Perp * d,
                                        s.PointAt(ro[k]) + s.Tangent(ro[k]).Perp * d, 0));
                    continue;
                }
                Seg o = s.Offset(d);
                // Pieces whose Offset returns null are left out, which can open gaps that the join
                // loop bridges.
                if (o != null) seg.Add(o);
            }
            if (seg.Count < 2) return new Path2(seg);
            var joined = new List<Seg>();
            Seg prev = seg[0];
            for (int i = 1; i < seg.Count; i++)
            {
                Seg cur = seg[i];
                // The gap tolerance grows with |d| and is never below 1e-7.
                if (prev.B.DistTo(cur.A) > 1e-7 * Math.Max(1, Math.Abs(d)))
                {
                    // miter join
                    double t, v;
                    // For two straight pieces, t > 0 and v < 1 put the intersection past prev's
                    // start and before cur's end. Both pieces are then cut or extended to meet at
                    // that corner m. Otherwise a straight connector bridges the gap.
                    if (!prev.IsArc && !cur.IsArc && Geo.LineLine(prev.A, prev.B - prev.A, cur.A, cur.B - cur.A, out t, out v) && t > 0 && v < 1)
                    {
                        V2 m = prev.A + (prev.B - prev.A) * t;
                        prev = new Seg(prev.A, m, 0); cur = new Seg(m, cur.B, 0);
                    }
                    else { joined.Add(prev); prev = new Seg(prev.B, cur.A, 0); }
                }
                joined.Add(prev); prev = cur;
            }
            joined.Add(prev);
            return new Path2(joined);
        }

        /// <summary>Polyline approximation suitable for AutoCAD LWPOLYLINE (arc bulges kept, spirals chorded).</summary>
        public void ToPolyline(double chordTol, List<V2> pts, List<double> bulges)
        {
            // pts and bulges are parallel: bulges[i] belongs to the piece from pts[i] to pts[i +
            // 1].
            pts.Clear(); bulges.Clear();
            if (Segs.Count == 0) return;
            pts.Add(Segs[0].A);
            foreach (Seg s in Segs)
            {
                if (s.IsSpiral)
                {
                    List<double> ln = s.SampleParams(chordTol);
                    // Spirals become straight chords with bulge 0. The loop starts at 1, so the
                    // first sampled parameter adds no vertex; the previous vertex already marks
                    // the segment's start.
                    for (int i = 1; i < ln.Count; i++) { bulges.Add(0); pts.Add(s.PointAt(ln[i])); }
                    continue;
                }
                bulges.Add(s.Bulge);
                pts.Add(s.B);
            }
            // The closing 0 gives one bulge per vertex, so both lists end the same length.
            bulges.Add(0);
        }

        /// <summary>Densify into plain vertices (no bulge).</summary>
        public List<V2> Sample(double maxStepAngle = 0.1)
        {
            var o = new List<V2>();
            foreach (Seg s in Segs)
            {
                // Only the first segment adds its start point; after that each segment adds only
                // its later points and its end B.
                if (o.Count == 0) o.Add(s.A);
                if (s.IsArc || s.IsSpiral)
                {
                    double sw = s.IsArc ? s.Sweep : s.Deflection, a = Math.Abs(sw);
                    // At least two chords are used per curve. A sweep of 0.35 with step 0.1 gives
                    // n = 4, so points are added at 1/4, 2/4 and 3/4 before B.
                    int n = Math.Max(2, (int)Math.Ceiling(a / maxStepAngle));
                    for (int i = 1; i < n; i++) o.Add(s.PointAt((double)i / n));
                }
                o.Add(s.B);
            }
            return o;
        }

        /// <summary>Tight-ish bounding box; spirals are sampled and padded by the chord sag.</summary>
        public static void SegBox(Seg g, out double x0, out double y0, out double x1, out double y1)
        {
            x0 = Math.Min(g.A.X, g.B.X); x1 = Math.Max(g.A.X, g.B.X);
            y0 = Math.Min(g.A.Y, g.B.Y); y1 = Math.Max(g.A.Y, g.B.Y);
            if (g.IsSpiral)
            {
                for (int i = 1; i < 32; i++)
                {
                    V2 p = g.PointAt(i / 32.0);
                    if (p.X < x0) x0 = p.X; if (p.X > x1) x1 = p.X;
                    if (p.Y < y0) y0 = p.Y; if (p.Y > y1) y1 = p.Y;
                }
                double dL = g.Length / 32.0;
                // The 31 interior samples miss the arc between them. The box is padded by the
                // chord sag κ·h²/8, with h = L/32 and κ the larger end curvature, plus 1e-9.
                double bulge = Math.Max(Math.Abs(g.CurvatureAt(0)), Math.Abs(g.CurvatureAt(1))) * dL * dL / 8 + 1e-9;
                x0 -= bulge; y0 -= bulge; x1 += bulge; y1 += bulge;
                return;
            }
            if (!g.IsArc) return;
            V2 c = g.Center;
            double r = g.Radius, a0 = (g.A - c).Angle, sw = g.Sweep;
            // For an arc, each axis-extreme point (angles 0, π/2, π, 3π/2) that lies within the
            // sweep widens the box. With a0 = 80° and a sweep of +30°, the 90° point gives da =
            // 10°, so the top of the circle is included.
            for (int k = 0; k < 4; k++)
            {
                double ang = k * Math.PI / 2;
                double da = Geo.NormPi(ang - a0);
                if (sw > 0 && da < 0) da += Geo.TwoPi;
                if (sw < 0 && da > 0) da -= Geo.TwoPi;
                if (sw > 0 ? da < 0 || da > sw : da > 0 || da < sw) continue;
                V2 q = c + V2.Polar(ang, r);
                if (q.X < x0) x0 = q.X; if (q.X > x1) x1 = q.X;
                if (q.Y < y0) y0 = q.Y; if (q.Y > y1) y1 = q.Y;
            }
        }

        /// <summary>Uniform segment-bbox grid for O(1) average project.</summary>
        private sealed class SegGrid
        {
            /// <summary>
            /// Spatial index over segment bounding boxes. Each cell lists every segment whose box
            /// overlaps it, and Nearest searches outward from the query cell.
            /// </summary>
            private readonly Path2 path;
            private readonly double x0, y0, cell;
            private readonly int nx, ny;
            private readonly List<int>[] cells;
            private readonly int[] stamp;
            private int tick;

            public SegGrid(Path2 path)
            {
                this.path = path;
                int n = path.Segs.Count;
                double[,] bb = new double[n, 4];
                double gx0 = double.MaxValue, gy0 = double.MaxValue, gx1 = double.MinValue, gy1 = double.MinValue;
                for (int i = 0; i < n; i++)
                {
                    double a, b, c, d; Path2.SegBox(path.Segs[i], out a, out b, out c, out d);
                    bb[i, 0] = a; bb[i, 1] = b; bb[i, 2] = c; bb[i, 3] = d;
                    gx0 = Math.Min(gx0, a); gy0 = Math.Min(gy0, b);
                    gx1 = Math.Max(gx1, c); gy1 = Math.Max(gy1, d);
                }
                double nw = Math.Max(gx1 - gx0, 1e-9), nh = Math.Max(gy1 - gy0, 1e-9);
                // The cell is at least twice the mean segment length and large enough to keep
                // about 65536 cells at most. For 100 segments of length 1000 in a 1000 × 500 box
                // this gives cell = 20, nx = 50 and ny = 25.
                cell = Math.Max(2 * path.Length / n, Math.Sqrt(nw * nh / 65536.0));
                cell = Math.Max(cell, 1e-6);
                nx = Math.Max(1, (int)Math.Ceiling(nw / cell));
                ny = Math.Max(1, (int)Math.Ceiling(nh / cell));
                x0 = gx0; y0 = gy0;
                cells = new List<int>[nx * ny]; stamp = new int[n];
                for (int i = 0; i < n; i++)
                {
                    // Box corners are clamped into the grid, so every segment is stored in at
                    // least one cell.
                    int i0 = Clamp((int)Math.Floor((bb[i, 0] - x0) / cell), nx); int i1 = Clamp((int)Math.Floor((bb[i, 2] - x0) / cell), nx);
                    int j0 = Clamp((int)Math.Floor((bb[i, 1] - y0) / cell), ny); int j1 = Clamp((int)Math.Floor((bb[i, 3] - y0) / cell), ny);
                    for (int a = i0; a <= i1; a++) for (int b = j0; b <= j1; b++)
                        (cells[b * nx + a] ?? (cells[b * nx + a] = new List<int>(4))).Add(i);
                }
            }
            private static int Clamp(int v, int n) { return v < 0 ? 0 : (v >= n ? n - 1 : v); }

            public void Nearest(V2 p, out int bi, out double bt, out double bestD)
            {
                bi = 0; bt = 0; bestD = double.MaxValue;
                // A segment may sit in many cells. stamp[i] == tick marks it as already tested in
                // this query, and the stamps are reset before tick overflows.
                if (++tick == int.MaxValue) { Array.Clear(stamp, 0, stamp.Length); tick = 1; }
                int ix = (int)Math.Floor((p.X - x0) / cell), iy = (int)Math.Floor((p.Y - y0) / cell);
                // P may lie outside the grid, so ix or iy can be negative. maxR reaches the
                // farthest cell, so every cell can still be visited.
                int maxR = Math.Max(Math.Max(Math.Abs(ix), Math.Abs(nx - 1 - ix)), Math.Max(Math.Abs(iy), Math.Abs(ny - 1 - iy)));
                for (int r = 0; r <= maxR; r++)
                {
                    for (int a = ix - r; a <= ix + r; a++)
                    {
                        if (a < 0 || a >= nx) continue;
                        bool edge = a == ix - r || a == ix + r;
                        for (int b = iy - r; b <= iy + r; b++)
                        {
                            // Only the ring at Chebyshev distance r is scanned; inner rings were
                            // done in earlier passes.
                            if (!edge && b != iy - r && b != iy + r) continue;
                            if (b < 0 || b >= ny) continue;
                            List<int> L = cells[b * nx + a];
                            if (L == null) continue;
                            foreach (int i in L)
                            {
                                if (stamp[i] == tick) continue;
                                stamp[i] = tick;
                                Seg g = path.Segs[i];
                                double t = g.ClosestT(p), d = g.PointAt(t).DistTo(p);
                                if (d < bestD - 1e-12 || (Math.Abs(d - bestD) <= 1e-12 && i < bi)) { bestD = d; bi = i; bt = t; }
                            }
                        }
                    }
                    // Segments not yet tested lie only in rings beyond r, at least r·cell away
                    // from P. A best distance within that bound cannot be beaten, so the search
                    // stops.
                    if (bestD <= r * cell) break;
                }
            }
        }
    }
}
