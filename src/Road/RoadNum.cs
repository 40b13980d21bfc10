using System;
using System.Linq;

namespace MIVELIA.Road
{
    /// <summary>Doc so thuc chap nhan ca dau cham va dau phay: "123.45", "234,56", "1,234.5".</summary>
    public static class RoadNum
    {
        public static double Parse(string s, double def)
        {
            double v;
            return TryParse(s, out v) ? v : def;
        }

        /// <summary>Doc so thuc -- nhan ca 2 loai dau phan cach, bo dau phan cach hang nghin</summary>
        public static bool TryParse(string s, out double v)
        {
            v = 0;
            if (string.IsNullOrWhiteSpace(s)) return false;
            // Inner spaces are dropped, so "1 234,5" reads as 1234.5.
            s = s.Trim().Replace(" ", "");
            int iComma = s.LastIndexOf(',');
            int iDot = s.LastIndexOf('.');
            if (iComma >= 0 && iDot >= 0)
            {
                // Whichever separator comes last is the decimal one.
                if (iComma > iDot) s = s.Replace(".", "").Replace(',', '.');     // "1.234,56", "3,14"
                else s = s.Replace(",", "");                                 // "1,234.56", "3.14"
            }
            else if (iComma >= 0)
            {
                // A single comma is always decimal, so "1,234" reads as 1.234.
                s = s.Count(c => c == ',') > 1 ? s.Replace(",", "")       // "1,234,567" hay ',' la phan ngan
                    : s.Replace(',', '.');                                        // "234,56"
            }
            else if (iDot >= 0)
            {
                // A single dot is likewise decimal, so "1.234" stays 1.234.
                if (s.Count(c => c == '.') > 1) s = s.Replace(".", "");    // "1.234.567" hay '.' la phan ngan
            }
            // NaN and infinity are rejected even though they parse.
            return double.TryParse(s,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v)
                && !double.IsNaN(v) && !double.IsInfinity(v);
        }

        public static string Fmt(double v, string fmt = "0.###")
        {
            return v.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>So chu so sau dau cham cua mot mau format ("0.00" --> 2, "0.###" --> 3, "0" --> 0).</summary>
        public static int Decimals(string fmt)
        {
            // Null or empty defaults to 2 decimals. '#' counts too, so "0.###" gives 3.
            if (string.IsNullOrEmpty(fmt)) return 2;
            int p = fmt.IndexOf('.');
            return p < 0 ? 0 : fmt.Length - p - 1;
        }
    }
}
