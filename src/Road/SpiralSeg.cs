using System;

namespace MIVELIA.Road
{
    /// <summary>Clothoid (Euler spiral) helpers; a2 is the squared spiral parameter (R·L).</summary>
    public static class SpiralSeg
    {
        public static void Local(double l, double a2, out double x, out double y)
        {
            //  Power series of x = l·∫₀¹cos(u2·t²)dt, y = l·∫₀¹sin(u2·t²)dt with u2 = l²/(2·a2);
            //  for large u2 the quadrature below is used instead.
            if (a2 <= 0 || double.IsInfinity(a2)) { x = l; y = 0; return; }
            double u2 = l * l / (2 * a2);
            // The series terms grow like u2ⁿ/n! before shrinking, so large u2 goes to quadrature.
            if (u2 > 8) { Integrate(l, a2, out x, out y); return; }
            double cosTerm = 1, sinTerm = 0, cs = 0, ss = 0;
            for (int n = 0; n < 200; n++)
            {
                double w = 1.0 / (2 * n + 1);
                // Term n is divided by 2n+1, the integral of t^(2n) over [0, 1].
                cs += cosTerm * w; ss += sinTerm * w;
                double k = u2 / (n + 1);
                double nextCos = -sinTerm * k, nextSin = cosTerm * k;
                cosTerm = nextCos; sinTerm = nextSin;
                // Stopping is allowed only after n passes u2, because earlier terms may still be
                // growing.
                if (n > u2 && Math.Abs(cosTerm) + Math.Abs(sinTerm) < 1e-17) break;
            }
            x = l * cs; y = l * ss;
        }

        //  10-point Gauss–Legendre nodes and weights.
        static readonly double[] GX = {-0.9739065285171717,-0.8650633666889845,-0.6794095682990244,-0.4333953941292472,
                                       -0.1488743389816312, 0.1488743389816312, 0.4333953941292472, 0.6794095682990244,
                                        0.8650633666889845, 0.9739065285171717};
        static readonly double[] GW = { 0.0666713443086881, 0.1494513491505806, 0.2190863625159820, 0.2692667193099963,
                                        0.2955242247147529, 0.2955242247147529, 0.2692667193099963, 0.2190863625159820,
                                        0.1494513491505806, 0.0666713443086881};

        //  Composite Gauss–Legendre quadrature of cos/sin(s²/(2·a2)) over [0, l].
        public static void Integrate(double l, double a2, out double x, out double y, int pieces = 0)
        {
            double u2 = l * l / (2 * a2);
            // The piece count defaults to at least 8 and rises with u2; u2 = 10 gives 80 pieces.
            int n = pieces > 0 ? pieces : Math.Max(8, (int)Math.Ceiling(u2 * 8));
            double h = l / n;
            x = y = 0;
            for (int k = 0; k < n; k++)
            {
                double mid = k * h + h / 2;
                for (int i = 0; i < GX.Length; i++)
                {
                    double s = mid + GX[i] * h / 2, u = s * s / (2 * a2);
                    x += GW[i] * Math.Cos(u) * h / 2;
                    y += GW[i] * Math.Sin(u) * h / 2;
                }
            }
        }

        /// <summary>
        /// This is the tangent angle in radians at the end of the spiral; r = 200 and l = 60 give
        /// 0.15.
        /// </summary>
        public static double Theta(double r, double l) { return l / (2 * r); }

        /// <summary>Shift of the circular curve of radius r (m) for a spiral of length l (m).</summary>
        public static double Shift(double r, double l)
        {
            if (l <= 0) return 0;
            // The spiral parameter squared is a2 = r·l.
            double x, y; Local(l, r * l, out x, out y);
            return y - r * (1 - Math.Cos(Theta(r, l)));
        }

        /// <summary>Tangent shift of the circular curve of radius r (m) for a spiral of length l (m).</summary>
        public static double TangentShift(double r, double l)
        {
            if (l <= 0) return 0;
            double x, y; Local(l, r * l, out x, out y);
            return x - r * Math.Sin(Theta(r, l));
        }

        /// <summary>Entry and exit spirals of a curve with radius r and spiral length l.</summary>
        public static Seg Entry(V2 start, double dir, double r, double l, int turn)
        { return Seg.MakeSpiral(start, dir, turn >= 0 ? 1 : -1, r * l, 0, l); }

        /// <summary>
        /// The exit spiral is built backwards from the curve end: the direction is reversed, the
        /// turn sign is flipped, and it runs from length l to 0.
        /// </summary>
        public static Seg Exit(V2 end, double dirAtEnd, double r, double l, int turn)
        { return Seg.MakeSpiral(end, dirAtEnd + Math.PI, turn >= 0 ? -1 : 1, r * l, l, 0); }

        public static Seg Part(V2 origin, double dir, int sigma, double a2, double l0, double l1)
        { return Seg.MakeSpiral(origin, dir, sigma >= 0 ? 1 : -1, a2, l0, l1); }
    }
}
