using System;
using System.Collections.Generic;
using System.Linq;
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
        /// NaN means the criterion is not set, and Check skips it. IMax is in percent, while
        /// GradeSegment.Grade is a fraction.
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
        /// Returns an empty result for null input. Duplicate points are dropped with a warning and
        /// curves are fitted only at inner points. Criteria are checked only when c is given.
        /// Issues never stop the build.
        /// </summary>
        public static VerticalResult Build(IList<RoadPvi> pvis, VerticalCriteria c = null)
        {
            var r = new VerticalResult();
            if (pvis == null) return r;

            // 1) PVI: sắp theo S, bỏ trùng
            foreach (var p in pvis.OrderBy(p => p.S))
            {
                // The input is sorted, so the gap is never negative. A point within 1e-6 of the
                // last kept one is dropped, and since OrderBy is stable, the earlier one in input
                // order survives. Vertex is the position the dropped point would have taken.
                if (r.Pvis.Count > 0 && p.S - r.Pvis[r.Pvis.Count - 1].S < 1e-6)
                {
                    r.Issues.Add(new DesignIssue { Vertex = r.Pvis.Count, Code = "PVI_DUP",
                        Severity = IssueSeverity.Warning, Message = "Bỏ PVI trùng lý trình " + Alignment.FormatKm(p.S, "0.00") });
                    continue;
                }
                // Copies each point, so the caller's list and objects are left unchanged.
                r.Pvis.Add(new RoadPvi(p.S, p.Z, p.R));
            }
            // With fewer than two points there are no grades, and the result reports IsEmpty.
            if (r.Pvis.Count < 2) return r;

            // 2) Dốc giữa các PVI liên tiếp
            for (int i = 0; i + 1 < r.Pvis.Count; i++)
                r.Grades.Add(new GradeSegment { S0 = r.Pvis[i].S, S1 = r.Pvis[i + 1].S, Z0 = r.Pvis[i].Z, Z1 = r.Pvis[i + 1].Z });

            // 3) Cong đứng tại PVI trong
            for (int k = 1; k + 1 < r.Pvis.Count; k++)
            {
                RoadPvi p = r.Pvis[k];
                // An R of zero or less marks a point without a vertical curve.
                if (p.R <= 0.0) continue;
                double g1 = r.Grades[k - 1].Grade;
                double g2 = r.Grades[k].Grade;
                double diff = Math.Abs(g2 - g1);
                if (diff < 1e-6) continue;                  // không đổi dốc → bỏ qua
                // Grades are fractions. Example: R = 2000, g1 = 0.02, g2 = -0.01 gives T = 30, L =
                // 60, P = 900 / 4000 = 0.225.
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
                // Index runs from 1 to Count - 2, so both neighbouring PVIs exist.
                double prevEnd = r.Pvis[vc.Index - 1].S, nextBeg = r.Pvis[vc.Index + 1].S;
                VerticalCurve prev = r.Curves.FirstOrDefault(o => o.Index == vc.Index - 1);
                VerticalCurve next = r.Curves.FirstOrDefault(o => o.Index == vc.Index + 1);
                // A curve may reach up to the neighbour's curve end or, if the neighbour has no
                // curve, up to the neighbouring PVI. An overlap between two curves is reported on
                // both.
                double limitBeg = prev != null ? prev.SEnd : prevEnd;
                double limitEnd = next != null ? next.SBegin : nextBeg;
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
            // The fractional grade is scaled by 100 to compare with IMax. Vertex here is the grade
            // segment index, not a PVI index.
            if (!double.IsNaN(c.IMax))
                for (int i = 0; i < r.Grades.Count; i++)
                {
                    double pct = Math.Abs(r.Grades[i].Grade) * 100.0;
                    if (pct > c.IMax + 1e-9)
                        r.Issues.Add(new DesignIssue { Vertex = i, Code = "GRADE_MAX", Severity = IssueSeverity.Warning,
                            Message = string.Format(IC, "Dốc {0:0.00}% đoạn {1} – {2} > i max {3:0.##}% ({4})", pct,
                                Alignment.FormatKm(r.Grades[i].S0, "0.00"), Alignment.FormatKm(r.Grades[i].S1, "0.00"), c.IMax, c.GradeRef) });
                }
            foreach (var vc in r.Curves)
            {
                // Crest when the grade drops (G2 < G1).
                double limit = vc.Crest ? c.CrestLimit  : c.SagLimit;
                double norm  = vc.Crest ? c.CrestNormal : c.SagNormal;
                string type  = vc.Crest ? "lồi" : "lõm";
                // A radius below the limit value gives an error and skips the normal-value
                // warning. A NaN threshold turns that check off.
                if (!double.IsNaN(limit) && vc.R < limit - 1e-6)
                    r.Issues.Add(new DesignIssue { Vertex = vc.Index, Code = "VR_LIMIT", Severity = IssueSeverity.Error,
                        Message = string.Format(IC, "Cong đứng {0} tại {1}: R = {2:0} < R tối thiểu giới hạn {3:0} m ({4})",
                            type, Alignment.FormatKm(vc.S, "0.00"), vc.R, limit, c.CurveRef) });
                else if (!double.IsNaN(norm) && vc.R < norm - 1e-6)
                    r.Issues.Add(new DesignIssue { Vertex = vc.Index, Code = "VR_NORMAL", Severity = IssueSeverity.Warning,
                        Message = string.Format(IC, "Cong đứng {0} tại {1}: R = {2:0} < R tối thiểu thông thường {3:0} m",
                            type, Alignment.FormatKm(vc.S, "0.00"), vc.R, norm) });
                // L is the full curve length, 2T.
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
            // Fewer than two ground points give an empty list.
            if (ground == null || ground.Count < 2) return list;
            List<int> idx = GroundProfile.Simplify(ground, eps);
            for (int i = 0; i < idx.Count; i++)
            {
                // Elevation is ground plus fill, rounded to 3 decimals. Only inner points get
                // radius r, so with the default r = 0 the profile has no curves.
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
        /// Values under 0.005 in magnitude print as 0.00, so -0.004 shows 0.00, not -0.00. Every
        /// formatter here prints NaN as an empty string.
        /// </summary>
        public static string F2(double v)  { return double.IsNaN(v) ? "" : (Math.Abs(v) < 0.005 ? 0.0 : v).ToString("0.00", IC); }
        public static string F3(double v)  { return double.IsNaN(v) ? "" : v.ToString("0.000", IC); }
        public static string F0(double v)  { return double.IsNaN(v) ? "" : v.ToString("0", IC); }
        /// <summary>
        /// g is a fraction: 0.0235 prints as 2.35%.
        /// </summary>
        public static string Pct(double g) { return double.IsNaN(g) ? "" : ((Math.Abs(g) < 5e-7 ? 0.0 : g * 100.0).ToString("0.00", IC) + "%"); }
        public static string Km(double s)  { return Alignment.FormatKm(s, "0.00"); }
    }
}
