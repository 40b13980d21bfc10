using System;
using System.Collections.Generic;
using System.Globalization;

namespace MIVELIA.Road
{
    /// <summary>One stake point along a road at station Station (m from the start of the road).</summary>
    public sealed class Stake
    {
        public double Station;
        public StakeKind Kind;
        public string Name;
        public int Vertex;
        public int Seq;
        public V2 Point;
        public double Direction;
        public double Radius = double.PositiveInfinity;
        public string Prefix;

        //  Aliases are other template expansions that land on the same station.
        public List<string> Aliases = new List<string>();

        //  Priority: Start/End first, then Km, H, then the curve and vertex stakes, then the rest by kind.
        public int Priority
        {
            get
            {
                switch (Kind)
                {
                    case StakeKind.Start:
                    case StakeKind.End: return 1;
                    case StakeKind.Km:
                    case StakeKind.H: return (int)Kind;
                    case StakeKind.ND: case StakeKind.TD:
                    case StakeKind.P: case StakeKind.TC: case StakeKind.NC: return 4;
                    default: return (int)Kind - 4;
                }
            }
        }

        /// <summary>
        /// This relies on every main kind being declared no later than NC in StakeKind.
        /// </summary>
        public bool IsMain { get { return Kind <= StakeKind.NC; } }
        public string FullName { get { return Aliases.Count == 0 ? Name : Name + " (" + string.Join(", ", Aliases) + ")"; } }
        public override string ToString() { return FullName + " " + Alignment.FormatKm(Station); }
    }

    /// <summary>Stake spacing for curves with radius up to RMax.</summary>
    public sealed class SpacingRule
    {
        public double RMax;              // upper bound of this bucket
        public bool Inclusive;           // true => r <= RMax; false => r < RMax
        public double Spacing;
        public SpacingRule() { }
        public SpacingRule(double rMax, bool inclusive, double spacing) { RMax = rMax; Inclusive = inclusive; Spacing = spacing; }
    }

    /// <summary>Name templates with placeholders {km} {h} {vertex} {seq} {prefix}; blank/null gives an empty name.</summary>
    public sealed class StakeNaming
    {
        public string Start = "ĐT", End = "CT";
        public string Km = "Km{km}";
        public string H = "H{h}";
        public string ND = "NĐ{vertex}";
        public string TD = "TĐ{vertex}";
        public string P = "P{vertex}";
        public string TC = "TC{vertex}";
        public string NC = "NC{vertex}";
        public string Seq = "{prefix}{seq}";        // sequential point stakes
        public string SeqPrefix = "";

        public string TemplateOf(StakeKind k)
        {
            switch (k)
            {
                case StakeKind.Start: return Start;
                case StakeKind.End: return End;
                case StakeKind.Km: return Km;
                case StakeKind.H: return H;
                case StakeKind.ND: return ND;
                case StakeKind.TD: return TD;
                case StakeKind.P: return P;
                case StakeKind.TC: return TC;
                case StakeKind.NC: return NC;
                // Every other kind uses the sequential template.
                default: return Seq;
            }
        }

        /// <summary>
        /// Unknown placeholders are left as they are, and a null prefix counts as empty. Invariant
        /// culture keeps digits free of locale; "Km{km}" with km = 3 gives "Km3".
        /// </summary>
        public static string Format(string template, long km = 0, long h = 0, int vertex = 0, int seq = 0, string prefix = "")
        {
            if (string.IsNullOrEmpty(template)) return "";
            var c = CultureInfo.InvariantCulture;
            return template.Replace("{km}", km.ToString(c)).Replace("{h}", h.ToString(c))
                           .Replace("{vertex}", vertex.ToString(c)).Replace("{seq}", seq.ToString(c))
                           .Replace("{prefix}", prefix ?? "");
        }
    }

    public sealed class StakeOptions
    {
        public bool StartEnd = true, Km = true, H = true, CurvePoints = true, Detail = true;
        public double StraightSpacing = 20;
        public List<SpacingRule> CurveSpacing = new List<SpacingRule> { new SpacingRule(500, true, 10) };
        public bool DetailEvenStation = true;
        public double MinGap = 2;
        public double SameTol = 1e-3;                         // two stakes within this are the same station
        public bool RestartSeqPerKm = false;                  // number sequentially within each km run instead of the whole road
        public StakeNaming Naming = new StakeNaming();
        public static List<SpacingRule> TextbookCurveSpacing()   // radius < 100 m: 5 m, up to 500 m: 10 m
        { return new List<SpacingRule> { new SpacingRule(100, false, 5), new SpacingRule(500, true, 10) }; }
        public double SpacingFor(double r)
        {
            // An infinite radius means a straight, which gets StraightSpacing. The same applies
            // when there are no rules, and when no rule matches.
            if (double.IsInfinity(r) || CurveSpacing == null) return StraightSpacing;
            // The first matching rule wins, so rules must be sorted by ascending RMax. With the
            // textbook rules, r = 80 gives 5, r = 100 gives 10 and r = 600 gives 20.
            foreach (SpacingRule b in CurveSpacing)
                if (b.Inclusive ? r <= b.RMax + 1e-9 : r < b.RMax - 1e-9) return b.Spacing;
            return StraightSpacing;
        }
    }
}
