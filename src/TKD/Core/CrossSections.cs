/*
 * Builds 2D road cross-sections. It samples natural ground across the alignment from a TIN and
 * lays the template design line outward from the centre on each side until its side slope meets
 * the ground. It then measures cut and fill areas between the two lines and sums them into volumes
 * between stations. FromProject runs Design for each stake that has cross ground, Design calls
 * Side and Daylight per side, and all area work goes through Areas over polylines interpolated by
 * GroundAt. Profiles are V2 lists with X as the offset from the centreline (negative to the left)
 * and Y as the elevation, sorted by X.
 */
namespace MIVELIA.TKD.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using MIVELIA.Road;
    using MIVELIA.Tin;

    // ===========================================================================
    //  Mặt cắt 2D – sinh ra mặt cắt + thiết kế + khối lượng
    // ===========================================================================
    public static class CrossSections
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        // --- Lấy mẫu mặt đất tại một mặt cắt ------------------------------------
        public static List<V2> SampleGround(Path2 path, double startStation,
            TinSurface tin, double station, double left, double right)
        {
            var res = new List<V2>();
            // The station is made relative to the path start and clamped to [0, Length], so a
            // station outside the path samples the nearest end instead of failing.
            double s = Math.Max(0, Math.Min(path.Length, station - startStation));
            V2 c = path.PointAt(s), n = path.NormalAt(s);
            // The left end lies along the normal and the right end against it; they become offsets
            // -left and +right.
            V2 pL = c + n * left, pR = c - n * right;
            // Only real elevations are kept, so points off the TIN leave gaps at the ends instead
            // of NaN values.
            void Add(double off, double? z) { if (z.HasValue && !double.IsNaN(z.Value)) res.Add(new V2(off,z.Value)); }
            Add(-left, tin.GetZ(pL.X, pL.Y)); Add(0, tin.GetZ(c.X, c.Y)); Add(right, tin.GetZ(pR.X, pR.Y));
            // Each TIN crossing's fraction along pL→pR becomes an offset; e.g. with left 10 and
            // right 10, a fraction of 0.25 gives -5.
            foreach (var cr in tin.SegmentCrossings(new TPoint(pL.X,pL.Y,0), new TPoint(pR.X,pR.Y,0)))
                res.Add(new V2(-left + cr.Item1 * (left + right), cr.Item2.Z));
            res.Sort((a,b) => a.X.CompareTo(b.X));
            var outL = new List<V2>();
            // After sorting, a point within 1e-4 of the last kept one is dropped, so a crossing
            // that coincides with an end sample appears once.
            foreach (var p in res) if (outL.Count==0 || p.X - outL[outL.Count-1].X > 1e-4) outL.Add(p);
            return outL;
        }

        public static double GroundAt(IList<V2> g, double x)
        {
            // Outside the profile range (with 1e-9 slack) the result is NaN, which callers read as
            // no ground; e.g. between (0,10) and (10,12), x = 5 gives 11.
            if (g == null || g.Count == 0 || x < g[0].X - 1e-9 || x > g[g.Count-1].X + 1e-9) return double.NaN;
            for (int i = 1; i < g.Count; i++)
                if (x <= g[i].X + 1e-12)
                { double d = g[i].X - g[i-1].X; return d<1e-12 ? g[i].Y : g[i-1].Y + (g[i].Y-g[i-1].Y)*(x-g[i-1].X)/d; }
            return g[g.Count-1].Y;
        }

        // --- Mặt cắt thiết kế từ khuôn mẫu -------------------------------------
        public static CrossSectionResult Design(CrossTemplate t, double zc,
            IList<V2> ground, string name = null, double station = 0)
        {
            var r = new CrossSectionResult { Name = name, Station = station, ZCenter = zc };
            // Ground is copied and sorted so that GroundAt and Areas can rely on increasing X.
            r.Ground = (ground ?? new List<V2>()).OrderBy(p => p.X).ToList();
            r.ZGroundCenter = GroundAt(r.Ground, 0);
            // Without a design elevation the result holds only the ground line and zero areas.
            if (double.IsNaN(zc)) { r.Warnings.Add("Chưa có cao độ thiết kế tại cọc – chỉ vẽ mặt cắt tự nhiên."); return r; }
            if (r.Ground.Count < 2) r.Warnings.Add("Không có mặt cắt tự nhiên.");

            // 1) sinh mỗi bên từ Đ.Đ ra ngoài, song song mặt đường
            var pr = Side(t, zc, r.Ground, +1, r.Warnings, out var kp);
            var pl = Side(t, zc, r.Ground, -1, r.Warnings, out var kl);
            // Side returns points from the centre outward with one kind per segment. The left list
            // is walked backwards, skipping its centre point, so Design runs left to right and
            // DesignKinds[j] labels the segment Design[j]→Design[j+1].
            for (int i = pl.Count - 1; i >= 1; i--) { r.Design.Add(pl[i]); r.DesignKinds.Add(kl[i-1]); }
            r.Design.Add(new V2(0, zc));
            for (int i = 1; i < pr.Count; i++) { r.Design.Add(pr[i]); r.DesignKinds.Add(kp[i-1]); }

            // 2) khối lượng – cắt vs đắp
            double B = t.HalfWidth;
            double d = Math.Max(0, t.PavementDepth);
            // Areas are split into the left outer band, the right outer band and the carriageway
            // [-B, B], so only the middle band is replaced when there is a pavement layer.
            Areas(r.Design, r.Ground, double.NegativeInfinity, -B, out var cL, out var fL);
            Areas(r.Design, r.Ground, B, double.PositiveInfinity, out var cR, out var fR);
            Areas(r.Design, r.Ground, -B, B, out var cM, out var fM);

            if (d > 1e-9)
            {
                // khối mặt đường – tách riêng khỏi khối nền
                double zT = zc - B * t.Crossfall;
                // Example: B 3.5, crossfall 0.02, zc 10 and depth 0.5 give top edges at 9.93 and a
                // bottom at 9.43, 9.5 and 9.43.
                r.Box = new List<V2> { new V2(-B, zT), new V2(-B, zT - d), new V2(0, zc - d), new V2(B, zT - d), new V2(B, zT) };
                // Only the three bottom points are compared with ground, so the middle band
                // measures down to the pavement base rather than the finished surface.
                Areas(r.Box.GetRange(1, 3), r.Ground, -B, B, out var bc, out var bf);
                // CutBox is the extra cut caused by the pavement depth, floored at zero.
                r.CutBox = Math.Max(0, bc - cM);
                cM = bc; fM = bf;
            }
            r.Cut = cL + cR + cM; r.Fill = fL + fR + fM;
            return r;
        }

        // Tạo một bên: bản lề -> (rãnh) -> taluy -> gặp đất
        static List<V2> Side(CrossTemplate t, double zc, IList<V2> g, int sg,
            List<string> warn, out List<string> kinds)
        {
            // Go advances the distance and elevation and stores (sg*d, z), giving positive offsets
            // on the right and negative ones on the left. Each point records the kind of the
            // segment that ends at it.
            var pts = new List<V2> { new V2(0, zc) };
            var ks = new List<string>(); kinds = ks;
            double d = 0, z = zc;
            void Go(double dd, double dz, string k) { d += dd; z += dz; pts.Add(new V2(sg * d, z)); ks.Add(k); }

            // The pavement falls by HalfWidth*Crossfall; e.g. 3.5 m at 0.02 falls 0.07 m.
            Go(t.HalfWidth, -t.HalfWidth * t.Crossfall, "MAT");
            if (t.ShoulderWidth > 0) Go(t.ShoulderWidth, -t.ShoulderWidth * t.ShoulderSlope, "LE");

            double dEdge = d;
            double ge = GroundAt(g, sg * dEdge);
            // If the ground does not reach the outer edge, no slope is built and the side ends
            // there.
            if (double.IsNaN(ge)) { warn.Add((sg<0?"Trái":"Phải")+": mép lề ngoài phạm vi mặt cắt tự nhiên – không tìm chân taluy."); return pts; }

            bool fill = z >= ge;
            if (fill)
            {
                double zh = double.NaN;
                // The fill slope drops 1 per FillSlope horizontal, e.g. 1.5 gives k = -0.667; the
                // 1e-6 floor avoids a zero divisor.
                double dh = Daylight(g, sg, d, z, -1/Math.Max(t.FillSlope,1e-6), out zh, warn);
                Go(dh - d, zh - z, "TALUY");
            }
            else
            {
                if (t.DitchDepth > 0)
                {
                    // The ditch's inner side drops DitchDepth over DitchDepth*DitchInner, then an
                    // optional flat bottom follows, and the cut slope starts from there.
                    Go(t.DitchDepth * t.DitchInner, -t.DitchDepth, "RANH");
                    if (t.DitchBottom > 0) Go(t.DitchBottom, 0, "RANH");
                }
                double dd = Daylight(g, sg, d, z, 1/Math.Max(t.CutSlope,1e-6), out var zh, warn);
                Go(dd - d, zh - z, "TALUY");
            }
            return pts;
        }

        // Tìm điểm taluy cắt mặt đất. k = tang (+Z theo +D = đào, -D = đắp)
        static double Daylight(IList<V2> g, int sg, double d0, double z0, double k, out double zh, List<string> warn)
        {
            // đỉnh mặt đất theo hướng từ Đ.Đ về phía taluy
            var pts = g.Where(p => sg * p.X > d0 + 1e-9).Select(p => new V2(sg*p.X, p.Y)).OrderBy(p => p.X).ToList();
            V2 a0 = new V2(d0, GroundAt(g, sg*d0));
            double f0 = z0 - a0.Y;
            foreach (var p in pts)
            {
                // The first change of sign, or a touch within 1e-9, marks where the slope meets
                // the ground.
                double f = z0 + k*(p.X - d0) - p.Y;           // > 0: taluy trên đất, < 0: dưới đất
                if (Math.Sign(f) != Math.Sign(f0) || Math.Abs(f) < 1e-9)
                {
                    // Example: d0 5, z0 10, k 0.5 and ground 11 at 5 and at 9 give f0 = -1, f = 1,
                    // u = 0.5, x = 7 and zh = 11.
                    double u = Math.Abs(f - f0) < 1e-12 ? 1 : f0 / (f0 - f);
                    double x = a0.X + (p.X - a0.X) * u;
                    zh = z0 + k*(x - d0);
                    return x;
                }
                a0 = p; f0 = f;
            }
            warn.Add((sg<0?"Trái":"Phải")+": taluy không gặp mặt đất trong phạm vi lấy mẫu – dừng ở mép mặt cắt.");
            // With no crossing, the slope stops at the farthest sampled ground point, or at d0 if
            // there is none.
            double xe = pts.Count>0 ? pts[pts.Count-1].X : d0;
            zh = z0 + k*(xe - d0);
            return xe;
        }

        /// <summary>Diện tích cắt/đắp giữa thiết kế và đất trên miền X∈[lo,hi] hoặc cả đoạn (hình thang, có nội suy tại điểm đổi dấu).</summary>
        public static void Areas(IList<V2> design, IList<V2> ground, out double cut, out double fill)
        {
            Areas(design, ground, double.NegativeInfinity, double.PositiveInfinity, out cut, out fill);
        }
        public static void Areas(IList<V2> design, IList<V2> ground, double lo, double hi, out double cut, out double fill)
        {
            cut = 0; fill = 0;
            if (design == null || design.Count < 2 || ground == null || ground.Count < 2) return;
            // Only the overlap of both lines and [lo,hi] is integrated, so GroundAt never yields
            // NaN in the loop.
            double x0 = Math.Max(lo, Math.Max(design[0].X, ground[0].X));
            double x1 = Math.Min(hi, Math.Min(design[design.Count-1].X, ground[ground.Count-1].X));
            if (x1 <= x0) return;
            var xs = new List<double>();
            foreach (var p in design) if (p.X > x0 && p.X < x1) xs.Add(p.X);
            foreach (var p in ground) if (p.X > x0 && p.X < x1) xs.Add(p.X);
            // Every vertex of either line inside the range becomes a breakpoint, which keeps both
            // lines linear on each interval.
            xs.Add(x0); xs.Add(x1);
            xs.Sort();
            for (int i = 1; i < xs.Count; i++)
            {
                double a = xs[i-1], b = xs[i];
                if (b - a < 1e-12) continue;
                double d0 = GroundAt(design, a) - GroundAt(ground, a);
                double d1 = GroundAt(design, b) - GroundAt(ground, b);
                // Design above ground counts as fill and below as cut, each by the trapezoid rule.
                if (d0 >= 0 && d1 >= 0) fill += 0.5*(d0+d1)*(b-a);
                else if (d0 <= 0 && d1 <= 0) cut += 0.5*(-(d0+d1))*(b-a);
                else
                {
                    // A sign change splits the interval into two triangles at the zero; e.g. a 0,
                    // b 2, d0 1 and d1 -1 give x = 1, fill 0.5 and cut 0.5.
                    double x = a + (b - a) * d0 / (d0 - d1);
                    if (d0 > 0) { fill += 0.5*d0*(x-a); cut += 0.5*(-d1)*(b-x); }
                    else { cut += 0.5*(-d0)*(x-a); fill += 0.5*d1*(b-x); }
                }
            }
        }

        // --- Tiện ích: dựng hàng loạt mặt cắt theo cọc --------------------------
        public static List<CrossSectionResult> FromProject(RoadProject p, IList<Stake> stakes, VerticalResult vr)
        {
            var outL = new List<CrossSectionResult>();
            var cg = p.CrossGround ?? new List<CrossGround>();
            foreach (var s in stakes)
            {
                // A stake takes ground within 1e-3 of its station; a stake without ground gives no
                // section.
                var g = cg.FirstOrDefault(q => Math.Abs(q.S - s.Station) < 1e-3);
                if (g == null) continue;
                // A missing vertical result makes zc NaN, so Design returns a ground-only section.
                double zc = vr == null ? double.NaN : vr.ZAt(s.Station);
                outL.Add(Design(p.Template ?? new CrossTemplate(), zc, g.Points(), s.Name, s.Station));
            }
            return outL;
        }

        /// <summary>
        /// Each consecutive pair adds the mean area times the station gap, e.g. cut areas of 10 and
        /// 20 m² that are 20 m apart add 300; the list order sets the pairs.
        /// </summary>
        public static void Volumes(IList<CrossSectionResult> secs, out double cut, out double fill)
        {
            cut = 0; fill = 0;
            for (int i = 1; i < (secs?.Count ?? 0); i++)
            { double l = secs[i].Station - secs[i-1].Station;
              cut += 0.5*(secs[i].Cut + secs[i-1].Cut)*l; fill += 0.5*(secs[i].Fill + secs[i-1].Fill)*l; }
        }
    }
}
