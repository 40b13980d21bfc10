using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace MIVELIA.Tin
{
    /// <summary>Kết quả tính khối lượng đào/đắp.</summary>
    public sealed class VolumeResult
    {
        public double Cut;      // đào (m3)
        public double Fill;     // đắp (m3)
        public double Area;     // diện tích phủ (m2)
        /// <summary>
        /// Part of the design triangles not overlapped by any existing triangle.
        /// </summary>
        public double UncoveredArea; // diện tích nằm ngoài TIN hiện trạng

        // Taluy (mái đào/đắp)
        public double TaluyCut;   // khối lượng đào taluy theo hình chiếu ngang (m3)
        public double TaluyFill;  // khối lượng đắp taluy theo hình chiếu ngang (m3)
        public double TaluyArea;  // diện tích taluy theo hình chiếu ngang (m2)

        public double TotalCut { get { return Cut + TaluyCut; } }
        public double TotalFill { get { return Fill + TaluyFill; } }
    }

    public static class TinVolume
    {
        /// <summary>Tính khối lượng bằng cách nội suy mặt phẳng trên TIN hiện trạng
        /// lên từng tam giác của TIN thiết kế (cả hai TIN chia sẻ hệ tọa độ phẳng,
        /// nên phép giao tam giác-tam giác bằng đúng theo mặt phẳng).</summary>
        public static VolumeResult Compute(TinSurface design, TinSurface existing)
        {
            var r = new VolumeResult();
            if (design == null || existing == null) return r;
            for (int t = 0; t < design.TriangleCount; t++)
            {
                var vd = design.TriangleWorld(t);
                double minX = vd.Min(p => p.X), minY = vd.Min(p => p.Y);
                double maxX = vd.Max(p => p.X), maxY = vd.Max(p => p.Y);
                // Design triangle area in world units, compared later with the clipped area it
                // gathers.
                double area = Math.Abs(Cross(vd[0], vd[1], vd[2])) * 0.5;
                double covered = 0;
                // Gốc tọa độ cục bộ để tránh sai số tọa độ lớn
                double ox = vd[0].X, oy = vd[0].Y;
                var A = vd.Select(p => new TPoint(p.X - ox, p.Y - oy, 0)).ToList();
                // The plane is built in the same local frame as the clipped points it is evaluated
                // at.
                var planeD = Plane(vd, ox, oy);

                var cand = existing.TrianglesInBox(minX, minY, maxX, maxY);
                foreach (int te in cand)
                {
                    var ve = existing.TriangleWorld(te);
                    var B = ve.Select(p => new TPoint(p.X - ox, p.Y - oy, 0)).ToList();
                    // Only the overlap of the design triangle with this existing triangle
                    // contributes.
                    var clip = ClipConvex(A, B);
                    if (clip.Count < 3) continue;
                    var planeE = Plane(ve, ox, oy);
                    // Fan triangulation
                    for (int i = 1; i + 1 < clip.Count; i++)
                    {
                        var p0 = clip[0]; var p1 = clip[i]; var p2 = clip[i + 1];
                        double a = Math.Abs(Cross(p0, p1, p2)) * 0.5;
                        // Sliver pieces are skipped.
                        if (a < 1e-12) continue;
                        double dh0 = Eval(planeD, p0) - Eval(planeE, p0);
                        double dh1 = Eval(planeD, p1) - Eval(planeE, p1);
                        double dh2 = Eval(planeD, p2) - Eval(planeE, p2);
                        double pos, neg;
                        PosNeg(a, dh0, dh1, dh2, out pos, out neg);
                        // dh is design minus existing, so the positive part is fill and the
                        // negative part is cut.
                        r.Fill += pos; r.Cut += neg; r.Area += a; covered += a;
                    }
                }
                // Overlapping existing triangles can push covered past area, so only a remainder
                // above 1e-6 m2 is counted.
                if (area - covered > 1e-6) r.UncoveredArea += area - covered;
            }
            return r;
        }

        /// <summary>Cộng khối lượng taluy (mái đào/đắp) vào r. Một lưới ô vuông phủ
        /// vùng bao của TIN thiết kế đã mở rộng; tại mỗi ô nằm ngoài TIN thiết kế nhưng
        /// có cao độ hiện trạng, tìm cạnh biên gần nhất của TIN thiết kế, nội suy cao độ
        /// chân taluy trên cạnh đó và so mặt taluy độ dốc 1:mDao (đào) hoặc 1:mDap (đắp)
        /// với mặt hiện trạng.</summary>
        public static void AddTaluy(VolumeResult r, TinSurface design, TinSurface existing,
                                    double mDao, double mDap, double cellSize = 0.0)
        {
            if (design == null || existing == null ||
                design.TriangleCount == 0 || existing.TriangleCount == 0) return;
            // m is horizontal run per unit of height. If neither slope is positive, no side slope
            // is added.
            if (mDao <= 0 && mDap <= 0) return;

            // Bao của TIN thiết kế, mở rộng theo chênh cao và độ dốc
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (int v = 0; v < design.VertexCount; v++)
            {
                var p = design.Vertex(v);
                if (p.X < minX) minX = p.X; if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y; if (p.Y > maxY) maxY = p.Y;
            }
            // Widest possible slope run plus 1 m. For example, a 5 m height range with the larger
            // m = 1.5 gives ex = 8.5.
            double ex = Math.Max(Math.Abs(existing.MaxZ - design.MinZ),
                                 Math.Abs(design.MaxZ - existing.MinZ)) * Math.Max(mDao, mDap) + 1;
            minX -= ex; minY -= ex; maxX += ex; maxY += ex;

            if (cellSize <= 0)
                cellSize = Math.Max(Math.Sqrt((maxX - minX) * (maxY - minY)) / 400.0, 0.05);
            double cellArea = cellSize * cellSize;

            int hd = -1, he = -1;
            for (double y = minY + cellSize / 2; y < maxY; y += cellSize)
                for (double x = minX + cellSize / 2; x < maxX; x += cellSize)
                {
                    // Cells inside the design footprint are already counted by Compute.
                    if (design.Locate(x, y, ref hd) >= 0) continue;
                    double? zE = existing.GetZ(x, y, ref he); if (zE == null) continue;
                    int eIdx; double t, dist;
                    eIdx = design.NearestEdge(x, y, true, out t, out dist);
                    if (eIdx < 0) continue;
                    var (a, b) = design.Edge(eIdx);
                    // Clamped so the slope toe lies on the edge segment itself.
                    t = Math.Max(0, Math.Min(1, t));
                    var pa = design.Vertex(a); var pb = design.Vertex(b);
                    double bx = pa.X + t * (pb.X - pa.X), by = pa.Y + t * (pb.Y - pa.Y), bz = pa.Z + t * (pb.Z - pa.Z);
                    // Existing ground above the toe means a cut slope, below means fill, and equal
                    // means none.
                    double? zB = existing.GetZ(bx, by); if (zB == null) continue;
                    if (zB.Value > bz && mDao > 0)
                    {
                        // dist serves as the horizontal distance from the toe. For example, bz =
                        // 100, dist = 3 and mDao = 1.5 give allowed = 102; zE = 103.5 adds 1.5 x
                        // cellArea of cut.
                        double allowed = bz + dist / mDao;
                        if (zE.Value > allowed) { r.TaluyCut += (zE.Value - allowed) * cellArea; r.TaluyArea += cellArea; }
                    }
                    else if (zB.Value < bz && mDap > 0)
                    {
                        double allowed = bz - dist / mDap;
                        if (zE.Value < allowed) { r.TaluyFill += (allowed - zE.Value) * cellArea; r.TaluyArea += cellArea; }
                    }
                }
        }

        /// <summary>Tách thể tích lăng trụ trên tam giác diện tích A, với chênh cao fa, fb, fc
        /// tại ba đỉnh, thành phần dương (pos) và phần âm (neg, lấy trị tuyệt đối).
        /// Khi chênh cao đổi dấu, phần góc chứa đỉnh khác dấu c được tính theo công thức
        /// A·c³/(3(c−d)(c−e)); phần còn lại suy ra từ thể tích tổng.</summary>
        public static void PosNeg(double A, double fa, double fb, double fc, out double pos, out double neg)
        {
            // Net prism volume is area times the mean of the three heights.
            double V = A * (fa + fb + fc) / 3.0;
            int nPos = (fa > 0 ? 1 : 0) + (fb > 0 ? 1 : 0) + (fc > 0 ? 1 : 0);
            // All heights are non-negative with at least one positive, so everything is fill. nPos
            // == 0 below also takes all-zero and zero/negative mixes as pure cut.
            if (nPos == 3 || (nPos > 0 && fa >= 0 && fb >= 0 && fc >= 0)) { pos = V; neg = 0; return; }
            if (nPos == 0) { pos = 0; neg = -V; return; }

            // Sắp lại để phần tử tách riêng (c) có dấu khác hai phần tử còn lại (d, e).
            double cf, df, ef;
            if (nPos == 1)
            {
                if (fa > 0) { cf = fa; df = fb; ef = fc; }
                else if (fb > 0) { cf = fb; df = fa; ef = fc; }
                else { cf = fc; df = fa; ef = fb; }
                // cf > 0 and df, ef <= 0, so the denominator is nonzero. For example, A = 1, fa =
                // 2 and fb = fc = -1 give pos = 8/27 ≈ 0.296, V = 0 and neg = 0.296.
                pos = A * cf * cf * cf / (3.0 * (cf - df) * (cf - ef));
                neg = pos - V;          // phần âm là phần dư
                return;
            }
            // nPos == 2: đỉnh không dương được tách riêng (c).
            if (fa <= 0) { cf = fa; df = fb; ef = fc; }
            else if (fb <= 0) { cf = fb; df = fa; ef = fc; }
            else { cf = fc; df = fa; ef = fb; }
            // For example, A = 1, fa = fb = 1 and fc = -2 give neg = 8/27 and pos = V + neg =
            // 8/27.
            neg = (cf >= 0) ? 0.0 : A * (-cf) * (-cf) * (-cf) / (3.0 * (df - cf) * (ef - cf));
            pos = V + neg;             // phần dương là phần dư
        }

        internal static double Cross(TPoint a, TPoint b, TPoint c)
        {
            return (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
        }

        /// <summary>Mặt phẳng z = a + bx + cy qua 3 đỉnh (tọa độ cục bộ).</summary>
        internal static double[] Plane(TPoint[] T, double ox, double oy)
        {
            double ax = T[0].X - ox, ay = T[0].Y - oy;
            double bx = T[1].X - ox, by = T[1].Y - oy;
            double cx = T[2].X - ox, cy = T[2].Y - oy;
            // det is twice the signed area. Collinear vertices fall back to a flat plane at the
            // mean height.
            double det = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
            if (Math.Abs(det) < 1e-18)
                return new double[] { (T[0].Z + T[1].Z + T[2].Z) / 3.0, 0, 0 };
            double b = ((T[1].Z - T[0].Z) * (cy - ay) - (T[2].Z - T[0].Z) * (by - ay)) / det;
            double c = ((bx - ax) * (T[2].Z - T[0].Z) - (cx - ax) * (T[1].Z - T[0].Z)) / det;
            // The constant term is for the local frame shifted by (ox, oy).
            return new double[] { T[0].Z - b * ax - c * ay, b, c };
        }

        internal static double Eval(double[] pl, TPoint p) { return pl[0] + pl[1] * p.X + pl[2] * p.Y; }

        /// <summary>Cắt đa giác tùy ý bằng đa giác lồi (thuật toán Sutherland–Hodgman).</summary>
        public static List<TPoint> ClipConvex(List<TPoint> subject, List<TPoint> clip)
        {
            List<TPoint> output = subject;
            // Using the orientation sign lets the clip polygon be either clockwise or
            // counter-clockwise. A zero-area clip yields an empty result.
            double sign = Math.Sign(SignedArea(clip));
            if (sign == 0) return new List<TPoint>();
            for (int i = 0; i < clip.Count && output.Count > 0; i++)
            {
                TPoint e1 = clip[i];
                TPoint e2 = clip[(i + 1) % clip.Count];
                List<TPoint> input = output;
                output = new List<TPoint>(input.Count + 2);
                for (int j = 0; j < input.Count; j++)
                {
                    TPoint cur = input[j];
                    TPoint next = input[(j + 1) % input.Count];
                    double dCur = sign * Cross(e1, e2, cur);
                    double dNext = sign * Cross(e1, e2, next);
                    // The small tolerance keeps points lying on the clip edge.
                    bool curIn = dCur >= -1e-12;
                    bool nextIn = dNext >= -1e-12;
                    if (curIn) output.Add(cur);
                    if (curIn != nextIn)
                    {
                        // Điểm trên cạnh cắt
                        double denom = dCur - dNext;
                        // curIn != nextIn puts dCur and dNext on opposite sides of -1e-12, so
                        // denom is never zero. Z is left at 0 because heights come from the
                        // planes.
                        double t = dCur / denom;
                        output.Add(new TPoint(cur.X + t * (next.X - cur.X),
                            cur.Y + t * (next.Y - cur.Y), 0));
                    }
                }
            }
            return output;
        }

        static double SignedArea(List<TPoint> p)
        {
            double s = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var a = p[i]; var b = p[(i + 1) % p.Count];
                // Shoelace term; the total is positive for counter-clockwise order.
                s += a.X * b.Y - b.X * a.Y;
            }
            return s / 2.0;
        }
    }
}
