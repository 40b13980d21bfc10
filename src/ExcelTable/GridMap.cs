using System;

namespace MIVELIA.ExcelTable
{
    /// <summary>
    /// Noi suy tuyen tinh tu toa do AutoCAD sang toa do luoi (points).
    /// </summary>
    public static class GridMap
    {
        /// <summary>Noi suy tren mot truc; src[] phai tang dan, dst cung thu tu.</summary>
        public static double Interp(double[] src, double[] dst, double v)
        {
            int n = src.Length - 1;
            // With one point the value is only shifted by the offset, at scale 1. With no points v
            // comes back unchanged.
            if (n < 1) return dst.Length > 0 ? dst[0] + (v - src[0]) : v;

            int i;
            // Values past either end extrapolate along the first or last interval.
            if (v <= src[0]) i = 0;
            else if (v >= src[n]) i = n - 1;
            else
            {
                i = Array.BinarySearch(src, v);
                // A miss returns the complement of the next larger index, so ~i - 1 is the
                // interval's left end.
                if (i < 0) i = ~i - 1;
                if (i >= n) i = n - 1;
            }
            double d = src[i + 1] - src[i];
            // Equal neighbouring src values give t 0 instead of dividing by zero.
            double t = d > 1e-9 ? (v - src[i]) / d : 0;
            return dst[i] + t * (dst[i + 1] - dst[i]);
        }
    }
}
