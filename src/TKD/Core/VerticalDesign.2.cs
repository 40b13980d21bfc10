using System;
using System.Runtime.Serialization;

namespace MIVELIA.TKD.Core
{
    /// <summary>Cong đứng.</summary>
    [DataContract]
    public sealed class RoadPvi
    {
        /// <summary>
        /// The DataMember orders fix the serialized field sequence. R ≤ 0 means no vertical curve
        /// at this point.
        /// </summary>
        [DataMember(Order = 1)] public double S;
        [DataMember(Order = 2)] public double Z;
        [DataMember(Order = 3)] public double R;
        public RoadPvi() { }
        public RoadPvi(double s, double z, double r = 0) { S = s; Z = z; R = r; }
        public override string ToString() { return MIVELIA.Road.Alignment.FormatKm(S, "0.00") + " " + Z.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + (R > 0 ? " R=" + R.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : ""); }
    }
    /// <summary>
    /// Build creates these only with R &gt; 0 and a grade change, so L is never zero there; ZAt
    /// divides by L.
    /// </summary>
    public sealed class VerticalCurve
    {
        public int Index;
        public double S, Z, R, G1, G2, T, L, P, SBegin, SEnd, ZBegin, ZEnd;
        public bool Crest { get { return G2 < G1; } }
        /// <summary>
        /// Parabola from SBegin. At d = L it gives ZBegin + (G1 + G2) L / 2, which equals ZEnd
        /// since ZBegin = Z - G1 T and L = 2T.
        /// </summary>
        public double ZAt(double s) { double d = s - SBegin; return ZBegin + G1 * d + (G2 - G1) / (2.0 * L) * d * d; }
    }
    public sealed class GradeSegment
    {
        public double S0, S1, Z0, Z1;
        /// <summary>
        /// A zero or reversed length returns grade 0 instead of dividing by zero.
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
            // Curves are tried before grades because a curve replaces the tangent grades over its
            // span. A station more than 1e-6 outside the profile gives NaN.
            if (IsEmpty || s < SStart - 1e-6 || s > SEnd + 1e-6) return double.NaN;
            foreach (var c in Curves) if (s >= c.SBegin - 1e-9 && s <= c.SEnd + 1e-9) return c.ZAt(s);
            foreach (var g in Grades) if (s >= g.S0 - 1e-9 && s <= g.S1 + 1e-9) return g.Z0 + g.Grade * (s - g.S0);
            return double.NaN;
        }
        public double GradeAt(double s)
        {
            if (IsEmpty) return double.NaN;
            // There is no range check here. Inside a curve the grade changes linearly from G1 to
            // G2.
            foreach (var c in Curves) if (s >= c.SBegin && s <= c.SEnd) return c.G1 + (c.G2 - c.G1) * (s - c.SBegin) / c.L;
            foreach (var g in Grades) if (s >= g.S0 - 1e-9 && s <= g.S1 + 1e-9) return g.Grade;
            return double.NaN;
        }
        /// <summary>Mẫu (s, z) đủ dày để vẽ.</summary>
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, double>> Sample(double s0, double s1, double step = 2.0)
        {
            var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<double, double>>();
            if (IsEmpty) return list;
            // The range is clamped to the profile, and an empty or inverted range gives an empty
            // list.
            s0 = Math.Max(s0, SStart); s1 = Math.Min(s1, SEnd);
            if (s1 <= s0) return list;
            var ss = new System.Collections.Generic.List<double> { s0, s1 };
            foreach (var p in Pvis) ss.Add(p.S);
            foreach (var c in Curves)
            {
                ss.Add(c.SBegin); ss.Add(c.SEnd);
                // Only curves are subdivided, since grades are straight between break points.
                // Example: L = 60, step = 2 gives 30 parts, and each curve gets at least 2.
                int n = Math.Max(2, (int)Math.Ceiling(c.L / step));
                for (int i = 1; i < n; i++) ss.Add(c.SBegin + c.L * i / n);
            }
            foreach (double s in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(ss, v => v >= s0 - 1e-9 && v <= s1 + 1e-9), v => v))
            {
                // Stations within 1e-6 of the last kept one are merged.
                if (list.Count > 0 && s - list[list.Count - 1].Key < 1e-6) continue;
                list.Add(new System.Collections.Generic.KeyValuePair<double, double>(s, ZAt(s)));
            }
            return list;
        }
    }
}
