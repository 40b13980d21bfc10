/*
 * Helpers that find the grid of a table drawn as line segments. Tolerance chooses how close two
 * coordinates must be to count as equal, from the drawing's text heights or, failing that, from
 * its overall size. FindFrame peels up to three nested outer rectangles off the segment set. Each
 * pass works only on the segments left by the one before and stops at the first check that fails.
 * It returns the indices to drop, and Covers does the gap test for each side.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.ExcelTable
{
    public static class TableGrid
    {
        /// <summary>
        /// Dung sai gom toa do, ty le theo chieu cao chu trong ban ve.
        /// </summary>
        public static double Tolerance(IEnumerable<double> textHeights, double width, double height)
        {
            // Non-positive heights are dropped before sorting, and a null sequence counts as
            // empty.
            List<double> hs = (textHeights ?? Enumerable.Empty<double>())
                .Where(h => h > 1e-9).OrderBy(h => h).ToList();
            // A quarter of the middle height is used. Heights 2.5, 3.5 and 5 give 0.25 * 3.5 =
            // 0.875, and with an even count the upper of the two middle values is taken.
            if (hs.Count > 0)
                return 0.25 * hs[hs.Count / 2];
            // With no usable heights, a 100 by 50 drawing gives 0.002 * 150 = 0.3, with a floor of
            // 1e-6.
            return Math.Max(1e-6, 0.002 * (width + height));
        }

        /// <summary>
        /// Phat hien khung bao quanh bang va tra chi so doan thuoc khung can loai.
        /// Khung phai khep kin, nam o bien ngoai, va cac doan ben trong khong duoc cham khung.
        /// </summary>
        public static HashSet<int> FindFrame(IList<Seg> segs, double tol)
        {
            var removed = new HashSet<int>();
            if (segs == null || tol <= 0)
                return removed;

            // Three passes let a double or triple border be removed. A break keeps whatever
            // earlier passes already removed.
            for (int pass = 0; pass < 3; pass++)
            {
                List<int> active = Enumerable.Range(0, segs.Count)
                    .Where(i => !removed.Contains(i)).ToList();
                if (active.Count < 5)
                    break;

                double minX = double.MaxValue, minY = double.MaxValue;
                double maxX = double.MinValue, maxY = double.MinValue;
                foreach (int id in active)
                {
                    var s = segs[id];
                    minX = Math.Min(minX, Math.Min(s.X1, s.X2)); maxX = Math.Max(maxX, Math.Max(s.X1, s.X2));
                    minY = Math.Min(minY, Math.Min(s.Y1, s.Y2)); maxY = Math.Max(maxY, Math.Max(s.Y1, s.Y2));
                }
                // A bounding box thinner than 4 * tol in either direction is treated as too small
                // to be framed.
                if (maxX - minX < 4 * tol || maxY - minY < 4 * tol)
                    break;

                // The test for lying on an edge uses the smaller of tol and 1e-4 of width plus
                // height. For 100 by 50 with tol 0.3 that is 0.015.
                double eps = Math.Min(tol, 1e-4 * ((maxX - minX) + (maxY - minY)));
                // Both endpoints must lie on the line, so a segment that only ends at an edge is
                // not counted as part of it.
                Func<Seg, double, bool> onY = (s, y) =>
                    Math.Abs(s.Y1 - y) <= eps && Math.Abs(s.Y2 - y) <= eps;
                Func<Seg, double, bool> onX = (s, x) =>
                    Math.Abs(s.X1 - x) <= eps && Math.Abs(s.X2 - x) <= eps;

                List<int> top = active.Where(i => onY(segs[i], maxY)).ToList();
                List<int> bottom = active.Where(i => onY(segs[i], minY)).ToList();
                List<int> left = active.Where(i => onX(segs[i], minX)).ToList();
                List<int> right = active.Where(i => onX(segs[i], maxX)).ToList();

                // Each side must run from one corner to the other with no gap wider than tol, or
                // the pass stops.
                if (!Covers(top.Select(i => Span(segs[i].X1, segs[i].X2)), minX, maxX, tol)) break;
                if (!Covers(bottom.Select(i => Span(segs[i].X1, segs[i].X2)), minX, maxX, tol)) break;
                if (!Covers(left.Select(i => Span(segs[i].Y1, segs[i].Y2)), minY, maxY, tol)) break;
                if (!Covers(right.Select(i => Span(segs[i].Y1, segs[i].Y2)), minY, maxY, tol)) break;

                var frame = new HashSet<int>(top.Concat(bottom).Concat(left).Concat(right));
                List<int> interior = active.Where(i => !frame.Contains(i)).ToList();
                // Fewer than four segments inside the frame means there is no table to protect, so
                // the frame is kept.
                if (interior.Count < 4)
                    break;

                // Khung that: khong doan ben trong nao cham bien khung.
                Func<double, double, bool> touches = (x, y) =>
                    Math.Abs(x - minX) <= eps || Math.Abs(x - maxX) <= eps ||
                    Math.Abs(y - minY) <= eps || Math.Abs(y - maxY) <= eps;
                // Only endpoints are tested. Any endpoint within eps of one of the four box lines
                // means the inner lines join the border, so the border belongs to the table.
                if (interior.Any(i => touches(segs[i].X1, segs[i].Y1) || touches(segs[i].X2, segs[i].Y2)))
                    break;

                removed.UnionWith(frame);
            }
            return removed;
        }

        private static KeyValuePair<double, double> Span(double a, double b)
            => new KeyValuePair<double, double>(Math.Min(a, b), Math.Max(a, b));

        /// <summary>
        /// Spans are taken in order of start. A span starting more than tol past the covered end is
        /// a gap. For example, from 0 to 10 with tol 0.1, spans [0,4] and [4.05,10] pass. With no
        /// spans at all, the check passes only if to - from is within tol.
        /// </summary>
        private static bool Covers(IEnumerable<KeyValuePair<double, double>> spans, double from, double to, double tol)
        {
            double cur = from;
            foreach (var sp in spans.OrderBy(x => x.Key))
            {
                if (sp.Key > cur + tol) return false;
                cur = Math.Max(cur, sp.Value);
            }
            return cur >= to - tol;
        }
    }
}
