namespace MIVELIA.TKD.Core
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using MIVELIA.Road;

    // ===========================================================================
    //  Điểm giao giữa một đường (polyline) và tuyến (ĐĐ). Thuần toán.
    // ===========================================================================
    public static class Crossings
    {
        /// <summary>Các trạm của tuyến tại giao với polyline; sắp tăng dần, đã khử trùng.</summary>
        public static List<double> Find(Path2 path, double startStation, IList<V2> pts, bool closed = false)
        {
            var outL = new List<double>();
            if (path == null || path.IsEmpty || pts == null || pts.Count < 2) return outL;
            int n = closed ? pts.Count : pts.Count - 1;
            for (int i = 0; i < n; i++)
            {
                // The modulo closes the ring with a last-to-first segment when closed.
                V2 a = pts[i], b = pts[(i + 1) % pts.Count];
                double L = a.DistTo(b); if (L < 1e-9) continue;
                V2 d = (b - a) * (1.0 / L);
                foreach (var h in path.IntersectLine(a, d, 0.0))
                {
                    // Key is the distance along the path. Value is the distance from a along the
                    // segment, kept within [0, L] with a 1e-7 tolerance.
                    if (h.Value < -1e-7 || h.Value > L + 1e-7) continue;     // chỉ đoạn trong
                    double s = startStation + h.Key;
                    // Hits within 1e-3 of one already found, such as at shared vertices, are
                    // dropped.
                    if (outL.Any(x => Math.Abs(x - s) < 1e-3)) continue;
                    outL.Add(s);
                }
            }
            outL.Sort();
            return outL;
        }
    }
}
