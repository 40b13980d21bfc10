/*
 * Merges 2D points within a tolerance by bucketing them into square cells of side tol, keyed by
 * their floored cell coordinates. Add records a point in its cell and in parallel coordinate and
 * value lists, and Find scans the 3x3 block of cells around the query, which covers every point
 * closer than tol. Find returns the value of the first match it meets, which may not be the
 * nearest one. AddIfNew stores the current point count as the value. InPolygon is an even-odd
 * ray-casting test.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.Tin
{
    /// <summary>Lưới băm không gian cho phép gộp đỉnh theo dung sai — dùng khi dựng mặt TIN.</summary>
    public sealed class PointHash
    {
        private readonly double tol;
        private readonly Dictionary<long, List<int>> cells = new Dictionary<long, List<int>>();
        private readonly List<double> xs = new List<double>();
        private readonly List<double> ys = new List<double>();
        private readonly List<int> vals = new List<int>();

        /// <summary>
        /// The floor of 1e-12 keeps the divisions by tol from dividing by zero.
        /// </summary>
        public PointHash(double tol) { this.tol = Math.Max(1e-12, tol); }

        /// <summary>
        /// cx fills the high 32 bits and the low 32 bits of cy fill the low half.
        /// </summary>
        private static long Key(long cx, long cy) { return (cx << 32) ^ (cy & 0xffffffffL); }

        /// <summary>Trả về chỉ số điểm đã có (trong phạm vi tol) hoặc -1.</summary>
        public int Find(double x, double y)
        {
            long cx = (long)Math.Floor(x / tol), cy = (long)Math.Floor(y / tol);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                {
                    List<int> l;
                    if (!cells.TryGetValue(Key(cx + dx, cy + dy), out l)) continue;
                    foreach (int i in l)
                        if ((xs[i] - x) * (xs[i] - x) + (ys[i] - y) * (ys[i] - y) < tol * tol)
                            return vals[i];
                }
            return -1;
        }

        public void Add(double x, double y, int value)
        {
            long key = Key((long)Math.Floor(x / tol), (long)Math.Floor(y / tol));
            List<int> l; if (!cells.TryGetValue(key, out l)) cells[key] = l = new List<int>(1);
            // The cell holds an index into xs, ys and vals, not the value itself.
            l.Add(xs.Count); xs.Add(x); ys.Add(y); vals.Add(value);
        }

        /// <summary>Trả về true nếu điểm mới (chưa trùng trong tol).</summary>
        public bool AddIfNew(double x, double y)
        {
            if (Find(x, y) >= 0) return false;
            Add(x, y, xs.Count); return true;
        }
    }

    internal static class Geo
    {
        public static bool InPolygon(double x, double y, IList<TPoint> poly)
        {
            bool inside = false; int j = poly.Count - 1;
            for (int i = 0; i < poly.Count; j = i++)
            {
                var pi = poly[i]; var pj = poly[j];
                // The strict comparison on each side makes each edge half-open, so a vertex lying
                // exactly on the ray is counted only once.
                if ((pi.Y > y) != (pj.Y > y))
                {
                    // ix is where the edge crosses the horizontal line at y; the divisor is
                    // nonzero because the two Y values straddle y.
                    double ix = (pj.X - pi.X) * (y - pi.Y) / (pj.Y - pi.Y) + pi.X;
                    // Each crossing to the right of x flips the parity.
                    if (x < ix) inside = !inside;
                }
            }
            return inside;
        }
    }
}
