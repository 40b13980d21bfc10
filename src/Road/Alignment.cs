/*
 * Converts between plan points and stations (chainage) along a Path2 whose start carries
 * StartStation, and turns stations into and out of "Km+m" text. StationOf projects a point onto
 * the path and adds StartStation, while PointAt and DirectionAt subtract it before querying the
 * path, so the two directions stay consistent. StartFromReference solves StartStation so that a
 * surveyed point receives a known station. FormatKm, PrecisionOf and TryParseKm are static text
 * helpers that lean on RoadNum for decimal counts and tolerant number parsing.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace MIVELIA.Road
{
    /// <summary>
    /// Tim tuyen: Path2 tren mat bang kem tram (ly trinh) tai diem dau tuyen.
    /// </summary>
    public sealed class Alignment
    {
        public readonly Path2 Path;
        public readonly double StartStation;   // tram tai diem dau path

        public Alignment(Path2 path, double startStation)
        {
            Path = path; StartStation = startStation;
        }

        public double EndStation => StartStation + Path.Length;

        /// <summary>Tram cua diem p tren tim.</summary>
        public double StationOf(V2 p, out bool outside, out double offset)
        {
            var h = Path.Project(p, true);
            // Projections up to 1e-6 beyond either end still count as on the path.
            outside = h.S < -1e-6 || h.S > Path.Length + 1e-6;
            offset = h.Offset;
            return h.S + StartStation;
        }
        public double StationOf(V2 p) { bool o; double f; return StationOf(p, out o, out f); }

        public V2 PointAt(double station, double offset = 0) => Path.PointAt(station - StartStation, offset);
        public double DirectionAt(double station) => Path.TangentAt(station - StartStation).Angle;

        /// <summary>Tim StartStation tu diem tham chieu P_REF: StartStation = StationRef - s(P_REF).</summary>
        public static double StartFromReference(Path2 path, V2 pRef, double stationRef)
        {
            // If the path's distance to pRef is s, then StationOf(pRef) returns stationRef - s + s
            // = stationRef.
            var h = path.Project(pRef, false); return stationRef - h.S;
        }

        // ---- format & parse tram ----
        public static string FormatKm(double station, string precision = "0.00")
        {
            int decimals = RoadNum.Decimals(precision);
            double a = Math.Abs(station);
            double totalM = Math.Round(a, decimals, MidpointRounding.AwayFromZero);
            // Example: 1234.567 with "0.00" rounds to 1234.57, giving km 1 and m 234.57, so the
            // text is "Km1+234.57"; the 1e-12 keeps a quotient that falls just short of a whole
            // kilometre from flooring down.
            long km = (long)Math.Floor(totalM / 1000.0 + 1e-12);
            double m = totalM - km * 1000.0;
            if (m < 0) m = 0;
            string mfmt = decimals > 0 ? "000." + new string('0', decimals) : "000";
            string core = "Km" + km.ToString(System.Globalization.CultureInfo.InvariantCulture) + "+" +
                          m.ToString(mfmt, System.Globalization.CultureInfo.InvariantCulture);
            // The minus sign is added only when the rounded value is nonzero, so -0.001 at two
            // decimals prints Km0+000.00.
            return station < 0 && totalM > 0 ? "-" + core : core;
        }

        /// <summary>So chu so thap phan --> chuoi format (0.00 / 0.00000 v.v.).</summary>
        public static string PrecisionOf(int decimals)
        {
            // Counts outside 0..5 are clamped, so 7 gives "0.00000".
            decimals = Math.Max(0, Math.Min(5, decimals));
            return decimals == 0 ? "0" : "0." + new string('0', decimals);
        }

        const RegexOptions KmOpt = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        /// <summary>
        /// Group 1 is an optional minus, group 2 is the kilometres and group 3 is the metres with a
        /// dot or comma decimal; the "km" prefix is optional and case-insensitive.
        /// </summary>
        static readonly Regex KmRx = new Regex(@"^\s*(-)?\s*(?:km)?\s*(\d+)\s*\+\s*(\d+(?:[.,]\d*)?)\s*$", KmOpt);

        /// <summary>Nhan dang chuoi "200+123.45" / "Km1+234.56" / "-200+500" / "123.45".</summary>
        public static bool TryParseKm(string text, out double station)
        {
            station = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var m = KmRx.Match(text);
            if (m.Success)
            {
                double meters;
                if (!RoadNum.TryParse(m.Groups[3].Value, out meters)) return false;
                long km = long.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                // Example: "-1+234,5" gives 1*1000 + 234.5 = 1234.5, which is then negated to
                // -1234.5.
                station = km * 1000.0 + meters;
                if (m.Groups[1].Success) station = -station;
                return true;
            }
            // Text without a '+' falls back to a plain number of metres.
            return RoadNum.TryParse(text, out station);
        }
    }
}
