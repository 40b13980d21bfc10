using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MIVELIA.Road
{
    // ====================================================================
    // PHẦN MẶT BẰNG – các đoạn của một tuyến (Seg)
    //   Một đoạn = đường thẳng · cung tròn · đoạn xoắn clothoid (đường cong chuyển tiếp).
    // ====================================================================
    public sealed class Seg
    {
        public readonly V2 A, B;
        public readonly double Bulge;          // độ vồng = tan(sweep/4) ; 0 nghĩa là đoạn thẳng

        // ---- đoạn xoắn (spiral): tham số theo chiều dài l tính từ gốc ----
        private readonly bool spiral;
        private readonly V2 so;                // gốc đoạn xoắn
        private readonly double sth;           // hướng tại gốc (rad)
        private readonly double ssig;          // dấu ngoặt: +1 hoặc −1
        private readonly double sA2;           // A² (m²)
        private readonly double sl0;           // chiều dài từ gốc tại đầu A
        private readonly double sl1;           // chiều dài từ gốc tại đầu B

        public Seg(V2 a, V2 b, double bulge = 0)
        {
            // Near-zero bulge is snapped to exactly 0 so IsArc/IsLine agree and Radius/Center do
            // not divide by a tiny value.
            A = a; B = b; Bulge = Math.Abs(bulge) < 1e-12 ? 0 : bulge;
        }

        // ---- Hàm dựng cho đoạn xoắn ----
        private Seg(V2 origin, double dir, double sigma, double a2, double l0, double l1)
        {
            // A sigma of 0 counts as a left turn (+1). A and B are derived from the clothoid, not
            // given.
            spiral = true; so = origin; sth = dir; ssig = sigma >= 0 ? 1 : -1; sA2 = a2; sl0 = l0; sl1 = l1;
            Bulge = 0;
            A = SpiralPoint(l0);
            B = SpiralPoint(l1);
        }
        internal static Seg MakeSpiral(V2 origin, double dir, double sigma, double a2, double l0, double l1)
        { return new Seg(origin, dir, sigma, a2, l0, l1); }

        public bool IsArc    => Bulge != 0;
        public bool IsSpiral => spiral;
        public bool IsLine   => !spiral && Bulge == 0;
        public double Chord  => A.DistTo(B);
        public double Sweep  => 4 * Math.Atan(Bulge);                 // góc ở tâm, có dấu
        /// <summary>
        /// Chord = 2R·|sin(sweep/2)|. Example: chord 100 m with sweep 60° gives R = 100 m.
        /// </summary>
        public double Radius => IsArc ? Chord / (2 * Math.Abs(Math.Sin(Sweep / 2))) : double.PositiveInfinity;

        // tham số đoạn xoắn
        public V2 SpiralOrigin => so;
        public double SpiralDirection => sth;
        public double SpiralSign => ssig;
        public double SpiralA2 => sA2;
        public double SpiralL0 => sl0;
        public double SpiralL1 => sl1;
        public V2 Center
        {
            get
            {
                // Example: bulge = 1 (half circle) gives distance 0, so the center is the chord
                // midpoint. A zero-length chord or a line returns the midpoint.
                V2 ab = (A + B) * 0.5; double c = Chord;
                if (!IsArc || c < 1e-15) return ab;
                V2 u = (B - A).Unit;
                V2 perp = u.Perp;
                // |AM| = (c/2)(1−bulge²)/(2·bulge) , signed with bulge
                return ab + perp * (c / 2 * (1 - Bulge * Bulge) / (2 * Bulge));
            }
        }
        // Chiều dài đoạn (kể cả đoạn xoắn)
        public double Length
        {
            get
            {
                if (spiral) return Math.Abs(sl1 - sl0);
                return IsArc ? Math.Abs(Sweep) * Radius : Chord;
            }
        }

        // Độ cong tại tham số t (tuyến tính trên đoạn xoắn, hằng trên cung tròn, = 0 trên đường thẳng)
        public double CurvatureAt(double t)
        {
            // Clothoid curvature grows linearly with distance from the origin: κ = l/A². With A² =
            // R·L, κ reaches 1/R at l = L. The sign flips when the segment runs toward the origin
            // (sl1 < sl0).
            if (spiral) { double L = sl0 + (sl1 - sl0) * t; return ssig * Math.Sign(sl1 - sl0) * L / sA2; }
            if (IsArc)  return Math.Sign(Sweep) / Radius;       // theo chiều kim đồng hồ → âm
            return 0;
        }

        // Góc chuyển hướng của đoạn
        public double Deflection
        {
            get
            {
                if (!spiral) return Sweep;
                // Turning angle of a clothoid between l0 and l1 is (l1² − l0²)/(2A²). Example: A²
                // = R·L, l0 = 0, l1 = L gives L/(2R), which equals θ from SpiralSeg.Theta.
                return ssig * (sl1 * sl1 - sl0 * sl0) / (2 * sA2);
            }
        }

        // Điểm trên đoạn xoắn tại chiều dài l tính từ gốc
        private V2 SpiralPoint(double l)
        {
            double Xb, Yb;
            SpiralSeg.Local(l, sA2, out Xb, out Yb);
            Yb *= ssig;
            double c = Math.Cos(sth), s = Math.Sin(sth);
            return new V2(so.X + Xb * c - Yb * s, so.Y + Xb * s + Yb * c);
        }
        private V2 SpiralTangent(double l)
        {
            // Heading at l is the origin heading plus l²/(2A²), turned to the side given by the
            // sign. It is negated when the segment is traversed toward the origin.
            V2 t = V2.Polar(sth + ssig * l * l / (2 * sA2), 1);
            return sl1 >= sl0 ? t : -t;
        }

        public V2 PointAt(double t)               // t ∈ [0,1]
        {
            if (spiral) return SpiralPoint(sl0 + (sl1 - sl0) * t);
            if (!IsArc) return A + (B - A) * t;
            V2 c = Center;
            return c + V2.Polar((A - c).Angle + Sweep * t, Radius);
        }
        public V2 Tangent(double t)               // vectơ đơn vị theo chiều đi
        {
            if (spiral) return SpiralTangent(sl0 + (sl1 - sl0) * t);
            if (!IsArc) return (B - A).Unit;
            V2 c = Center;
            V2 u = V2.Polar((A - c).Angle + Sweep * t, 1);
            // On a counter-clockwise arc (sweep > 0) travel is along the left perpendicular of the
            // radius vector; clockwise is the opposite.
            return Sweep > 0 ? u.Perp : -u.Perp;
        }

        public double ClosestT(V2 p)              // t của điểm gần p nhất
        {
            if (spiral) return SpiralClosestT(p);
            if (!IsArc)
            {
                V2 d = B - A; double dd = d.Dot(d);
                return dd < 1e-30 ? 0 : Math.Max(0, Math.Min(1, (p - A).Dot(d) / dd));
            }
            // cung tròn: góc từ A, cùng dấu với Sweep
            V2 c = Center;
            double a = Geo.NormPi((p - c).Angle - (A - c).Angle);
            double sw = Sweep;
            // Put the angle on the same side as the sweep so t grows from 0 at A. Points off the
            // arc fall back to the nearer endpoint.
            if (sw > 0 && a < 0) a += Geo.TwoPi;
            if (sw < 0 && a > 0) a -= Geo.TwoPi;
            double t = a / sw;
            if (t >= 0 && t <= 1) return t;
            return p.DistTo(A) <= p.DistTo(B) ? 0 : 1;
        }
        // Điểm gần p nhất trên đoạn xoắn: quét theo lưới, sau đó tinh chỉnh bằng Newton.
        private double SpiralClosestT(V2 p)
        {
            double L = Length;
            if (L < 1e-12) return 0;
            // Grid of about one sample per 0.05 rad of turning plus 8, clamped to 8..64. This
            // gives Newton a start near the global minimum.
            int n = Math.Max(8, Math.Min(64, (int)Math.Ceiling(Math.Abs(Deflection) / 0.05) + 8));
            double bt = 0, bd = double.MaxValue;
            for (int i = 0; i <= n; i++)
            {
                double tt = (double)i / n;
                double dd = PointAt(tt).DistTo(p);
                if (dd < bd) { bd = dd; bt = tt; }
            }
            double t = bt;
            for (int it = 0; it < 30; it++)
            {
                V2 X = PointAt(t), T = Tangent(t);
                V2 r = X - p;
                double num = r.Dot(T) * L;                                   // f(t) * L
                // The derivative of r·T with respect to arc length is 1 + κ·(r·T⊥). Both num and
                // den are scaled by L so the Newton step is in t.
                double den = L * L * (1 + r.Dot(T.Perp) * CurvatureAt(t));   // f'(t) * L²
                if (Math.Abs(den) < 1e-15) break;
                double nt = t - num / den;
                if (nt < 0) nt = 0; else if (nt > 1) nt = 1;
                if (Math.Abs(nt - t) * L < 1e-11) { t = nt; break; }
                t = nt;
            }
            double fin = PointAt(t).DistTo(p);
            // Newton can settle on a local minimum or get stuck at a clamp. Keep the grid result
            // if it is closer, then prefer an endpoint if that is closer still.
            if (fin > bd) { t = bt; fin = bd; }
            if (A.DistTo(p) < fin - 1e-12) { t = 0; fin = A.DistTo(p); }
            if (B.DistTo(p) < fin - 1e-12) t = 1;
            return t;
        }
        // Lấy t của điểm p trên cung tròn, hoặc NaN nếu p không nằm trên cung.
        public double ArcParamOf(V2 p, double tol = 1e-9)
        {
            V2 c = Center;
            double a = Geo.NormPi((p - c).Angle - (A - c).Angle);
            double sw = Sweep;
            if (sw > 0 && a < -tol) a += Geo.TwoPi;
            if (sw < 0 && a > tol) a -= Geo.TwoPi;
            double t = a / sw;
            // tol is turned into a t-margin so points just past an end are still accepted; the
            // result is then clamped to [0,1].
            double eps = tol / Math.Max(Math.Abs(sw), 1e-12);
            if (t < -eps || t > 1 + eps) return double.NaN;
            return Math.Max(0, Math.Min(1, t));
        }

        // Đoạn con giữa t0 và t1.
        public Seg Sub(double t0, double t1)
        {
            if (spiral)
                return new Seg(so, sth, ssig, sA2, sl0 + (sl1 - sl0) * t0, sl0 + (sl1 - sl0) * t1);
            V2 a = PointAt(t0), b = PointAt(t1);
            if (!IsArc) return new Seg(a, b, 0);
            // Sub-arc bulge uses the proportional part of the sweep: tan(sweep·Δt/4).
            return new Seg(a, b, Math.Tan(Sweep * (t1 - t0) / 4));
        }
        public Seg Reversed
        {
            get
            {
                if (!spiral) return new Seg(B, A, -Bulge);
                // Reversing a spiral swaps l0 and l1. Tangent and curvature signs follow from the
                // sign of sl1 − sl0.
                return new Seg(so, sth, ssig, sA2, sl1, sl0);
            }
        }

        // ---------- offset (đoạn thẳng/cung tròn) ----------
        // d > 0 về phía bên trái của hướng đi. Đoạn xoắn trả về null.
        public Seg Offset(double d)
        {
            if (spiral) return null;
            if (!IsArc)
            {
                V2 n = (B - A).Unit.Perp * d;
                return new Seg(A + n, B + n, 0);
            }
            V2 c = Center;
            double r0 = Radius;
            // For a left-turning arc the center lies on the left, so a left offset shrinks the
            // radius. Returns null when the radius would vanish.
            double r1 = Sweep > 0 ? r0 - d : r0 + d;
            if (r1 <= 1e-9) return null;
            double f = r1 / r0;
            // Scaling both ends about the center keeps the sweep, so the bulge is unchanged.
            return new Seg(c + (A - c) * f, c + (B - c) * f, Bulge);
        }

        // ---------- Lấy mẫu để vẽ (kể cả đoạn xoắn) ----------
        public List<double> SampleParams(double tol)
        {
            var ts = new List<double>();
            double L = Length;
            double kmax = Math.Max(Math.Abs(CurvatureAt(0)), Math.Abs(CurvatureAt(1)));
            // A chord of length Δs on curvature κ strays at most κ·Δs²/8 from the curve. Example:
            // tol = 0.001 m, κ = 1/100 gives Δs = √0.8 ≈ 0.894 m.
            int n = 1;                                  // Δs ≤ √(8·tol/κ_max)
            if (!IsLine && kmax > 1e-15)
            {
                // Floor on tol and cap on n keep a tiny tolerance or a long segment from producing
                // millions of samples.
                tol = Math.Max(tol, 1e-6);              // tránh số mẫu bùng nổ
                double step = Math.Sqrt(8 * tol / kmax);
                n = Math.Max(1, (int)Math.Ceiling(L / step));
                n = Math.Min(n, 100000);
            }
            for (int i = 0; i <= n; i++) ts.Add((double)i / n);
            return ts;
        }
        // Mẫu cho đường song song với đoạn xoắn: sai số giảm theo |d|·κ_max
        internal List<double> SpiralOffsetParams(double d)
        {
            double kmax = Math.Max(Math.Abs(CurvatureAt(0)), Math.Abs(CurvatureAt(1)));
            // Offsetting by d enlarges curvature errors by about 1 + |d|·κ, so the base 5e-4 m
            // tolerance is tightened by that factor.
            return SampleParams(5e-4 / (1 + Math.Abs(d) * kmax));
        }

        // Giao với đường thẳng p + s·u ; trả về (t trên đoạn, s trên đường thẳng).
        // extendLine = đoạn thẳng được kéo dài vô hạn.
        public IEnumerable<KeyValuePair<double, double>> IntersectLine(V2 p, V2 u, bool extendLine)
        {
            if (spiral)
            {
                foreach (var kv in SpiralIntersectLine(p, u)) yield return kv;
                yield break;
            }
            if (!IsArc)
            {
                double s, t;
                if (Geo.LineLine(A, B - A, p, u, out s, out t) && (extendLine || (s >= -1e-9 && s <= 1 + 1e-9)))
                    yield return new KeyValuePair<double, double>(s, t);
                yield break;
            }
            V2 c = Center;
            foreach (var ts in Geo.LineCircle(p, u, c, Radius))
            {
                // Circle hits outside the swept angle are dropped. The tolerance is a length that
                // grows with radius, turned into an angle.
                double tp = ArcParamOf(p + u * ts, 1e-7 * Math.Max(1, Radius) / Radius);
                if (double.IsNaN(tp)) continue;
                yield return new KeyValuePair<double, double>(tp, ts);
            }
        }
        // f(t) = cross(u, X(t) − p): tìm nghiệm bằng quét lưới rồi chia đôi.
        private List<KeyValuePair<double, double>> SpiralIntersectLine(V2 p, V2 u)
        {
            var res = new List<KeyValuePair<double, double>>();
            Func<double, double> h = delegate(double t) { return u.Cross(PointAt(t) - p); };
            // Số ô lưới: mỗi ô ≤ 0.02 rad chuyển hướng, thêm 16 ô.
            int n = Math.Max(16, Math.Min(256, (int)Math.Ceiling(Math.Abs(Deflection) / 0.02) + 16));
            double ta = 0, ha = h(0);
            // A root exactly on a grid node is recorded directly. The bisection branch skips it
            // when ha is already near zero so it is not added twice.
            if (Math.Abs(ha) < 1e-10) res.Add(new KeyValuePair<double, double>(0, (A - p).Dot(u)));
            for (int i = 1; i <= n; i++)
            {
                double tb = (double)i / n, hb = h(tb);
                if (Math.Abs(hb) < 1e-10)
                    res.Add(new KeyValuePair<double, double>(tb, (PointAt(tb) - p).Dot(u)));
                else if (Math.Abs(ha) >= 1e-10 && Math.Sign(ha) != Math.Sign(hb))
                {
                    double lo = ta, hi = tb, vlo = ha;
                    // Bisection stops once the bracket is under 1e-11 m of length or after 80
                    // halvings.
                    for (int it = 0; it < 80 && (hi - lo) * Length > 1e-11; it++)     // chia đôi
                    {
                        double mid = 0.5 * (lo + hi), vm = h(mid);
                        if (Math.Sign(vm) == Math.Sign(vlo)) { lo = mid; vlo = vm; } else hi = mid;
                    }
                    double tf = 0.5 * (lo + hi);
                    res.Add(new KeyValuePair<double, double>(tf, (PointAt(tf) - p).Dot(u)));
                }
                ta = tb; ha = hb;
            }
            return res;
        }
    }

    // ====================================================================
    // THIẾT KẾ MẶT BẰNG
    //   DesignPI : đỉnh + R + Lct vào + Lct ra
    //   Các yếu tố: α, θ1 θ2, p1 p2, Tc1 Tc2, T1 T2, Kc, K, P
    //   Tuyến: thẳng + đoạn xoắn + cung tròn + đoạn xoắn + thẳng
    // ====================================================================
    public sealed class DesignPI
    {
        public V2 Point;
        /// <summary>
        /// L1 is the entry transition, L2 the exit; any negative L2 makes the curve symmetric.
        /// </summary>
        public double R, L1, L2 = -1;               // L2 < 0 → dùng L1 (đối xứng)
        public string Name;                          // tên đỉnh (tuỳ chọn)

        public DesignPI() { }
        public DesignPI(double x, double y, double r = 0, double l = 0) { Point = new V2(x, y); R = r; L1 = l; }
        public double LOut { get { return L2 < 0 ? L1 : L2; } }
    }

    public sealed class HorizontalOptions
    {
        public double RMinLimit;                     // R < R min giới hạn → lỗi
        public double RMinNormal;                    // R < R min thông thường → cảnh báo
        public double LMin;                          // Lct min → cảnh báo (0 = không kiểm tra)
        public bool RequireTransition = false;       // bắt buộc có đường cong chuyển tiếp hai phía
        public double MinTangent = 0;                // đoạn chêm tối thiểu giữa hai đường cong
        public double TinyDeflection = 0.0001;       // góc ngoặt nhỏ hơn → không cắm cong
    }

    public sealed class DesignIssue
    {
        public int Vertex;                           // chỉ số đỉnh (−1 nếu toàn tuyến)
        public string Code, Message;
        public IssueSeverity Severity;
        public override string ToString() { return Severity + " " + Code + " @" + Vertex + ": " + Message; }
    }

    public sealed class CurveElements
    {
        public int Vertex;
        public string Name;
        public double Alpha;                         // α ∈ (−π;π]  : + trái / − phải
        public double R, L1, L2;
        public double Theta1, Theta2;                // góc đoạn xoắn (rad)
        public double P1, P2, Tc1, Tc2;              // độ dịch và đoạn tiếp tuyến phụ của đoạn xoắn
        public double T1, T2;                        // tiếp tuyến PI→ND và PI→NC
        public double Kc, K;                         // chiều dài cung tròn và tổng K = Kc + L1 + L2
        public double P;                             // phân cự
        public V2 Center, PI, ND, TD, PM, TC, NC;    // ND/NC = đầu/cuối đường cong, TD/TC = đầu/cuối cung tròn, PM = điểm giữa cung
        public double SND, STD, SP, STC, SNC;        // lý trình các điểm trên tuyến
        public int Turn { get { return Alpha >= 0 ? 1 : -1; } }
        public bool HasTransition { get { return L1 > 0 || L2 > 0; } }
        public bool Valid = true;

        public override string ToString()
        {
            return String.Format(CultureInfo.InvariantCulture,
                "{0} α={1:0.0000}° R={2:0.###} L={3:0.###}/{4:0.###} T={5:0.000}/{6:0.000} K={7:0.000} P={8:0.000}",
                Name, Alpha * 180d / Math.PI, R, L1, L2, T1, T2, K, P);
        }
    }

    public sealed class HorizontalResult
    {
        public List<CurveElements> Curves = new List<CurveElements>();
        public List<DesignIssue> Issues = new List<DesignIssue>();
        public Path2 Path;                           // đường tuyến đã dựng
        public bool HasErrors { get { return Issues.Any(delegate(DesignIssue i) { return i.Severity == IssueSeverity.Error; }); } }

        public Alignment ToAlignment(double startStation = 0) { return new Alignment(Path, startStation); }
    }

    public static class HorizontalDesign
    {
        public static HorizontalResult Build(IList<DesignPI> pis, HorizontalOptions o = null)
        {
            o = o ?? new HorizontalOptions();
            var R = new HorizontalResult();
            int n = pis != null ? pis.Count : 0;
            // Fewer than 2 vertices or two coincident consecutive vertices produce a single error
            // and an empty path. No curve elements are returned.
            if (n < 2)
            {
                R.Issues.Add(Issue(-1, "BAD_INPUT", IssueSeverity.Error, "Cần ít nhất 2 đỉnh"));
                R.Path = new Path2(new Seg[0]);
                return R;
            }
            for (int i = 0; i + 1 < n; i++)
                if (pis[i].Point.DistTo(pis[i + 1].Point) < 1e-9)
                {
                    R.Issues.Add(Issue(i, "BAD_INPUT", IssueSeverity.Error, "Hai đỉnh trùng nhau"));
                    R.Path = new Path2(new Seg[0]);
                    return R;
                }

            var cv = new CurveElements[n];
            // The first and last vertices never get a curve, so cv[0] and cv[n−1] stay null.
            for (int i = 1; i + 1 < n; i++)
                cv[i] = Elements(pis, i, o, R.Issues);

            // Kiểm tra chồng cong và đoạn chêm trên từng cạnh
            for (int i = 0; i + 1 < n; i++)
            {
                var a = cv[i]; var b = cv[i + 1];
                double edge = pis[i].Point.DistTo(pis[i + 1].Point);
                // A missing or invalid curve uses no tangent length on the edge. Both tangents on
                // an edge must fit within its length.
                double tsum = (a != null && a.Valid ? a.T2 : 0) + (b != null && b.Valid ? b.T1 : 0);
                double gap = edge - tsum;
                if (gap < -1e-9)
                {
                    string what = a != null && a.Valid && b != null && b.Valid
                        ? "Đỉnh " + Label(pis, i) + " và " + Label(pis, i + 1) : "Đỉnh " + Label(pis, a != null && a.Valid ? i : i + 1);
                    int vv = a != null && a.Valid ? i : i + 1;
                    R.Issues.Add(Issue(vv, "OVERLAP", IssueSeverity.Error,
                        string.Format(CultureInfo.InvariantCulture,
                            "{0}: tổng tiếp tuyến {1:0.###} m > cạnh {2:0.###} m (chồng cong)", what, tsum, edge)));
                    // On overlap both neighbouring curves are marked invalid, so each is later
                    // drawn as a sharp corner at its vertex.
                    if (a != null) a.Valid = false;
                    if (b != null) b.Valid = false;
                }
                else if (o.MinTangent > 0 && a != null && a.Valid && b != null && b.Valid && gap < o.MinTangent - 1e-9)
                    R.Issues.Add(Issue(i + 1, "SHORT_TANGENT", IssueSeverity.Warning,
                        string.Format(CultureInfo.InvariantCulture,
                            "Đoạn chêm giữa {0} và {1} = {2:0.###} m < {3:0.###} m", Label(pis, i), Label(pis, i + 1), gap, o.MinTangent)));
            }

            // Dựng tuyến và ghi lý trình các điểm chính
            var segs = new List<Seg>();
            V2 cur = pis[0].Point;
            double soFar = 0;
            System.Action<Seg> add = delegate(Seg s)
            {
                // Null or near-zero segments are skipped so they add neither a segment nor station
                // length.
                if (s != null && s.Length > 1e-12) { segs.Add(s); soFar += s.Length; }
            };
            for (int i = 1; i + 1 < n; i++)
            {
                var c = cv[i];
                // No curve or an invalid curve: the line runs straight to the vertex itself.
                if (c == null || !c.Valid) { add(new Seg(cur, pis[i].Point)); cur = pis[i].Point; continue; }
                add(new Seg(cur, c.ND));
                // Stations are read between add calls, so they must be recorded in path order: ND,
                // TD, arc, TC, NC.
                c.SND = soFar;
                if (c.L1 > 0)
                    add(SpiralSeg.Entry(c.ND, (pis[i].Point - pis[i - 1].Point).Angle, c.R, c.L1, c.Turn));
                c.STD = soFar;
                // The circular part turns |α| − θ1 − θ2, signed by the turn direction.
                var arc = new Seg(c.TD, c.TC, Math.Tan(c.Turn * (Math.Abs(c.Alpha) - c.Theta1 - c.Theta2) / 4));
                // SP is the station of PM measured along the built arc.
                double tp = arc.IsArc ? arc.ClosestT(c.PM) : 0.5;          // vị trí điểm giữa trên cung tròn
                c.SP = soFar + tp * arc.Length;
                add(arc);
                c.STC = soFar;
                if (c.L2 > 0)
                    add(SpiralSeg.Exit(c.NC, (pis[i + 1].Point - pis[i].Point).Angle, c.R, c.L2, c.Turn));
                c.SNC = soFar;
                cur = c.NC;
            }
            add(new Seg(cur, pis[n - 1].Point));

            R.Path = new Path2(segs);
            // Invalid curves are still reported, but vertices without a curve (null) are not.
            for (int i = 1; i + 1 < n; i++) if (cv[i] != null) R.Curves.Add(cv[i]);
            return R;
        }

        // Tên đỉnh dùng trong thông báo: tên riêng hoặc đầu/cuối tuyến hoặc "Đ" + chỉ số
        private static string Label(IList<DesignPI> pis, int i)
        {
            if (!String.IsNullOrEmpty(pis[i].Name)) return pis[i].Name;
            return i == 0 ? "đầu tuyến" : (i == pis.Count - 1 ? "cuối tuyến" : "Đ" + i);
        }

        private static DesignIssue Issue(int v, string code, IssueSeverity sev, string msg)
        {
            return new DesignIssue { Vertex = v, Code = code, Severity = sev, Message = msg };
        }

        // =============================================================
        // Yếu tố đường cong tại đỉnh i: α, θ, p, Tc, tâm, T1 T2, ND TD TC NC, Kc K, P
        // =============================================================
        public static CurveElements Elements(IList<DesignPI> pis, int i, HorizontalOptions o, List<DesignIssue> issues)
        {
            o = o ?? new HorizontalOptions();
            issues = issues ?? new List<DesignIssue>();
            var pi = pis[i];
            V2 u0 = (pi.Point - pis[i - 1].Point).Unit;             // hướng cánh trước
            V2 u1 = (pis[i + 1].Point - pi.Point).Unit;             // hướng cánh sau

            // Signed deflection between the two legs, positive for a left turn.
            double alpha = Geo.NormPi(u1.Angle - u0.Angle);          // + trái / − phải
            string label = Label(pis, i);
            // R ≤ 0 means no curve here; no issue is raised.
            if (pi.R <= 0)                                           // không có R → không cắm cong
            {
                return null;
            }
            if (Math.Abs(alpha) < o.TinyDeflection)
            {
                issues.Add(Issue(i, "TINY_ANGLE", IssueSeverity.Info,
                    label + ": góc ngoặt quá nhỏ, không cắm cong"));
                return null;
            }

            // Negative transition lengths are treated as 0.
            double R = pi.R, L1 = Math.Max(0, pi.L1), L2 = Math.Max(0, pi.LOut);
            int turn = alpha >= 0 ? 1 : -1;                                     // +1 khi ngoặt trái
            var cv = new CurveElements
            {
                Vertex = i, Name = label, Alpha = alpha, R = R, L1 = L1, L2 = L2, PI = pi.Point,
                Theta1 = SpiralSeg.Theta(R, L1), Theta2 = SpiralSeg.Theta(R, L2),
                P1 = SpiralSeg.Shift(R, L1), P2 = SpiralSeg.Shift(R, L2),
                Tc1 = SpiralSeg.TangentShift(R, L1), Tc2 = SpiralSeg.TangentShift(R, L2)
            };
            CultureInfo inv = CultureInfo.InvariantCulture;

            // Kiểm tra bán kính
            if (o.RMinLimit > 0 && R < o.RMinLimit - 1e-9)
            {
                issues.Add(Issue(i, "R_LT_LIMIT", IssueSeverity.Error,
                    string.Format(inv, "{0}: R = {1:0.###} m < R min giới hạn {2:0.###} m",
                        label, R, o.RMinLimit)));
                cv.Valid = false;
            }
            else if (o.RMinNormal > 0 && R < o.RMinNormal - 1e-9)
                issues.Add(Issue(i, "R_LT_NORMAL", IssueSeverity.Warning,
                    string.Format(inv, "{0}: R = {1:0.###} m < R min thông thường {2:0.###} m",
                        label, R, o.RMinNormal)));

            // Kiểm tra đường cong chuyển tiếp
            if (o.RequireTransition && (L1 <= 0 || L2 <= 0))
                issues.Add(Issue(i, "TRANSITION_REQUIRED", IssueSeverity.Warning,
                    label + ": cần đường cong chuyển tiếp"));
            else if (o.LMin > 0 && ((L1 > 0 && L1 < o.LMin - 1e-9) || (L2 > 0 && L2 < o.LMin - 1e-9)))
                issues.Add(Issue(i, "L_LT_MIN", IssueSeverity.Warning,
                    string.Format(inv, "{0}: Lct = {1:0.###}/{2:0.###} m < {3:0.###} m",
                        label, L1, L2, o.LMin)));

            // Góc ngoặt phải đủ cho hai đoạn xoắn
            if (cv.Theta1 + cv.Theta2 > Math.Abs(alpha) + 1e-12)
            {
                issues.Add(Issue(i, "ALPHA_LT_2THETA", IssueSeverity.Error,
                    string.Format(inv,
                        "{0}: góc ngoặt {1:0.####}° < θ1 + θ2 = {2:0.####}° – không đủ góc cho cung tròn (giảm Lct hoặc tăng R)",
                        label, Math.Abs(alpha) * 180 / Math.PI, (cv.Theta1 + cv.Theta2) * 180 / Math.PI)));
                cv.Valid = false;
            }

            // Tâm cung: giao hai đường song song với hai cánh, dịch vào trong R + p
            V2 nL = u0.Perp * (alpha >= 0 ? 1 : -1);
            V2 nR = u1.Perp * (alpha >= 0 ? 1 : -1);
            V2 OA = pi.Point + nL * (R + cv.P1);
            V2 OB = pi.Point + nR * (R + cv.P2);

            double tA;
            // Legs parallel after shifting means α is near 0 or ±π.
            if (!Geo.LineLine(OA, u0, OB, u1, out tA, out double _))
            {
                issues.Add(Issue(i, "BAD_INPUT", IssueSeverity.Error, label + ": hai cánh song song"));
                cv.Valid = false; return cv;
            }
            cv.Center = OA + u0 * tA;
            // Feet of the perpendiculars from the center; ND and NC lie Tc1 and Tc2 beyond them
            // along the legs.
            V2 pA = pi.Point + u0 * (cv.Center - pi.Point).Dot(u0);          // chân vuông góc từ tâm xuống cánh trước
            V2 pB = pi.Point + u1 * (cv.Center - pi.Point).Dot(u1);          // chân vuông góc từ tâm xuống cánh sau

            // Đầu và cuối đường cong, tiếp tuyến
            cv.ND = pA - u0 * cv.Tc1;
            cv.NC = pB + u1 * cv.Tc2;
            cv.T1 = (pi.Point - cv.ND).Dot(u0);
            cv.T2 = (cv.NC - pi.Point).Dot(u1);

            // Đầu và cuối cung tròn
            cv.TD = L1 > 0 ? SpiralSeg.Entry(cv.ND, u0.Angle, R, L1, turn).B : cv.ND;
            cv.TC = L2 > 0 ? SpiralSeg.Exit(cv.NC, u1.Angle, R, L2, turn).A : cv.NC;
            // Clamped so an invalid curve never has a negative arc length.
            cv.Kc = R * Math.Max(0, Math.Abs(alpha) - cv.Theta1 - cv.Theta2);
            cv.K = cv.Kc + L1 + L2;

            // Phân cự và điểm giữa cung
            double dC = pi.Point.DistTo(cv.Center);
            // External distance. Example: no transitions, α = 90°, R = 100 gives dC = 100/cos 45°
            // ≈ 141.42, so P ≈ 41.42.
            cv.P = dC - R;
            // Midpoint of the curve is taken on the line from the center toward the vertex.
            cv.PM = cv.Center + (pi.Point - cv.Center).Unit * R;
            return cv;
        }
    }
}
