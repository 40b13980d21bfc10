/*
 * Builds a road's vertical profile from PVIs: they are sorted by station S with near-duplicates
 * dropped, straight grade segments join consecutive points, and each interior point with R > 0
 * gets a symmetric parabolic vertical curve. Overlapping curves, and the optional grade, radius
 * and length criteria, are reported as DesignIssue entries rather than exceptions. VerticalResult
 * then answers elevation and grade queries and gives drawing samples, with curves taking priority
 * over the grade lines they replace. FollowGround makes a PVI list from ground points to feed
 * Build, and DFormat prints values with the invariant culture, giving an empty string for NaN.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    /// <summary>
    /// Tiêu chí kiểm tra trắc dọc.
    ///   Imax (%) dốc dọc tối đa
    ///   R lồi / R lõm tối thiểu giới hạn và thông thường (m)
    ///   Chiều dài cong đứng tối thiểu (m)
    /// </summary>
    public sealed class VerticalCriteria
    {
        public string  Standard;
        public double  Vtk;          // km/h
        public string  GradeRef;
        public string  CurveRef;
        /// <summary>
        /// NaN leaves a criterion unset; Check skips any field still NaN, so criteria can be filled
        /// in selectively.
        /// </summary>
        public double  IMax = double.NaN;
        public double  CrestLimit = double.NaN,  CrestNormal = double.NaN;   // R lồi
        public double  SagLimit = double.NaN,    SagNormal = double.NaN;     // R lõm
        public double  LMin = double.NaN;                                    // chiều dài cong đứng tối thiểu
    }

    /// <summary>Đường đỏ trắc dọc: sắp PVI → dốc → cong đứng → kiểm tra Imax / R.</summary>
    public static class VerticalDesign
    {
        private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Returns a result filled step by step; a null list or fewer than two distinct stations
        /// yields an IsEmpty result with no grades or curves.
        /// </summary>
        public static VerticalResult Build(IList<RoadPvi> pvis, VerticalCriteria c = null)
        {
            var r = new VerticalResult();
            if (pvis == null) return r;

            // 1) PVI: sắp theo S, bỏ trùng
            foreach (var p in pvis.OrderBy(p => p.S))
            {
                // Points arrive sorted ascending, so the gap to the last kept point is never
                // negative; OrderBy is stable, so among stations within 1e-6 the earliest in input
                // order is kept.
                if (r.Pvis.Count > 0 && p.S - r.Pvis[r.Pvis.Count - 1].S < 1e-6)
                {
                    r.Issues.Add(new DesignIssue { Vertex = r.Pvis.Count, Code = "PVI_DUP",
                        Severity = IssueSeverity.Warning, Message = "Bỏ PVI trùng lý trình " + Alignment.FormatKm(p.S, "0.00") });
                    continue;
                }
                // Copies each point, so later changes to the caller's PVIs do not alter the
                // result.
                r.Pvis.Add(new RoadPvi(p.S, p.Z, p.R));
            }
            if (r.Pvis.Count < 2) return r;

            // 2) Dốc giữa các PVI liên tiếp
            for (int i = 0; i + 1 < r.Pvis.Count; i++)
                r.Grades.Add(new GradeSegment { S0 = r.Pvis[i].S, S1 = r.Pvis[i + 1].S, Z0 = r.Pvis[i].Z, Z1 = r.Pvis[i + 1].Z });

            // 3) Cong đứng tại PVI trong
            for (int k = 1; k + 1 < r.Pvis.Count; k++)
            {
                RoadPvi p = r.Pvis[k];
                // The loop bounds exclude the first and last PVI, so end points never get a curve;
                // R <= 0 also means no curve.
                if (p.R <= 0.0) continue;
                double g1 = r.Grades[k - 1].Grade;
                double g2 = r.Grades[k].Grade;
                double diff = Math.Abs(g2 - g1);
                if (diff < 1e-6) continue;                  // không đổi dốc → bỏ qua
                // T is the tangent length. Example: R = 3000, g1 = +0.02, g2 = -0.01 gives diff
                // 0.03, T = 45 m, L = 90 m, P = 45²/6000 = 0.3375 m, ZBegin = Z - 0.9.
                double T = p.R * diff / 2.0;
                r.Curves.Add(new VerticalCurve
                {
                    Index = k, S = p.S, Z = p.Z, R = p.R, G1 = g1, G2 = g2,
                    T = T, L = 2.0 * T,
                    P = T * T / (2.0 * p.R),                // sagitta
                    SBegin = p.S - T, SEnd = p.S + T,
                    ZBegin = p.Z - g1 * T, ZEnd = p.Z + g2 * T,
                });
            }

            // 4) Cong đứng chồng lên cong kề hoặc vượt PVI kề
            foreach (var vc in r.Curves)
            {
                // Grades[i] spans Pvis[i] to Pvis[i+1], so these are the PVIs on either side; a
                // neighbouring curve tightens the limit to its own end.
                double prevEnd = r.Pvis[vc.Index - 1].S, nextBeg = r.Pvis[vc.Index + 1].S;
                VerticalCurve prev = r.Curves.FirstOrDefault(o => o.Index == vc.Index - 1);
                VerticalCurve next = r.Curves.FirstOrDefault(o => o.Index == vc.Index + 1);
                double limitBeg = prev != null ? prev.SEnd : prevEnd;
                double limitEnd = next != null ? next.SBegin : nextBeg;
                // An error is raised when the curve starts before the previous curve ends (or the
                // previous PVI) or ends after the next one begins.
                if (vc.SBegin < limitBeg - 1e-6 || vc.SEnd > limitEnd + 1e-6)
                    r.Issues.Add(new DesignIssue { Vertex = vc.Index, Code = "VC_OVERLAP", Severity = IssueSeverity.Error,
                        Message = string.Format(IC, "Cong đứng tại {0} (T = {1:0.00} m) chồng lên cong / vượt PVI kề – giảm R",
                            Alignment.FormatKm(vc.S, "0.00"), vc.T) });
            }

            // 5) Kiểm tra tiêu chí
            if (c != null) Check(r, c);
            return r;
        }

        // ================================================================================ kiểm tra
        private static void Check(VerticalResult r, VerticalCriteria c)
        {
            if (!double.IsNaN(c.IMax))
                for (int i = 0; i < r.Grades.Count; i++)
                {
                    // Grades are ratios, so they are scaled to percent to compare with IMax; a
                    // 0.065 grade is 6.5% and exceeds IMax = 6.
                    double pct = Math.Abs(r.Grades[i].Grade) * 100.0;
                    if (pct > c.IMax + 1e-9)
                        r.Issues.Add(new DesignIssue { Vertex = i, Code = "GRADE_MAX", Severity = IssueSeverity.Warning,
                            Message = string.Format(IC, "Dốc {0:0.00}% đoạn {1} – {2} > i max {3:0.##}% ({4})", pct,
                                Alignment.FormatKm(r.Grades[i].S0, "0.00"), Alignment.FormatKm(r.Grades[i].S1, "0.00"), c.IMax, c.GradeRef) });
                }
            foreach (var vc in r.Curves)
            {
                // A crest is a curve where the grade falls (G2 < G1); it is checked against crest
                // radii, otherwise against sag radii.
                double limit = vc.Crest ? c.CrestLimit  : c.SagLimit;
                double norm  = vc.Crest ? c.CrestNormal : c.SagNormal;
                string type  = vc.Crest ? "lồi" : "lõm";
                // The else-if means a radius below the limit value reports only VR_LIMIT, never
                // VR_NORMAL as well.
                if (!double.IsNaN(limit) && vc.R < limit - 1e-6)
                    r.Issues.Add(new DesignIssue { Vertex = vc.Index, Code = "VR_LIMIT", Severity = IssueSeverity.Error,
                        Message = string.Format(IC, "Cong đứng {0} tại {1}: R = {2:0} < R tối thiểu giới hạn {3:0} m ({4})",
                            type, Alignment.FormatKm(vc.S, "0.00"), vc.R, limit, c.CurveRef) });
                else if (!double.IsNaN(norm) && vc.R < norm - 1e-6)
                    r.Issues.Add(new DesignIssue { Vertex = vc.Index, Code = "VR_NORMAL", Severity = IssueSeverity.Warning,
                        Message = string.Format(IC, "Cong đứng {0} tại {1}: R = {2:0} < R tối thiểu thông thường {3:0} m",
                            type, Alignment.FormatKm(vc.S, "0.00"), vc.R, norm) });
                // Length is checked independently of radius, so one curve can raise both a radius
                // and a length issue.
                if (!double.IsNaN(c.LMin) && vc.L < c.LMin - 1e-6)
                    r.Issues.Add(new DesignIssue { Vertex = vc.Index, Code = "VC_LMIN", Severity = IssueSeverity.Warning,
                        Message = string.Format(IC, "Cong đứng tại {0}: K = {1:0.00} m < {2:0} m", Alignment.FormatKm(vc.S, "0.00"), vc.L, c.LMin) });
            }
        }

        // ================================================================================ PVI theo mặt đất
        /// <summary>Bám mặt đất: lấy điểm đặc trưng địa hình làm PVI, nâng thêm <paramref name="fill"/>. R cong = <paramref name="r"/> cho các PVI trong.</summary>
        public static List<RoadPvi> FollowGround(IList<GroundPoint> ground, double eps = 0.5, double fill = 0.5, double r = 0.0)
        {
            var list = new List<RoadPvi>();
            // At least two ground points are needed to form a profile; otherwise an empty list is
            // returned.
            if (ground == null || ground.Count < 2) return list;
            // Simplify returns indices into ground, which are used in the order returned.
            List<int> idx = GroundProfile.Simplify(ground, eps);
            for (int i = 0; i < idx.Count; i++)
            {
                GroundPoint gp = ground[idx[i]];
                // PVI đầu/cuối không có cong đứng
                list.Add(new RoadPvi(gp.S, Math.Round(gp.Z + fill, 3), (i > 0 && i < idx.Count - 1) ? r : 0.0));
            }
            return list;
        }
    }

    public static class DFormat
    {
        private static readonly System.Globalization.CultureInfo IC = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Values under 0.005 in magnitude become 0, so -0.004 prints "0.00" rather than "-0.00".
        /// </summary>
        public static string F2(double v)  { return double.IsNaN(v) ? "" : (Math.Abs(v) < 0.005 ? 0.0 : v).ToString("0.00", IC); }
        public static string F3(double v)  { return double.IsNaN(v) ? "" : v.ToString("0.000", IC); }
        public static string F0(double v)  { return double.IsNaN(v) ? "" : v.ToString("0", IC); }
        /// <summary>
        /// Takes a ratio, not a percent: 0.0235 prints "2.35%"; tiny values print as "0.00%".
        /// </summary>
        public static string Pct(double g) { return double.IsNaN(g) ? "" : ((Math.Abs(g) < 5e-7 ? 0.0 : g * 100.0).ToString("0.00", IC) + "%"); }
        public static string Km(double s)  { return Alignment.FormatKm(s, "0.00"); }
    }

    /// <summary>Cong đứng.</summary>
    [DataContract]
    public sealed class RoadPvi
    {
        /// <summary>
        /// The explicit Order values fix the serialized member order for the data contract.
        /// </summary>
        [DataMember(Order = 1)] public double S;
        [DataMember(Order = 2)] public double Z;
        [DataMember(Order = 3)] public double R;
        public RoadPvi() { }
        public RoadPvi(double s, double z, double r = 0) { S = s; Z = z; R = r; }
        public override string ToString() { return MIVELIA.Road.Alignment.FormatKm(S, "0.00") + " " + Z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + (R > 0 ? " R=" + R.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : ""); }
    }
    public sealed class VerticalCurve
    {
        public int Index;
        public double S, Z, R, G1, G2, T, L, P, SBegin, SEnd, ZBegin, ZEnd;
        public bool Crest { get { return G2 < G1; } }
        /// <summary>
        /// Parabola starting at ZBegin with slope G1; at d = L it gives ZBegin + (G1 + G2)·L/2,
        /// which with L = 2T equals ZEnd as set in Build.
        /// </summary>
        public double ZAt(double s) { double d = s - SBegin; return ZBegin + G1 * d + (G2 - G1) / (2.0 * L) * d * d; }
    }
    public sealed class GradeSegment
    {
        public double S0, S1, Z0, Z1;
        /// <summary>
        /// A span shorter than 1e-12 reports grade 0 instead of dividing by zero.
        /// </summary>
        public double Grade { get { return (S1 - S0) < 1e-12 ? 0.0 : (Z1 - Z0) / (S1 - S0); } }
        public double Length { get { return S1 - S0; } }
    }

    public sealed class VerticalResult
    {
        public readonly System.Collections.Generic.List<RoadPvi> Pvis = new System.Collections.Generic.List<RoadPvi>();
        public readonly System.Collections.Generic.List<VerticalCurve> Curves = new System.Collections.Generic.List<VerticalCurve>();
        public readonly System.Collections.Generic.List<GradeSegment> Grades = new System.Collections.Generic.List<GradeSegment>();
        public readonly System.Collections.Generic.List<MIVELIA.Road.DesignIssue> Issues = new System.Collections.Generic.List<MIVELIA.Road.DesignIssue>();
        public bool IsEmpty { get { return Pvis.Count < 2; } }
        public double SStart { get { return Pvis.Count == 0 ? 0.0 : Pvis[0].S; } }
        public double SEnd { get { return Pvis.Count == 0 ? 0.0 : Pvis[Pvis.Count - 1].S; } }

        public double ZAt(double s)
        {
            // Stations outside the PVI range, with 1e-6 tolerance, return NaN; curves are searched
            // first because inside a curve the parabola replaces the grade line, and the first
            // match wins.
            if (IsEmpty || s < SStart - 1e-6 || s > SEnd + 1e-6) return double.NaN;
            foreach (var c in Curves) if (s >= c.SBegin - 1e-9 && s <= c.SEnd + 1e-9) return c.ZAt(s);
            foreach (var g in Grades) if (s >= g.S0 - 1e-9 && s <= g.S1 + 1e-9) return g.Z0 + g.Grade * (s - g.S0);
            return double.NaN;
        }
        public double GradeAt(double s)
        {
            if (IsEmpty) return double.NaN;
            // Grade varies linearly across the curve from G1 to G2, so mid-curve returns their
            // average; there is no range check and no tolerance here, unlike ZAt.
            foreach (var c in Curves) if (s >= c.SBegin && s <= c.SEnd) return c.G1 + (c.G2 - c.G1) * (s - c.SBegin) / c.L;
            foreach (var g in Grades) if (s >= g.S0 - 1e-9 && s <= g.S1 + 1e-9) return g.Grade;
            return double.NaN;
        }
        /// <summary>Mẫu (s, z) đủ dày để vẽ.</summary>
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, double>> Sample(double s0, double s1, double step = 2.0)
        {
            var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, double>>();
            if (IsEmpty) return list;
            // The requested range is clamped to the profile; an empty or inverted range returns no
            // samples.
            s0 = Math.Max(s0, SStart); s1 = Math.Min(s1, SEnd);
            if (s1 <= s0) return list;
            // Grade segments are straight, so only their end points are needed; extra points are
            // added only inside curves.
            var ss = new System.Collections.Generic.List<double> { s0, s1 };
            foreach (var p in Pvis) ss.Add(p.S);
            foreach (var c in Curves)
            {
                ss.Add(c.SBegin); ss.Add(c.SEnd);
                // Example: L = 90, step = 2 gives n = 45 intervals and 44 interior points; n is at
                // least 2, so every curve gets a midpoint.
                int n = Math.Max(2, (int)Math.Ceiling(c.L / step));
                for (int i = 1; i < n; i++) ss.Add(c.SBegin + c.L * i / n);
            }
            foreach (double s in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(ss, v => v >= s0 - 1e-9 && v <= s1 + 1e-9), v => v))
            {
                // Stations within 1e-6 of the previous sample, such as a curve end equal to a PVI,
                // are added once.
                if (list.Count > 0 && s - list[list.Count - 1].Key < 1e-6) continue;
                list.Add(new System.Collections.Generic.KeyValuePair<double, double>(s, ZAt(s)));
            }
            return list;
        }
    }
}
