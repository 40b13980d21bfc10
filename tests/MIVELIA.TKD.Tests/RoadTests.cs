/*
 * Checks the road geometry library directly, without a drawing. It covers horizontal design from
 * PIs, stake and station-mark generation, Path2 sampling, projection and offsetting, straightened
 * coordinates and station text. Fixtures are mostly built with HorizontalDesign.Build and given a
 * start station through ToAlignment. Expected values are worked out from curve formulas so that
 * each assertion pins one element of the result. Shared builders such as Spiral90, ArcAndCorner
 * and HalfCircleAndLine let several tests reason about the same known geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MIVELIA.Road;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    public class RoadTests
    {
        [Fact]
        public void Build_ThreePisWithR100_GivesOneCircularCurveOfRadius100()
        {
            var r = HorizontalDesign.Build(new[] { new DesignPI(0, 0), new DesignPI(200, 0, 100), new DesignPI(200, 200) });

            Assert.False(r.HasErrors);
            var c = Assert.Single(r.Curves);
            Assert.True(c.Valid);
            Assert.Equal(100, c.R, 9);
            Assert.Equal(100, c.T1, 6);   // α = 90°: T = R·tan(45°)
            var arc = Assert.Single(r.Path.Segs, s => s.IsArc);
            Assert.Equal(100, arc.Radius, 6);
            // Each leg keeps 200 − 100 = 100 m of straight after the tangent point, giving 200
            // plus the quarter circle 2π · 100 / 4 = 50π.
            Assert.Equal(200 + 50 * System.Math.PI, r.Path.Length, 6);
        }

        // ---------------------------------------------------------------- horizontal design

        /// <summary>(0,0) → (300,0) → (300,300): a 90° left turn at the middle PI with R 200 and L 50.</summary>
        static HorizontalResult Spiral90() =>
            HorizontalDesign.Build(new[] { new DesignPI(0, 0), new DesignPI(300, 0, 200, 50), new DesignPI(300, 300) });

        [Fact]
        public void Build_SpiralCurve_GivesTextbookElementsAndStations()
        {
            // With R 200 and L 50, p ≈ 0.5205 and t ≈ 24.987, so T ≈ 225.51 and the curve starts
            // at SND ≈ 74.49 along the first 300 m leg.
            var r = Spiral90();

            Assert.Empty(r.Issues);
            var c = Assert.Single(r.Curves);
            // Clothoid series: p = L²/24R − L⁴/2688R³, t = L/2 − L³/240R².
            double R = 200, L = 50, p = L * L / (24 * R) - Math.Pow(L, 4) / (2688 * R * R * R), t = L / 2 - Math.Pow(L, 3) / (240 * R * R);
            Assert.Equal(p, c.P1, 4);
            Assert.Equal(t, c.Tc1, 4);
            Assert.Equal(R + p + t, c.T1, 4);                         // (R + p)·tan 45° + t
            Assert.Equal(c.T1, c.T2, 9);
            Assert.Equal(R * (Math.PI / 2 - L / R) + 2 * L, c.K, 6);   // Kc + 2L, θ = L/2R each
            Assert.Equal((R + p) * Math.Sqrt(2) - R, c.P, 4);          // (R + p)/cos 45° − R
            Assert.Equal(300 - c.T1, c.SND, 6);
            Assert.Equal(c.SND + L, c.STD, 6);
            Assert.Equal(c.STD + c.Kc / 2, c.SP, 6);
            Assert.Equal(c.SNC - L, c.STC, 6);
            // Both 300 m legs lose T to the curve, and the curve adds back K ≈ 200 · (π/2 − 0.25)
            // + 100 ≈ 364.2, giving about 513.1.
            Assert.Equal(600 - 2 * c.T1 + c.K, r.Path.Length, 6);
            // Each spiral joins a straight to the arc, so the arc is at index 2.
            Assert.Equal(new[] { "Line", "Spiral", "Arc", "Spiral", "Line" }, r.Path.Segs.Select(Kind));
            Assert.Equal(R, r.Path.Segs[2].Radius, 6);
        }

        static string Kind(Seg s) => s.IsSpiral ? "Spiral" : s.IsArc ? "Arc" : "Line";

        [Theory]
        [InlineData(200, 40, 70, 1)]
        [InlineData(150, 60, 30, -1)]
        [InlineData(150, 0, 45, -1)]
        public void Build_CurveIsContinuousAndMeetsItsLegs(double R, double l1, double l2, int side)
        {
            // side mirrors the layout across the x axis, and l1 and l2 differ, so entry and exit
            // spirals are checked separately, including a curve with no entry spiral.
            var pis = new[] { new DesignPI(0, 0), new DesignPI(300, 20 * side, R, l1) { L2 = l2 }, new DesignPI(450, 320 * side) };
            var r = HorizontalDesign.Build(pis);
            var c = Assert.Single(r.Curves);

            Assert.False(r.HasErrors);
            Assert.Equal(side, c.Turn);
            var segs = r.Path.Segs;
            for (int i = 0; i + 1 < segs.Count; i++)
            {
                // Each segment must end where the next one starts and leave with the same tangent,
                // so no joint has a gap or a kink.
                Assert.True(segs[i].B.DistTo(segs[i + 1].A) < 1e-6, "gap after segment " + i);
                Assert.True(segs[i].Tangent(1).DistTo(segs[i + 1].Tangent(0)) < 1e-6, "kink after segment " + i);
            }
            V2 pi = pis[1].Point;
            // T1 and T2 are measured from the PI to the entry and exit points.
            Assert.Equal(c.T1, pi.DistTo(c.ND), 6);
            Assert.Equal(c.T2, pi.DistTo(c.NC), 6);
            Assert.Equal(R, r.Path.Segs.Single(s => s.IsArc).Radius, 6);
            Assert.Equal(pis[2].Point.X, r.Path.End.X, 6);
            Assert.Equal(pis[2].Point.Y, r.Path.End.Y, 6);
        }

        [Fact]
        public void Build_RadiusTooLargeForTheTangents_IsReportedAndDrawnAsACorner()
        {
            // Legs of 100 m cannot hold T = 200 · tan 45° = 200, so the curve overlaps its legs.
            var r = HorizontalDesign.Build(new[] { new DesignPI(0, 0), new DesignPI(100, 0, 200), new DesignPI(100, 100) });

            var e = Assert.Single(r.Issues);
            Assert.Equal("OVERLAP", e.Code);
            Assert.Equal(IssueSeverity.Error, e.Severity);
            Assert.Equal(1, e.Vertex);
            Assert.False(Assert.Single(r.Curves).Valid);
            // The invalid curve is left out and the path follows the two legs as a corner: 100 +
            // 100 = 200, all lines.
            Assert.Equal(200, r.Path.Length, 9);
            Assert.All(r.Path.Segs, s => Assert.True(s.IsLine));
        }

        [Theory]
        [InlineData(100, 100, 10, 0, 0, "ALPHA_LT_2THETA", IssueSeverity.Error)]   // θ1 + θ2 = 1 rad > α
        [InlineData(100, 0, 90, 150, 0, "R_LT_LIMIT", IssueSeverity.Error)]
        [InlineData(100, 0, 90, 0, 150, "R_LT_NORMAL", IssueSeverity.Warning)]
        [InlineData(100, 0, 0.001, 0, 0, "TINY_ANGLE", IssueSeverity.Info)]
        public void Build_ChecksEachCurve(double R, double L, double deg, double rLimit, double rNormal, string code, IssueSeverity sev)
        {
            // The second leg leaves the PI turned by deg degrees, so deg is the deflection α.
            var end = new V2(500, 0) + V2.Polar(deg * Math.PI / 180, 500);
            var r = HorizontalDesign.Build(new[] { new DesignPI(0, 0), new DesignPI(500, 0, R, L), new DesignPI(end.X, end.Y) },
                                           new HorizontalOptions { RMinLimit = rLimit, RMinNormal = rNormal });

            // Each case trips one check only. R 100 below a limit of 150 is an error, below a
            // normal of 150 only a warning, and a 0.001° deflection is reported as information.
            var e = Assert.Single(r.Issues);
            Assert.Equal(code, e.Code);
            Assert.Equal(sev, e.Severity);
            // HasErrors is set by error severity only.
            Assert.Equal(sev == IssueSeverity.Error, r.HasErrors);
        }

        [Fact]
        public void Build_CoincidentOrTooFewVertices_GiveBadInputAndAnEmptyPath()
        {
            // Coincident vertices give a zero-length leg and a single vertex gives no leg; both
            // yield BAD_INPUT and an empty path.
            var a = HorizontalDesign.Build(new[] { new DesignPI(0, 0), new DesignPI(0, 0) });
            var b = HorizontalDesign.Build(new[] { new DesignPI(0, 0) });

            Assert.Equal("BAD_INPUT", Assert.Single(a.Issues).Code);
            Assert.Equal("BAD_INPUT", Assert.Single(b.Issues).Code);
            Assert.True(a.Path.IsEmpty && b.Path.IsEmpty);
        }

        // ---------------------------------------------------------------- stakes

        [Fact]
        public void StakeGenerator_Generate_GivesNamedMainStakesCurvePointsAndSpacedDetails()
        {
            var r = Spiral90();
            var c = r.Curves[0];
            // Starting at station 950 shifts every curve element by 950 and puts Km1 at 1000.
            var al = r.ToAlignment(950);

            var st = StakeGenerator.Generate(al, r.Curves);

            var names = st.Select(s => s.Name).ToList();
            // The path is about 513.1 long and ends near 1463.1, so hectometre stakes H1 to H4
            // fall at 1100 to 1400, before CT.
            Assert.Equal(new[] { "ĐT", "Km1", "H1", "H2", "H3", "H4", "CT" }, st.Where(s => s.Kind <= StakeKind.H).Select(s => s.Name));
            Assert.Equal(950 + c.SND, st.Single(s => s.Name == "NĐ1").Station, 9);
            Assert.Equal(950 + c.STD, st.Single(s => s.Name == "TĐ1").Station, 9);
            Assert.Equal(950 + c.SP, st.Single(s => s.Name == "P1").Station, 9);
            Assert.Equal(950 + c.STC, st.Single(s => s.Name == "TC1").Station, 9);
            Assert.Equal(950 + c.SNC, st.Single(s => s.Name == "NC1").Station, 9);
            Assert.Equal(al.EndStation, st.Last().Station, 9);
            // Details: even 20 m on the straights, even 10 m on the curve (R ≤ 500), numbered 1, 2, … in station order.
            var det = st.Where(s => s.Kind == StakeKind.Detail).ToList();
            Assert.Equal(Enumerable.Range(1, det.Count).Select(i => i.ToString()), det.Select(s => s.Name));
            foreach (var d in det)
            {
                // The curve runs from 950 + SND ≈ 1024.5 to 950 + SNC ≈ 1388.7, spirals included,
                // and every detail inside reports the circular radius 200.
                bool inCurve = d.Station > 950 + c.SND && d.Station < 950 + c.SNC;
                Assert.Equal(0, Math.IEEERemainder(d.Station, inCurve ? 10 : 20), 6);
                Assert.Equal(inCurve ? 200 : double.PositiveInfinity, d.Radius);
            }
            Assert.Contains(det, d => d.Station == 1240);
            // Detail stakes keep MinGap (2 m) to every neighbour.
            for (int i = 0; i + 1 < st.Count; i++)
                if (st[i].Kind == StakeKind.Detail || st[i + 1].Kind == StakeKind.Detail)
                    Assert.True(st[i + 1].Station - st[i].Station >= 2 - 1e-9, st[i] + " / " + st[i + 1]);
            var p1 = st.Single(s => s.Name == "P1");
            Assert.True(p1.Point.DistTo(al.PointAt(p1.Station)) < 1e-9);
            // At the middle of a symmetric 90° left turn the heading has turned half way, to π/4.
            Assert.Equal(Math.PI / 4, p1.Direction, 3);
        }

        [Fact]
        public void StakeGenerator_Merge_SameStationBecomesAliasAndDetailsYieldToMinGap()
        {
            var al = new Alignment(Path2.Line(new V2(0, 0), new V2(250, 0)), 900);
            var extra = new[]
            {
                new Stake { Station = 1000, Kind = StakeKind.Structure, Name = "C1" },      // on Km1
                new Stake { Station = 1101, Kind = StakeKind.Crossing, Name = "GC" },       // 1 m from H1: dropped
                new Stake { Station = 1099.5, Kind = StakeKind.Km, Name = "X" },            // main: kept inside MinGap
                new Stake { Station = 2000, Kind = StakeKind.Structure, Name = "far" },     // past the end: ignored
            };

            // With StartEnd off, the start at 900 is named as hectometre 9 of Km0, and FullName
            // shows an alias in parentheses.
            var st = StakeGenerator.Generate(al, null, new StakeOptions { Detail = false, StartEnd = false }, extra);

            Assert.Equal(new[] { "H9", "Km1 (C1)", "X", "H1" }, st.Select(s => s.FullName));
        }

        [Fact]
        public void StakeGenerator_NamesBelowZeroAndRestartsNumberingPerKm()
        {
            var al = new Alignment(Path2.Line(new V2(0, 0), new V2(1400, 0)), -300);
            var o = new StakeOptions { StartEnd = false, StraightSpacing = 50, RestartSeqPerKm = true };
            o.Naming.H = "{km}/{h}";
            o.Naming.SeqPrefix = "A";

            var st = StakeGenerator.Generate(al, null, o);

            // Below zero the km is floored: −300 = −1 · 1000 + 7 · 100, so the pattern gives −1/7.
            Assert.Equal("-1/7", st.Single(s => s.Station == -300 && s.Kind == StakeKind.H).Name);
            Assert.Equal("0/5", st.Single(s => s.Station == 500).Name);
            // With RestartSeqPerKm the A numbering restarts after each Km stake, and −250 is the
            // first detail of its km.
            Assert.Equal("A1", st.Single(s => s.Station == -250).Name);
            Assert.Equal("A1", st.Single(s => s.Station == 50).Name);     // first detail after Km0
            Assert.Equal("A1", st.Single(s => s.Station == 1050).Name);   // first detail after Km1
        }

        [Theory]
        [InlineData(80, 5)]
        [InlineData(100, 10)]
        [InlineData(500, 10)]
        [InlineData(600, 20)]
        public void StakeOptions_SpacingFor_TakesTheFirstMatchingRule(double r, double spacing)
        {
            // Each radius takes the spacing of the first TextbookCurveSpacing rule that covers it:
            // 80 → 5, 100 and 500 → 10, 600 → 20.
            Assert.Equal(spacing, new StakeOptions { CurveSpacing = StakeOptions.TextbookCurveSpacing() }.SpacingFor(r));
        }

        // ---------------------------------------------------------------- station marks

        /// <summary>(0,0) → (400,0) R 100 → (400,400) sharp → (800,400), starting at Km1.</summary>
        static Alignment ArcAndCorner() =>
            HorizontalDesign.Build(new[] { new DesignPI(0, 0), new DesignPI(400, 0, 100), new DesignPI(400, 400), new DesignPI(800, 400) })
                .ToAlignment(1000);

        [Fact]
        public void StationLayout_Generate_MarksEndsKmHCurveAndVertex()
        {
            // T = 100 · tan 45° = 100, so the arc starts 300 m along at 1300 and ends after its
            // quarter circle 50π. The sharp corner lies 300 m further on, at 1600 + 50π.
            var al = ArcAndCorner();
            double q = 25 * Math.PI;   // a quarter of the arc length 50π

            var m = StationLayout.Generate(al, new StationLayoutOptions());

            var byName = m.Where(x => x.Kind != StationKind.H).ToDictionary(x => x.Name, x => x.Station);
            Assert.Equal(1000, byName["ĐT"], 9);
            Assert.Equal(1300, byName["TĐ1"], 6);      // H3 at 1300 gives way to the curve start
            Assert.Equal(1300 + q, byName["P1"], 6);
            Assert.Equal(1300 + 2 * q, byName["TC1"], 6);
            Assert.Equal(1600 + 2 * q, byName["Đ1"], 6);
            Assert.Equal(2000, byName["Km2"], 9);
            Assert.Equal(al.EndStation, byName["CT"], 9);
            Assert.DoesNotContain("Km1", byName.Keys);  // same station as ĐT
            Assert.DoesNotContain("H3", byName.Keys);
            // Deflection is signed: +π/2 for the left-turning arc and −π/2 for the right-turning
            // corner.
            Assert.Equal(Math.PI / 2, m.Single(x => x.Name == "P1").Deflection, 9);
            Assert.Equal(-Math.PI / 2, m.Single(x => x.Name == "Đ1").Deflection, 9);
            // H3 gives way to TĐ1, and numbering restarts after Km2, so the last H1 is at 2100 on
            // a road ending near 2157.1.
            Assert.Equal(new[] { "H1", "H2", "H4", "H5", "H6", "H7", "H8", "H9", "H1" }, m.Where(x => x.Kind == StationKind.H).Select(x => x.Name));
            Assert.True(m.Zip(m.Skip(1), (a, b) => b.Station - a.Station).All(d => d >= 0.5));
        }

        [Fact]
        public void StationLayout_GenerateInRangeWithDetails_KeepsOnlyMarksInside()
        {
            // Only marks between 1340 and 1460 are kept, with details every 25 m and curve points
            // and vertices turned off.
            var m = StationLayout.Generate(ArcAndCorner(), new StationLayoutOptions { Detail = 25, CurvePoints = false, Vertices = false }, 1340, 1460);

            Assert.Equal(new[] { 1350.0, 1375, 1400, 1425, 1450 }, m.Select(x => x.Station));
            // 1400 is a hectometre, so it keeps the H kind rather than detail.
            Assert.Equal(StationKind.H, m[2].Kind);
        }

        [Fact]
        public void StationLayout_Merge_HigherPriorityReplacesTheCloseMark()
        {
            // With a 0.5 gap the Km mark beats the detail 0.2 before it and the H mark 0.3 after
            // it; the detail at 1001 is 1 m away and stays.
            var m = StationLayout.Merge(new List<StationMark>
            {
                new StationMark { Station = 999.8, Kind = StationKind.Detail },
                new StationMark { Station = 1000, Kind = StationKind.Km, Name = "Km1" },
                new StationMark { Station = 1000.3, Kind = StationKind.H, Name = "H0" },
                new StationMark { Station = 1001, Kind = StationKind.Detail },
            }, 0.5);

            Assert.Equal(new[] { 1000, 1001.0 }, m.Select(x => x.Station));
        }

        // ---------------------------------------------------------------- Path2

        /// <summary>A lower half circle (0,0) → (10,0) through (5,−5), then a line up to (10,10).</summary>
        static Path2 HalfCircleAndLine() => Path2.FromVertices(new[] { new V2(0, 0), new V2(10, 0), new V2(10, 10) }, new[] { 1.0, 0 });

        [Fact]
        public void Path2_FromVerticesWithBulges_SampleSubAndProject()
        {
            var p = HalfCircleAndLine();

            Assert.Equal(5 * Math.PI + 10, p.Length, 9);
            Assert.True(p.PointAt(2.5 * Math.PI).DistTo(new V2(5, -5)) < 1e-9);
            // Closing adds the 10√2 edge from (10,10) back to (0,0).
            var closed = Path2.FromVertices(new[] { new V2(0, 0), new V2(10, 0), new V2(10, 10) }, new[] { 1.0, 0, 0 }, true);
            Assert.Equal(5 * Math.PI + 10 + 10 * Math.Sqrt(2), closed.Length, 9);

            var pts = p.Sample(0.1);   // π/0.1 → 32 steps on the arc
            // Arc points 0 to 32 make 33, and the line's end makes 34; only the first 33 lie on
            // the circle of radius 5.
            Assert.Equal(34, pts.Count);
            Assert.All(pts.Take(33), q => Assert.Equal(5, q.DistTo(new V2(5, 0)), 9));

            // From 2 on the arc to 3 m up the line: 5π + 3 − 2 = 5π + 1, ending at (10,3).
            var sub = p.Sub(2, 5 * Math.PI + 3);
            Assert.Equal(5 * Math.PI + 1, sub.Length, 9);
            Assert.True(sub.Start.DistTo(p.PointAt(2)) < 1e-9 && sub.End.DistTo(new V2(10, 3)) < 1e-9);
            // Reversed bounds give the same piece walked backwards.
            var back = p.Sub(5 * Math.PI + 3, 2);
            Assert.True(back.Start.DistTo(new V2(10, 3)) < 1e-9 && back.End.DistTo(p.PointAt(2)) < 1e-9);
            // A negative start extends the path back along its start tangent, adding 5 to the 3
            // taken from the path.
            var ext = p.Sub(-5, 3);
            Assert.Equal(8, ext.Length, 9);
            Assert.True(ext.Start.DistTo(new V2(0, 5)) < 1e-9);   // 5 m back along the start tangent (0,−1)

            // (5,−2) lies 3 above the arc midpoint (5,−5), on the radius toward the centre (5,0).
            var h = p.Project(new V2(5, -2));
            Assert.Equal(2.5 * Math.PI, h.S, 9);
            Assert.Equal(3, h.Offset, 9);   // left of travel, toward the centre
        }

        [Fact]
        public void Path2_Project_FindsStationAndOffsetOnSpiralsAndThroughTheGrid()
        {
            var sp = Spiral90().Path;
            foreach (double s in new[] { 80, 110, 250, 400, 430.0 })
                foreach (double o in new[] { -3.0, 4 })
                {
                    // A point placed at station s and offset o must project back to the same pair,
                    // on straights, spirals and the arc alike.
                    var h = sp.Project(sp.PointAt(s, o));
                    Assert.Equal(s, h.S, 6); Assert.Equal(o, h.Offset, 6);
                }

            // 40 segments: Project goes through the cell grid; the linear scan over all segments must agree.
            var zig = Path2.FromVertices(Enumerable.Range(0, 41).Select(i => new V2(i * 10, i % 2 * 7)).ToList(),
                                         Enumerable.Range(0, 41).Select(i => i % 3 == 0 ? 0.3 : 0).ToList());
            // A fixed seed keeps the 300 points the same on every run.
            var rnd = new Random(7);
            for (int k = 0; k < 300; k++)
            {
                var q = new V2(rnd.NextDouble() * 500 - 50, rnd.NextDouble() * 200 - 100);
                // A window of twice the length around station 0 covers the whole path, so
                // ProjectNear gives the reference distance.
                Assert.Equal(zig.ProjectNear(q, 0, zig.Length * 2, false).Dist, zig.Project(q, false).Dist, 9);
            }
        }

        [Fact]
        public void Path2_Offset_MitersCornersBetweenLines()
        {
            var p = Path2.FromVertices(new[] { new V2(0, 0), new V2(10, 0), new V2(10, 10) });

            var o = p.Offset(-1);   // outside the left turn: both lines extended to meet at (11, −1)

            // The first line runs from (0,−1) to (11,−1) and the second from (11,−1) to (11,10):
            // 11 + 11 = 22 in two segments.
            Assert.Equal(22, o.Length, 9);
            Assert.Equal(2, o.Segs.Count);
            Assert.True(o.Segs[0].B.DistTo(new V2(11, -1)) < 1e-9);
        }

        [Fact]
        public void Path2_Offset_ScalesArcsAndChordsSpirals()
        {
            var inner = HalfCircleAndLine().Offset(1);
            Assert.Equal(4 * Math.PI + 10, inner.Length, 9);   // radius 5 → 4, line moved to x = 9
            Assert.Equal(4, inner.Segs[0].Radius, 9);

            var sp = Spiral90().Path;
            var o = sp.Offset(-2);   // outside the left turn
            // Spirals are replaced by non-spiral segments; sampling every 5 m checks that the
            // result stays 2 to the right within 1e-3.
            Assert.DoesNotContain(o.Segs, s => s.IsSpiral);
            for (double s = 0; s <= o.Length; s += 5) Assert.Equal(-2, sp.Project(o.PointAt(s)).Offset, 3);
        }

        [Fact]
        public void Path2_ToPolyline_KeepsArcBulgesAndChordsSpirals()
        {
            var p = Spiral90().Path;
            var pts = new List<V2>(); var bulges = new List<double>();

            // At tolerance 0.001 the arc keeps its single bulge, while spirals become chords with
            // bulge 0; the last vertex's bulge is 0 because no segment follows it.
            p.ToPolyline(0.001, pts, bulges);

            Assert.Equal(pts.Count, bulges.Count);
            Assert.Equal(0, bulges.Last());
            Assert.Single(bulges, b => b != 0);
            var back = Path2.FromVertices(pts, bulges);
            // Chords shorten the spirals slightly, so the lengths agree only to 2 decimals, while
            // every vertex still lies on the path.
            Assert.Equal(p.Length, back.Length, 2);
            Assert.True(back.End.DistTo(p.End) < 1e-9 && back.Start.DistTo(p.Start) < 1e-9);
            foreach (var q in pts) Assert.True(p.Project(q).Dist < 1e-9);
        }

        [Theory]
        [InlineData(double.PositiveInfinity, 160)]
        [InlineData(1, 160)]
        [InlineData(0.1, 50)]
        public void Path2_ProjectNear_StaysNearTheHintUnlessTheGlobalHitIsCloserBySlack(double slack, double s)
        {
            // A hairpin: along y = 0, up to y = 10, back along y = 10.
            var p = Path2.FromVertices(new[] { new V2(0, 0), new V2(100, 0), new V2(100, 10), new V2(0, 10) });

            // (50,4.9) is 4.9 from the first leg at station 50 and 5.1 from the return leg at
            // station 160. With hint 160 and window 20, a global hit replaces the local one only
            // when it is closer by more than slack. Here it is 0.2 closer, which beats a slack of
            // 0.1 but not 1.
            var h = p.ProjectNear(new V2(50, 4.9), 160, 20, true, slack);

            Assert.Equal(s, h.S, 9);
            // The offset is positive on both legs: the point is left of travel along +x at y = 0,
            // and also left of travel along −x at y = 10.
            Assert.Equal(s == 50 ? 4.9 : 5.1, h.Offset, 9);
        }

        // ---------------------------------------------------------------- straightened coordinates

        [Theory]
        [InlineData(false, 1050, 2, 100, 4)]
        [InlineData(true, 1050, 2, -4, 100)]
        public void StraightMap_MapsSOToDrawingAndBack(bool vertical, double s, double o, double x, double y)
        {
            // KS and KO of 2 map 50 m past S0 to 100 and offset 2 to 4.
            var m = new StraightMap { Base = new V2(0, 0), S0 = 1000, Vertical = vertical, KS = 2, KO = 2 };

            var p = m.ToXY(s, o);
            var so = m.ToSO(p);

            // Vertical turns the axis by π/2, so station runs along +y and offset along −x.
            Assert.Equal(x, p.X, 9); Assert.Equal(y, p.Y, 9);
            Assert.Equal(s, so.S, 9); Assert.Equal(o, so.O, 9);
            Assert.Equal(vertical ? Math.PI / 2 : 0, m.AxisAngle);
        }

        [Fact]
        public void Unfold_PointsPolylinesAndRotation_FollowTheAlignment()
        {
            var al = new Alignment(Path2.FromVertices(new[] { new V2(0, 0), new V2(100, 0), new V2(100, 100) }), 500);
            bool outside;

            // (100,50) is 50 up the second leg: 500 + 100 + 50 = 650.
            var a = Unfold.Point(al, new V2(100, 50), out outside);
            Assert.Equal(650, a.S, 9); Assert.Equal(0, a.O, 9); Assert.False(outside);
            // (97,120) lies 20 past the end, so the line is extended: 700 + 20 = 720, 3 to the
            // left of northward travel, and flagged outside.
            var b = Unfold.Point(al, new V2(97, 120), out outside);
            Assert.Equal(720, b.S, 9); Assert.Equal(3, b.O, 9); Assert.True(outside);
            // Rotation subtracts the road heading π/2 at 650 and adds the map's axis angle: π −
            // π/2 = π/2, or π with a vertical map.
            Assert.Equal(Math.PI / 2, Unfold.Rotation(al, 650, Math.PI, new StraightMap()), 9);
            Assert.Equal(Math.PI, Unfold.Rotation(al, 650, Math.PI, new StraightMap { Vertical = true }), 9);

            // Offset 5 along the first leg: one chain. Round the inside of the corner the station jumps: two chains.
            var one = Unfold.Polyline(al, new[] { new V2(10, 5), new V2(60, 5) }, false, 1);
            // A 50 m line at spacing 1 gives 51 points.
            Assert.Equal(51, Assert.Single(one).Count);
            Assert.All(one[0], q => Assert.Equal(5, q.O, 9));
            var two = Unfold.Polyline(al, new[] { new V2(90, 5), new V2(95, 5), new V2(95, 10) }, false, 1);
            Assert.Equal(2, two.Count);
            // (95,5) is at 595. Points above y = 5 lie nearer the second leg, where (95,6)
            // projects to 606, so the chain breaks there.
            Assert.Equal(595, two[0].Last().S, 9);
            Assert.Equal(606, two[1][0].S, 9);
        }

        [Fact]
        public void Unfold_ClipAreaAndDensify()
        {
            var zig = new[] { new SO(-5, 1), new SO(5, 1), new SO(5, 20), new SO(8, 20), new SO(8, 1), new SO(15, 1) };
            // The zigzag leaves the box at O = 10 and comes back in, so clipping to station 0–10
            // and offset 0–10 leaves two pieces.
            var parts = Unfold.ClipPolyline(zig, 0, 10, 0, 10);
            Assert.Equal(2, parts.Count);
            Assert.Equal(new[] { 0.0, 5, 5 }, parts[0].Select(q => q.S));
            Assert.Equal(10, parts[0].Last().O, 9);
            Assert.Equal(new[] { 8.0, 8, 10 }, parts[1].Select(q => q.S));

            var sq = new[] { new SO(-5, -5), new SO(5, -5), new SO(5, 5), new SO(-5, 5) };
            // The 10 × 10 square has area 100; clipped to S, O ≥ 0 it keeps 5 × 5 = 25, and a box
            // starting at S 6 misses it entirely.
            Assert.Equal(100, Unfold.Area(sq), 9);
            Assert.Equal(25, Unfold.Area(Unfold.ClipPolygon(sq, 0, 10, 0, 10)), 9);
            Assert.Empty(Unfold.ClipPolygon(sq, 6, 10, 0, 10));

            var d = Unfold.Densify(new[] { new V2(0, 0), new V2(10, 0) }, 3);
            // Spacing 3 over 10 m needs 4 equal steps of 2.5.
            Assert.Equal(new[] { 0, 2.5, 5, 7.5, 10 }, d.Select(q => q.X));
            // Closed adds the 10√2 edge back to the start: 2 + 2 + 3 steps at spacing 5 give 7
            // points, without repeating the start.
            Assert.Equal(7, Unfold.Densify(new[] { new V2(0, 0), new V2(10, 0), new V2(10, 10) }, 5, true).Count);
        }

        // ---------------------------------------------------------------- station text

        [Theory]
        [InlineData(1234.567, "0.00", "Km1+234.57")]
        [InlineData(999.996, "0.00", "Km1+000.00")]
        [InlineData(2000, "0", "Km2+000")]
        [InlineData(-250.5, "0.0", "-Km0+250.5")]
        [InlineData(-0.001, "0.00", "Km0+000.00")]
        public void Alignment_FormatKm(double station, string precision, string text)
        {
            // 999.996 rounds to 1000.00 and carries into the km, while −0.001 rounds to zero and
            // loses its minus sign.
            Assert.Equal(text, Alignment.FormatKm(station, precision));
        }

        [Theory]
        [InlineData("Km1+234.56", 1234.56)]
        [InlineData("km 2 + 3,5", 2003.5)]
        [InlineData("-200+500", -200500)]
        [InlineData("1+1500", 2500)]
        [InlineData("1 234,5", 1234.5)]
        [InlineData("Km1+234.56a", double.NaN)]
        [InlineData(" ", double.NaN)]
        public void Alignment_TryParseKm(string text, double station)
        {
            double s;
            // Case and spaces are ignored, and a comma is read as a decimal point. Metres may
            // exceed 1000 (1+1500 → 2500), and a leading minus applies to the whole value.
            // Trailing text and blanks fail.
            bool ok = Alignment.TryParseKm(text, out s);

            // NaN in the data marks text that must fail to parse.
            Assert.Equal(!double.IsNaN(station), ok);
            if (ok) Assert.Equal(station, s, 9);
        }

        [Fact]
        public void Alignment_StationOf_GivesStationOffsetAndOutside()
        {
            var al = new Alignment(Path2.Line(new V2(10, 0), new V2(110, 0)), 2000);
            bool outside; double off;

            // The line starts at x = 10 with station 2000, so x = 50 is 2040, and y = −3 is 3 to
            // the right.
            Assert.Equal(2040, al.StationOf(new V2(50, -3), out outside, out off), 9);
            Assert.False(outside); Assert.Equal(-3, off, 9);
            // x = 5 lies before the start, so the line is extended back: 1995, flagged outside.
            Assert.Equal(1995, al.StationOf(new V2(5, 1), out outside, out off), 9);
            Assert.True(outside); Assert.Equal(1, off, 9);
            Assert.Equal(2100, al.StationOf(new V2(110, 7)), 9);
            // (30,4) is 20 along the path, so for it to be 1320 the start must be 1300.
            Assert.Equal(1300, Alignment.StartFromReference(al.Path, new V2(30, 4), 1320), 9);
        }
    }
}
