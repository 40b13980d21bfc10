using System;
using System.Collections.Generic;
using System.Globalization;

namespace MIVELIA.Road
{
    /// <summary>Vec to 2D tren mat phang.</summary>
    public struct V2
    {
        public readonly double X;
        public readonly double Y;
        public V2(double x, double y) { X = x; Y = y; }

        public static V2 operator +(V2 a, V2 b) { return new V2(a.X + b.X, a.Y + b.Y); }
        public static V2 operator -(V2 a, V2 b) { return new V2(a.X - b.X, a.Y - b.Y); }
        public static V2 operator -(V2 a) { return new V2(-a.X, -a.Y); }
        public static V2 operator *(V2 a, double k) { return new V2(a.X * k, a.Y * k); }
        public static V2 operator *(double k, V2 a) { return new V2(a.X * k, a.Y * k); }
        public double Dot(V2 b) { return X * b.X + Y * b.Y; }
        /// <summary>Z cua tich cheo 2D = hieu tich Ux*Vy - Uy*Vx</summary>
        public double Cross(V2 b) { return X * b.Y - Y * b.X; }
        public double Length { get { return Math.Sqrt(X * X + Y * Y); } }
        public double Angle { get { return Math.Atan2(Y, X); } }
        /// <summary>Vec to xoay pi/2 nguoc chieu kim dong ho (phia trai)</summary>
        public V2 Perp { get { return new V2(-Y, X); } }
        /// <summary>
        /// A zero-length vector returns (0, 0) instead of dividing by zero.
        /// </summary>
        public V2 Unit { get { double l = Length; return l < 1e-300 ? new V2(0, 0) : new V2(X / l, Y / l); } }
        public double DistTo(V2 b) { return (b - this).Length; }

        public static V2 Polar(double angle, double r = 1) { return new V2(Math.Cos(angle) * r, Math.Sin(angle) * r); }

        public override string ToString() { return X.ToString("0.####", CultureInfo.InvariantCulture) + "," + Y.ToString("0.####", CultureInfo.InvariantCulture); }
    }

    public static class Geo
    {
        public const double Eps = 1e-9;
        public const double TwoPi = 2 * Math.PI;

        /// <summary>Chuan hoa goc ve khoang (-pi, pi]</summary>
        public static double NormPi(double a)
        {
            while (a > Math.PI) a -= TwoPi;
            while (a <= -Math.PI) a += TwoPi;
            return a;
        }

        /// <summary>Giao 2 duong thang tong quat. Neu hai duong song song tra false.
        /// t tinh theo tia P + t*U; s theo Q + s*V.</summary>
        public static bool LineLine(V2 p, V2 u, V2 q, V2 v, out double t, out double s)
        {
            double den = u.Cross(v);
            t = s = 0;
            // The parallel threshold scales with |u||v|. t and s stay 0 when false is returned.
            if (Math.Abs(den) < 1e-12 * Math.Max(1, u.Length * v.Length)) return false;
            V2 w = q - p;
            // t and s are in units of the lengths of u and v.
            t = w.Cross(v) / den;
            s = w.Cross(u) / den;
            return true;
        }

        /// <summary>Giao tia P+t*u (u la vec to don vi) voi duong tron (c, r). Tra ve tham so t (co the am).</summary>
        public static List<double> LineCircle(V2 p, V2 u, V2 c, double r)
        {
            var t = new List<double>();
            V2 d = p - c;
            // With u a unit vector, the roots solve t^2 + 2*half*t + cc = 0. For example, p =
            // (0,0), u = (1,0), c = (5,0) and r = 2 give t = 3 and 7.
            double half = d.Dot(u);
            double cc = d.Dot(d) - r * r;
            double D = half * half - cc;
            // A slightly negative discriminant is treated as tangency, so only one root is
            // returned.
            if (D < -1e-12 * Math.Max(1, r * r)) return t;
            if (D < 0) D = 0;
            double s = Math.Sqrt(D);
            t.Add((-half - s));
            if (s > 1e-12) t.Add((-half + s));
            return t;
        }

        /// <summary>Goc quet tren cung tron tam c tu a sang b, trong khoang (-pi, pi]</summary>
        public static double MinorSweep(V2 c, V2 a, V2 b)
        {
            // Positive means counter-clockwise. An exact half-turn gives +pi.
            return NormPi((b - c).Angle - (a - c).Angle);
        }

        /// <summary>Bulge = tan(goc quet / 4)</summary>
        public static double BulgeMinor(V2 c, V2 a, V2 b)
        {
            // The sweep lies in (-pi, pi], so the bulge lies in (-1, 1]. For example, a quarter
            // turn gives tan(pi/8) ≈ 0.414.
            return Math.Tan(MinorSweep(c, a, b) / 4.0);
        }
    }
}
