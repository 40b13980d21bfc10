/*
 * Samples a longitudinal ground profile along the centreline from a TIN and reduces it to its
 * significant break points. FromTin produces GroundPoints with strictly increasing stations.
 * Simplify, through Dp, picks the indices to keep within each run of closely spaced points, and
 * TerrainStations and Compact build on those indices. ZAt interpolates such a profile and needs it
 * sorted by S.
 */
namespace MIVELIA.TKD.Core
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Serialization;
    using MIVELIA.Road;
    using MIVELIA.Tin;

    // ===========================================================================
    //  Mặt đất từ TIN – lấy mẫu mặt bằng, làm mượt, giản hoá
    // ===========================================================================
    [DataContract]
    public sealed class GroundPoint
    {
        /// <summary>
        /// The DataMember orders fix the serialized order of station S, elevation Z and Name, and
        /// Name is left out when it is null.
        /// </summary>
        [DataMember(Order = 1)] public double S;
        [DataMember(Order = 2)] public double Z;
        [DataMember(Order = 3, EmitDefaultValue = false)] public string Name;

        public GroundPoint() { }
        public GroundPoint(double s, double z, string name = null) { S = s; Z = z; Name = name; }
        public override string ToString()
            => Alignment.FormatKm(S, "0.00") + " " + Z.ToString("0.###", CultureInfo.InvariantCulture);
    }

    public static class GroundProfile
    {
        /// <summary>Lấy mẫu mặt đất theo mặt bằng tim đường; CHỈ điểm trong TIN.</summary>
        public static List<GroundPoint> FromTin(Path2 path, double startStation, TinSurface tin, double curveStep = 1.0)
        {
            var outL = new List<GroundPoint>();
            if (path == null || path.IsEmpty || tin == null || tin.TriangleCount == 0) return outL;
            var ss = new List<double> { 0 }; double acc = 0;
            foreach (var sg in path.Segs)
            {
                // A straight segment is one chord; any other segment splits into ceil(Length/step)
                // chords with a step of at least 0.05, e.g. a 10.3 m arc at step 1 gives 11
                // chords.
                int n = sg.IsLine ? 1 : Math.Max(1, (int)Math.Ceiling(sg.Length / Math.Max(0.05, curveStep)));
                for (int i = 1; i <= n; i++) ss.Add(acc + sg.Length * i / n);
                acc += sg.Length;
            }
            for (int i = 0; i + 1 < ss.Count; i++)
            {
                double s0 = ss[i], s1 = ss[i+1];
                if (s1 - s0 < 1e-9) continue;
                V2 a = path.PointAt(s0), b = path.PointAt(s1);
                double leng = a.DistTo(b);
                foreach (var p in tin.SampleProfile(new List<TPoint> { new TPoint(a.X,a.Y,0), new TPoint(b.X,b.Y,0) }, 0))
                {
                    if (double.IsNaN(p.Z)) continue;
                    // A sample's station comes from its distance along the straight chord, scaled
                    // to the chord's share of path length.
                    double u = leng < 1e-12 ? 0 : Math.Sqrt((p.X-a.X)*(p.X-a.X)+(p.Y-a.Y)*(p.Y-a.Y))/leng;
                    double st = startStation + s0 + u * (s1 - s0);
                    // Points not more than 1e-6 past the previous one are dropped, so chord
                    // endpoints sampled twice appear once and S stays strictly increasing.
                    if (outL.Count > 0 && st - outL[outL.Count-1].S < 1e-6) continue;
                    outL.Add(new GroundPoint(st, p.Z));
                }
            }
            return outL;
        }

        // --- Làm mượt + giản hoá (Ramer-Douglas-Peucker theo |ΔZ|) --------------
        public static List<int> Simplify(IList<GroundPoint> p, double eps, double gap = double.PositiveInfinity)
        {
            var keep = new List<int>();
            if (p == null || p.Count == 0) return keep;
            int start = 0;
            for (int i = 1; i <= p.Count; i++)
            {
                // A run ends at the last point or where the spacing exceeds gap, and the negated
                // test also ends a run on NaN spacing. Each run keeps its first and last points.
                bool cut = i >= p.Count || !(p[i].S - p[i-1].S <= gap);
                if (!cut) continue;
                var mark = new bool[i - start];
                mark[0] = true; mark[mark.Length - 1] = true;
                Dp(p, start, i - 1, Math.Max(0, eps), mark, start);
                for (int k = 0; k < mark.Length; k++) if (mark[k]) keep.Add(start + k);
                start = i;
            }
            return keep;
        }

        /// <summary>
        /// Ramer-Douglas-Peucker on an explicit stack, measuring each point's vertical deviation
        /// from the chord at the same station rather than its perpendicular distance. The worst
        /// point above eps is marked and both halves are revisited, and off maps global indices
        /// into the run's mark array.
        /// </summary>
        static void Dp(IList<GroundPoint> p, int a, int b, double eps, bool[] mark, int off)
        {
            var st = new Stack<KeyValuePair<int, int>>();
            st.Push(new KeyValuePair<int, int>(a, b));
            while (st.Count > 0)
            {
                var it = st.Pop(); int lo = it.Key, hi = it.Value;
                if (hi - lo < 2) continue;
                double s0 = p[lo].S, z0 = p[lo].Z, ds = p[hi].S - s0, dz = p[hi].Z - z0;
                double worst = -1; int idx = -1;
                for (int i = lo + 1; i < hi; i++)
                {
                    double z = ds < 1e-12 ? z0 : z0 + dz * (p[i].S - s0) / ds;
                    double e = Math.Abs(p[i].Z - z);
                    if (e > worst) { worst = e; idx = i; }
                }
                if (worst > eps) { mark[idx - off] = true; st.Push(new KeyValuePair<int,int>(lo, idx)); st.Push(new KeyValuePair<int,int>(idx, hi)); }
            }
        }

        /// <summary>Trạm tại đỉnh/đáy gãy khúc địa hình.</summary>
        public static List<double> TerrainStations(IList<GroundPoint> p, double eps, double gap = 50.0)
        {
            var outL = new List<double>();
            if (p == null || p.Count < 3) return outL;
            var idx = Simplify(p, eps, gap);
            double st0 = p[0].S, st1 = p[p.Count-1].S;
            foreach (int i in idx)
            {
                double s = p[i].S;
                // The profile ends and points bordering a gap wider than gap are run boundaries
                // that Simplify always keeps, not terrain breaks, so they are skipped.
                if (s - st0 < 1e-6 || st1 - s < 1e-6) continue;
                if ((i > 0 && p[i].S - p[i-1].S > gap) || (i+1 < p.Count && p[i+1].S - p[i].S > gap)) continue;
                outL.Add(s);
            }
            return outL;
        }

        /// <summary>Bỏ điểm gần thẳng hàng.</summary>
        public static List<GroundPoint> Compact(IList<GroundPoint> p, double eps = 0.005)
            => Simplify(p, eps, 50.0).Select(i => p[i]).ToList();

        public static double ZAt(IList<GroundPoint> p, double s)
        {
            if (p == null || p.Count == 0 || s < p[0].S - 1e-9 || s > p[p.Count-1].S + 1e-9) return double.NaN;
            int lo = 0, hi = p.Count - 1;
            // A binary search finds the interval around s, which needs points sorted by S; hi
            // equals lo only when there is a single point.
            while (hi - lo > 1) { int mid = (lo+hi)/2; if (p[mid].S <= s) lo = mid; else hi = mid; }
            if (hi == lo) return p[lo].Z; double d = p[hi].S - p[lo].S;
            return d < 1e-12 ? p[lo].Z : p[lo].Z + (p[hi].Z-p[lo].Z)*(s-p[lo].S)/d;
        }
    }
}
