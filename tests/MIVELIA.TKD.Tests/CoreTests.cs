/*
 * Calls the design engine directly, without the drawing host. It covers vertical curves, ground
 * profiles, TIN sampling, crossing stations, cross-section design, areas and volumes, and profile
 * and cross-section sheet layout. A second class covers the LandXML, CSV, xlsx and project JSON
 * readers and writers. Most tests build a small geometry whose results can be worked by hand, so
 * the expected constants carry the formulas. File tests write to unique names and delete them in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using MIVELIA.ExcelTable;
using MIVELIA.Road;
using MIVELIA.Tin;
using MIVELIA.TKD.Core;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    /// <summary>The design engine of src/TKD/Core called directly: vertical design, ground, crossings, cross sections
    /// and the profile / cross-section sheets.</summary>
    public class CoreTests
    {
        /// <summary>Grades +2 %, −2 %, +3 %; a crest R 4000 at 200 and a sag R 3000 at 400.</summary>
        static VerticalResult Crest200Sag400(VerticalCriteria c = null) =>
            VerticalDesign.Build(new[] { new RoadPvi(400, 100, 3000), new RoadPvi(0, 100), new RoadPvi(600, 106), new RoadPvi(200, 104, 4000) }, c);

        [Fact]
        public void VerticalDesign_Build_SortsPvisAndFitsCrestAndSagCurves()
        {
            // The PVIs are passed in station order 400, 0, 600, 200, so the results only match if
            // Build sorts them first.
            var v = Crest200Sag400();

            Assert.Empty(v.Issues);
            // Grades are (104−100)/200 = 0.02, (100−104)/200 = −0.02 and (106−100)/200 = 0.03.
            // They are rounded to 12 digits to absorb floating-point error.
            Assert.Equal(new[] { 0.02, -0.02, 0.03 }, v.Grades.Select(g => Math.Round(g.Grade, 12)));
            var crest = v.Curves[0]; var sag = v.Curves[1];
            Assert.True(crest.Crest); Assert.False(sag.Crest);
            // T = R·|Δi|/2, P = T²/2R.
            Assert.Equal(80, crest.T, 9); Assert.Equal(160, crest.L, 9); Assert.Equal(0.8, crest.P, 9);
            Assert.Equal(75, sag.T, 9); Assert.Equal(0.9375, sag.P, 9);
            // Curve ends are PVI ∓ T: 200 − 80 = 120 and 400 + 75 = 475.
            Assert.Equal(120, crest.SBegin, 9); Assert.Equal(475, sag.SEnd, 9);
            Assert.Equal(103.2, v.ZAt(200), 9);       // PVI − P on a crest
            Assert.Equal(100.9375, v.ZAt(400), 9);    // PVI + P in a sag
            Assert.Equal(102, v.ZAt(100), 9);
            // At 120 the crest curve has not yet bent the line: 100 + 0.02·120 = 102.4.
            Assert.Equal(102.4, v.ZAt(120), 9);
            Assert.Equal(0, v.GradeAt(200), 9);
            // Mid-curve the grade is the mean of −0.02 and 0.03, which is 0.005.
            Assert.Equal(0.005, v.GradeAt(400), 9);
            // Past the last PVI (600) there is no design, so ZAt returns NaN.
            Assert.True(double.IsNaN(v.ZAt(601)));
            // Sampling from 100 to 500 every 2 includes both ends and the station 280, and every
            // value equals ZAt.
            var smp = v.Sample(100, 500, 2);
            Assert.Equal(100, smp.First().Key); Assert.Equal(500, smp.Last().Key);
            Assert.Contains(smp, kv => kv.Key == 280);
            Assert.All(smp, kv => Assert.Equal(v.ZAt(kv.Key), kv.Value, 12));
        }

        [Fact]
        public void VerticalDesign_Build_ReportsDuplicatesAndOverlaps()
        {
            // There are two PVIs at station 100. Only the first (z 12) is kept, so four remain and
            // PVI_DUP is reported.
            var v = VerticalDesign.Build(new[] { new RoadPvi(0, 10), new RoadPvi(100, 12, 8000), new RoadPvi(100, 50), new RoadPvi(150, 10, 3000), new RoadPvi(300, 12) });

            Assert.Equal(4, v.Pvis.Count);
            Assert.Equal(12, v.Pvis[1].Z);
            // After removing the duplicate, the grades are 0.02, −0.04 and 0.0133. The R 8000
            // curve has T = 8000·0.06/2 = 240, running from −140 to 340. The R 3000 curve has T =
            // 80, running from 70 to 230. So both curves run into their neighbours and each is
            // reported.
            Assert.Equal(new[] { "PVI_DUP", "VC_OVERLAP", "VC_OVERLAP" }, v.Issues.Select(i => i.Code));
            Assert.Equal(new[] { 1, 2 }, v.Issues.Skip(1).Select(i => i.Vertex));

            // A single PVI gives no grade, so the result is empty and every ZAt is NaN.
            var one = VerticalDesign.Build(new[] { new RoadPvi(5, 1) });
            Assert.True(one.IsEmpty);
            Assert.True(double.IsNaN(one.ZAt(5)));
        }

        [Theory]
        [InlineData(1.5, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, "GRADE_MAX@0|GRADE_MAX@1|GRADE_MAX@2")]
        [InlineData(double.NaN, 5000, 6000, double.NaN, double.NaN, double.NaN, "VR_LIMIT@1")]
        [InlineData(double.NaN, 3000, 6000, 2000, 5000, double.NaN, "VR_NORMAL@1|VR_NORMAL@2")]
        [InlineData(double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, 155, "VC_LMIN@2")]
        public void VerticalDesign_Build_ChecksCriteria(double iMax, double crestLim, double crestNorm, double sagLim, double sagNorm, double lMin, string codes)
        {
            var v = Crest200Sag400(new VerticalCriteria { IMax = iMax, CrestLimit = crestLim, CrestNormal = crestNorm, SagLimit = sagLim, SagNormal = sagNorm, LMin = lMin });

            Assert.Equal(codes, string.Join("|", v.Issues.Select(i => i.Code + "@" + i.Vertex)));
            // Only the LIMIT codes are errors; the grade, normal-radius and length codes carry
            // another severity.
            Assert.Equal(codes.Contains("LIMIT"), v.Issues.Any(i => i.Severity == IssueSeverity.Error));
        }

        /// <summary>Flat at 10 with a 4 m peak at 40 and a 0.1 m bump at 10.</summary>
        static List<GroundPoint> Peak() => new[] { 10, 10.1, 10, 12, 14, 12, 10 }.Select((z, i) => new GroundPoint(i * 10, z)).ToList();

        [Fact]
        public void VerticalDesign_FollowGround_LiftsTheTerrainBreaksAndCurvesInnerPvis()
        {
            // The ground rises 10, 12, 14 and falls back. The 0.1 m bump at 10 is dropped. The
            // breaks at 20 and 40 and both ends become PVIs raised 0.5, and only the inner PVIs
            // get R 1000.
            var p = VerticalDesign.FollowGround(Peak(), 0.5, 0.5, 1000);

            Assert.Equal(new[] { 0.0, 20, 40, 60 }, p.Select(q => q.S));
            Assert.Equal(new[] { 10.5, 10.5, 14.5, 10.5 }, p.Select(q => q.Z));
            Assert.Equal(new[] { 0.0, 1000, 1000, 0 }, p.Select(q => q.R));
        }

        [Fact]
        public void GroundProfile_TerrainStationsCompactAndZAt()
        {
            var g = Peak();
            // Only interior breaks count: the ends and the 0.1 m bump at 10 are not returned.
            Assert.Equal(new[] { 20.0, 40 }, GroundProfile.TerrainStations(g, 0.5));
            g.Add(new GroundPoint(200, 10));   // 140 m gap: 60 is a run end, not a terrain break
            g.Add(new GroundPoint(210, 15));
            g.Add(new GroundPoint(220, 10));
            // The new peak at 210 is a break, while 60 and 200 border the long gap and are left
            // out.
            Assert.Equal(new[] { 20.0, 40, 210 }, GroundProfile.TerrainStations(g, 0.5));
            // Compact drops 30 and 50, which lie on straight runs (10 → 12 → 14 and back), but
            // keeps the bump at 10.
            Assert.Equal(new[] { 0.0, 10, 20, 40, 60, 200, 210, 220 }, GroundProfile.Compact(g).Select(q => q.S));
            // 25 lies halfway between 20 (z 10) and 30 (z 12), giving 11.
            Assert.Equal(11, GroundProfile.ZAt(g, 25), 9);
            Assert.Equal(14, GroundProfile.ZAt(g, 40), 9);
            // Interpolation spans the 140 m gap's far run: 205 lies halfway between 200 (z 10) and
            // 210 (z 15).
            Assert.Equal(12.5, GroundProfile.ZAt(g, 205), 9);
            Assert.True(double.IsNaN(GroundProfile.ZAt(g, 221)));
        }

        // ---------------------------------------------------------------- TIN, ground and crossings

        static double Plane(double x, double y) => 10 + 0.02 * x + 0.01 * y;

        /// <summary>A plane TIN over x −20…140, y −40…80.</summary>
        static TinSurface PlaneTin()
        {
            var pts = new List<TPoint>();
            // A 9 × 7 grid at 20 m spacing; because every point lies on one plane, any
            // interpolation inside the TIN gives Plane(x, y) exactly.
            for (int x = -20; x <= 140; x += 20) for (int y = -40; y <= 80; y += 20) pts.Add(new TPoint(x, y, Plane(x, y)));
            return TinSurface.Build(pts);
        }

        [Fact]
        public void GroundProfile_FromTin_SamplesOnlyInsideTheSurfaceAlongLinesAndArcs()
        {
            // (0,0) → (50,0), a quarter circle R 50 to (100,50), then up to (100,150): leaves the TIN at y = 80.
            var path = HorizontalDesign.Build(new[] { new DesignPI(0, 0), new DesignPI(100, 0, 50), new DesignPI(100, 150) }).Path;

            // Start station 1000 and a step of 1 m.
            var g = GroundProfile.FromTin(path, 1000, PlaneTin(), 1);

            Assert.Equal(1000, g[0].S, 9);
            // The surface is left at y 80, so the last sample is at 50 + 25π (the quarter arc) +
            // 30 past the start.
            Assert.Equal(1000 + 50 + 25 * Math.PI + 30, g.Last().S, 6);
            // The arc runs from 1050 to about 1128.54, so at least 78 samples fall strictly inside
            // it.
            Assert.True(g.Count(q => q.S > 1050 && q.S < 1128) >= 78);   // arc sampled at least every metre
            Assert.True(g.Zip(g.Skip(1), (a, b) => b.S > a.S).All(x => x));
            foreach (var q in g) { var p = path.PointAt(q.S - 1000); Assert.Equal(Plane(p.X, p.Y), q.Z, 1e-4); }
        }

        [Fact]
        public void Crossings_Find_GivesSortedDistinctStationsOfSegmentsThatCross()
        {
            // The path is the X axis from 0 to 100, measured from station 500.
            var path = Path2.Line(new V2(0, 0), new V2(100, 0));
            var zig = new[] { new V2(30, -5), new V2(40, 0), new V2(45, 5), new V2(25, 5), new V2(15, -5) };
            var box = new[] { new V2(60, -5), new V2(70, -5), new V2(70, 5), new V2(60, 5) };

            // The zig crosses at x 20 and touches the axis at x 40, where two of its segments
            // meet. That point counts once, giving 520 and 540.
            Assert.Equal(new[] { 520.0, 540 }, Crossings.Find(path, 500, zig));
            // Open, the box crosses only on its side at x 70. With closed set, the closing side at
            // x 60 adds 560.
            Assert.Equal(new[] { 570.0 }, Crossings.Find(path, 500, box));
            Assert.Equal(new[] { 560.0, 570 }, Crossings.Find(path, 500, box, true));
            // A segment beyond the path's end at x 100 gives no station.
            Assert.Empty(Crossings.Find(path, 500, new[] { new V2(120, -5), new V2(120, 5) }));
            // Across the transition spirals and the arc of a curved road.
            var curved = HorizontalDesign.Build(new[] { new DesignPI(0, 0), new DesignPI(300, 0, 200, 50), new DesignPI(300, 300) }).Path;
            foreach (double s in new[] { 90, 250, 420.0 })
                Assert.Equal(1000 + s, Crossings.Find(curved, 1000, new[] { curved.PointAt(s, -5), curved.PointAt(s, 5) }).Single(), 6);
        }

        // ---------------------------------------------------------------- cross sections

        static List<V2> Flat10 => new List<V2> { new V2(-20, 10), new V2(0, 10), new V2(20, 10) };

        [Fact]
        public void CrossSections_SampleGround_ReadsTheTinAcrossTheCentreline()
        {
            // The path is the X axis from station 1000, so station 1050 is x 50; the section reads
            // 10 m to the left and 15 m to the right.
            var g = CrossSections.SampleGround(Path2.Line(new V2(0, 0), new V2(100, 0)), 1000, PlaneTin(), 1050, 10, 15);

            Assert.Equal(-10, g[0].X, 9); Assert.Equal(15, g.Last().X, 9);
            Assert.Contains(g, p => Math.Abs(p.X) < 1e-9);
            Assert.True(g.Count > 3);
            Assert.All(g, p => Assert.Equal(Plane(50, -p.X), p.Y, 9));   // left (negative offset) is +y
        }

        [Fact]
        public void CrossSections_Design_FillOnFlatGround()
        {
            // Design level 11 over ground 10. The lane edge is 11 − 3.5·0.02 = 10.93 and the
            // shoulder edge is 10.89. The fill slope drops 0.89 at 1:1.5, which is 1.335 more,
            // reaching 5.835.
            var r = CrossSections.Design(new CrossTemplate(), 11, Flat10, "C1", 1020);

            // Lane 3.5 m at −2 %, shoulder 1 m at −4 %, fill 1:1.5 down to z 10 at 5.835.
            Assert.Equal(new[] { -5.835, -4.5, -3.5, 0, 3.5, 4.5, 5.835 }, r.Design.Select(p => Math.Round(p.X, 9)));
            Assert.Equal(new[] { "TALUY", "LE", "MAT", "MAT", "LE", "TALUY" }, r.DesignKinds);
            Assert.Equal(10, r.Design[0].Y, 9);
            Assert.Equal(10, r.ZGroundCenter);
            // Pavement part measured to the 0.5 m box underside: 7·0.5 − 0.245; sides 2·(0.91 + 0.594075).
            Assert.Equal(3.255 + 3.00815, r.Fill, 9);
            Assert.Equal(0, r.Cut, 9);
            Assert.Equal(0, r.CutBox, 9);
            Assert.Equal(5, r.Box.Count);
        }

        [Fact]
        public void CrossSections_Design_CutWithDitchAndBox()
        {
            // Design level 9 below ground 10, so the section is in cut and ditches appear on both
            // sides.
            var r = CrossSections.Design(new CrossTemplate(), 9, Flat10);

            Assert.Equal(new[] { "TALUY", "RANH", "RANH", "LE", "MAT", "MAT", "LE", "RANH", "RANH", "TALUY" }, r.DesignKinds);
            Assert.Equal(6.81, r.Design.Last().X, 9);
            Assert.Equal(10, r.Design.Last().Y, 9);
            Assert.Equal(3.5, r.CutBox, 9);              // 7 m × 0.5 m box below the surface
            Assert.Equal(2 * 3.35805 + 10.745, r.Cut, 9);
            Assert.Equal(0, r.Fill, 9);
        }

        [Fact]
        public void CrossSections_Design_WarnsWithoutLevelOrGround()
        {
            // With no design level there is no design line, and a single warning is given.
            var noZ = CrossSections.Design(new CrossTemplate(), double.NaN, Flat10);
            Assert.False(noZ.HasDesign);
            Assert.Single(noZ.Warnings);

            // The ground only spans −3 to 5.2. The left side stops at the shoulder edge −4.5 with
            // a warning. The right slope never meets the ground and ends at the last ground
            // offset, 5.2.
            var narrow = CrossSections.Design(new CrossTemplate(), 11, new List<V2> { new V2(-3, 10), new V2(5.2, 10) });
            Assert.Contains(narrow.Warnings, w => w.StartsWith("Trái: mép lề"));
            Assert.Contains(narrow.Warnings, w => w.StartsWith("Phải: taluy không gặp"));
            Assert.Equal(-4.5, narrow.Design[0].X, 9);
            Assert.Equal(5.2, narrow.Design.Last().X, 9);
        }

        [Fact]
        public void CrossSections_AreasSplitAtTheCrossingAndVolumesAverageEndAreas()
        {
            double cut, fill;
            // The design line crosses the ground y 0 at x 2. Above it lies the fill triangle 2·2/2
            // = 2; below it lies the cut triangle 1·1/2 = 0.5.
            CrossSections.Areas(new[] { new V2(0, 2), new V2(3, -1) }, new[] { new V2(-1, 0), new V2(4, 0) }, out cut, out fill);
            Assert.Equal(0.5, cut, 12); Assert.Equal(2, fill, 12);
            // Clipping to 1…10 leaves a fill triangle of 1·1/2 = 0.5 and leaves the cut unchanged.
            CrossSections.Areas(new[] { new V2(0, 2), new V2(3, -1) }, new[] { new V2(-1, 0), new V2(4, 0) }, 1, 10, out cut, out fill);
            Assert.Equal(0.5, cut, 12); Assert.Equal(0.5, fill, 12);

            var secs = new[] { new CrossSectionResult { Station = 0, Cut = 10, Fill = 1 }, new CrossSectionResult { Station = 20, Cut = 14, Fill = 3 }, new CrossSectionResult { Station = 30, Cut = 0, Fill = 5 } };
            CrossSections.Volumes(secs, out cut, out fill);
            // Average end areas: cut (10+14)/2·20 + (14+0)/2·10 = 240 + 70, fill (1+3)/2·20 +
            // (3+5)/2·10 = 40 + 40.
            Assert.Equal(240 + 70, cut, 9); Assert.Equal(40 + 40, fill, 9);
        }

        [Fact]
        public void CrossLayout_Build_PlacesSectionsDownColumnsAndAcrossSheets()
        {
            var r = CrossSections.Design(new CrossTemplate(), 9, Flat10, "C", 100);
            var secs = new[] { r, r, r };
            // One row of two columns holds two sections per sheet, so the third one goes to the
            // next sheet.
            var st = new CrossSettings { Rows = 1, Columns = 2 };
            double l, t, rr, b;
            CrossLayout.Section(r, st, st.Bands()).Bounds(out l, out t, out rr, out b);
            double w = rr - l, h = b - t, gap = 15 * 0.2;

            var across = CrossLayout.Build(secs, st).Texts("TN.NAME").Select(x => x.At).ToList();
            var down = CrossLayout.Build(secs, new CrossSettings { Rows = 2, Columns = 1 }).Texts("TN.NAME").Select(x => x.At).ToList();

            Assert.Equal(w + gap, across[1].X - across[0].X, 9);
            // Moving to the next sheet adds 4 gaps on top of the usual step of a section plus a
            // gap.
            Assert.Equal(2 * (w + gap) + 4 * gap, across[2].X - across[0].X, 9);
            Assert.Equal(across[0].Y, across[2].Y, 9);
            // With one column, the second section sits one section height plus a gap lower, at the
            // same X.
            Assert.Equal(-(h + gap), down[1].Y - down[0].Y, 9);
            Assert.Equal(down[0].X, down[1].X, 9);

            var one = CrossLayout.Section(r, st, RoadBandSets.CrossDefault());
            Assert.Equal("MSS: 7.00", one.Texts("TN.MSS").Single().Text);
            // The label rounds r.Cut = 2·3.35805 + 10.745 = 17.4611 to two decimals.
            Assert.Equal("Đào: 17.46 m²", one.Texts("TN.CUT").Single().Text);
            Assert.Equal("(đào khuôn: 3.50 m²)", one.Texts("TN.CUTBOX").Single().Text);
            Assert.Equal(new[] { "Cao độ thiết kế", "Khoảng cách lẻ thiết kế", "Cao độ tự nhiên", "Khoảng cách mia" }, one.Texts("HEADER.TITLE").Select(x => x.Text));
            // The design band prints every design point's Y with two decimals in the invariant
            // culture.
            Assert.Equal(r.Design.Select(p => p.Y.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)), one.Texts("BAND.tn.design").Select(x => x.Text));
        }

        // ---------------------------------------------------------------- long profile sheets

        /// <summary>A straight 200 m road with stakes every 20 m, ground 10 + 1 %, PVIs 11 / 12 (R 2000) / 11.</summary>
        static ProfileInput StraightProfile()
        {
            // Ground rises 1 % from 10. The PVI grades are +1 % and −1 %, so the curve has T =
            // 2000·0.02/2 = 20 and P = 400/4000 = 0.1, matching the label checked below.
            var h = HorizontalDesign.Build(new[] { new DesignPI(0, 0), new DesignPI(200, 0) });
            return new ProfileInput
            {
                Horizontal = h,
                Stakes = StakeGenerator.Generate(h.ToAlignment(), h.Curves),
                Ground = Enumerable.Range(0, 21).Select(i => new GroundPoint(i * 10, 10 + 0.1 * i)).ToList(),
                Vertical = VerticalDesign.Build(new[] { new RoadPvi(0, 11), new RoadPvi(100, 12, 2000), new RoadPvi(200, 11) }),
            };
        }

        [Fact]
        public void RoadProfileLayout_Build_SplitsBySheetLengthAndStacksSheets()
        {
            var inp = StraightProfile();
            var st = new ProfileSettings { SheetLength = 100 };
            var set = RoadBandSets.ByKey(" Full ");

            // A SheetLength of 100 splits the 200 m road into 0–100 and 100–200.
            var sheets = RoadProfileLayout.Build(inp, st, set);

            Assert.Equal(2, sheets.Count);
            Assert.Equal(new[] { 0.0, 100 }, sheets.Select(s => s.S0));
            Assert.Equal(new[] { 100.0, 200 }, sheets.Select(s => s.S1));
            double total = set.TotalHeightMm * st.Unit;
            Assert.Equal(140, total, 9);
            var f0 = sheets[0].Frame(new V2(0, 0)); var f1 = sheets[1].Frame(new V2(0, 0));
            Assert.Equal(-sheets[0].Above, f0.OY, 9);
            // The second sheet's frame sits below the first by the full band height, the sheet gap
            // and its own space above.
            Assert.Equal(f0.OY - total - st.SheetGapMm - sheets[1].Above, f1.OY, 9);
            foreach (var sh in sheets)
            {
                Assert.Equal(set.Bands.Select(b => b.Title), sh.Drawing.Texts("HEADER.TITLE").Select(x => x.Text));
                var f = sh.Frame(new V2(0, 0));
                // Each grid line stands at its stake and reaches the higher of ground and design.
                var grid = sh.Drawing.Of<DLine>().Where(x => x.Role == "TD.GRID").ToList();
                // With stakes every 20 m and both ends included, there are 6 grid lines per sheet.
                Assert.Equal(6, grid.Count);
                foreach (var g in grid)
                {
                    double s = f.StationAt(g.B.X);
                    Assert.Equal(0, Math.IEEERemainder(s, 20), 9);
                    Assert.Equal(Math.Max(inp.Vertical.ZAt(s), GroundProfile.ZAt(inp.Ground, s)), f.ZAt(g.B.Y), 9);
                    Assert.Equal(f.OY, g.A.Y, 9);
                }
            }
            Assert.Equal(new[] { "100.00", "120.00", "140.00", "160.00", "180.00", "200.00" }, sheets[1].Drawing.Texts("BAND.station").Select(x => x.Text));
            // Design minus ground is 1.00 up to station 80, where the curve starts. At 100 the
            // design is 12 − 0.1 = 11.9 against ground 11, giving 0.90.
            Assert.Equal(new[] { "1.00", "1.00", "1.00", "1.00", "1.00", "0.90" }, sheets[0].Drawing.Texts("TD.CUTFILL").Select(x => x.Text));
            Assert.Equal("Lồi R=2000 T=20.00 P=0.10", sheets[0].Drawing.Texts("BAND.vcurve.T").Single().Text);
        }

        [Fact]
        public void RoadProfileLayout_Build_WithoutSheetLengthOrStakes()
        {
            var inp = StraightProfile();
            // With no sheet length the whole road goes on one sheet; with a single stake there is
            // nothing to draw.
            Assert.Single(RoadProfileLayout.Build(inp, new ProfileSettings()));
            inp.Stakes = inp.Stakes.Take(1).ToList();
            Assert.Empty(RoadProfileLayout.Build(inp, new ProfileSettings()));
        }

        [Theory]
        [InlineData(0.5, "0°30'00.0\"")]
        [InlineData(10 + 59.96 / 3600, "10°01'00.0\"")]
        [InlineData(-(1 + 59.9999 / 60), "2°00'00.0\"")]
        public void RoadReport_Deg_CarriesRoundedSecondsAndMinutes(double deg, string text)
        {
            Assert.Equal(text, RoadReport.Deg(deg * Math.PI / 180));
        }

        [Fact]
        public void BandSets_FromJsonFillsMissingSizes_BrokenJsonFallsBackToTheNamedSet()
        {
            var s = RoadBandSet.FromJson("{\"id\":\"x\",\"bands\":[{\"id\":\"a\",\"kind\":\"node\",\"visible\":true}]}");
            Assert.Equal(50, s.TitleWidthMm); Assert.Equal(2, s.TextMm);
            // Width and text size take defaults when missing, but the missing band height becomes
            // 0, which Validate reports once.
            Assert.Single(s.Validate());   // heightMm missing → 0
            // Unparsable JSON falls back to the set named by BandSet; valid JSON takes precedence
            // over it.
            Assert.Equal("td-day-du", new ProfileSettings { BandSet = "full", BandSetJson = "{oops" }.Bands().Id);
            Assert.Equal("x", new ProfileSettings { BandSet = "full", BandSetJson = s.ToJson() }.Bands().Id);
            Assert.Equal("tn-mac-dinh", new CrossSettings { BandSetJson = "[" }.Bands().Id);
        }

        [Theory]
        [InlineData("full", "td-day-du", 11)]
        [InlineData("TN", "tn-mac-dinh", 4)]
        [InlineData(null, "td-mac-dinh", 8)]
        public void RoadBandSets_ByKey(string key, string id, int visible)
        {
            var s = RoadBandSets.ByKey(key);
            Assert.Equal(id, s.Id);
            Assert.Equal(visible, s.VisibleBands.Count());
            // Each built-in set validates without issues.
            Assert.Empty(s.Validate());
        }
    }

    /// <summary>LandXML, CSV / .xlsx export and the project's JSON.</summary>
    public class CoreIoTests
    {
        /// <summary>
        /// A GUID in the name keeps parallel and repeated runs from sharing a file.
        /// </summary>
        static string Tmp(string ext) => Path.Combine(Path.GetTempPath(), "tcore-" + Guid.NewGuid().ToString("N") + ext);

        [Fact]
        public void LandXml_WriteThenRead_GivesBackPisPvisAndGround()
        {
            // (700, 500) is a vertex without a curve: two lines meeting at an angle.
            var pis = new[] { new DesignPI(0, 0), new DesignPI(300, 0, 200, 50), new DesignPI(300, 500, 150), new DesignPI(700, 500), new DesignPI(900, 800) };
            var h = HorizontalDesign.Build(pis);
            var v = VerticalDesign.Build(new[] { new RoadPvi(1000, 10), new RoadPvi(1300, 16, 3000), new RoadPvi(1800, 12) });
            // Stakes are generated from station 1000, and two are given the same name "A" to check
            // how LandXML writes duplicate names.
            var stakes = StakeGenerator.Generate(h.ToAlignment(1000), h.Curves).Take(3).ToList();
            stakes[1].Name = stakes[2].Name = "A";
            var road = new LandXmlRoad
            {
                Name = "T1", Horizontal = h, StartStation = 1000, Vertical = v, ZAtStation = v.ZAt, Stakes = stakes,
                Ground = new List<GroundPoint> { new GroundPoint(1000, 9.5), new GroundPoint(1400, 11.25) },
            };
            string f = Tmp(".xml");
            try
            {
                LandXml.Write(road, f);
                var r = LandXml.Read(f);

                Assert.Empty(r.Warnings);
                Assert.Equal("T1", r.Name);
                Assert.Equal(1000, r.StartStation);
                Assert.Equal(5, r.PIs.Count);
                for (int i = 0; i < 5; i++) Assert.True(r.PIs[i].Point.DistTo(pis[i].Point) < 1e-3, "PI " + i);
                // R is rounded to 3 decimals and L1 to 6, to absorb the written precision.
                Assert.Equal(new[] { 0, 200, 150, 0, 0.0 }, r.PIs.Select(p => Math.Round(p.R, 3)));
                Assert.Equal(new[] { 0, 50, 0, 0, 0.0 }, r.PIs.Select(p => Math.Round(p.L1, 6)));
                Assert.Equal(-1, r.PIs[1].L2);
                // Rebuilding from the read PIs gives the same path length within 1e-3.
                Assert.Equal(h.Path.Length, HorizontalDesign.Build(r.PIs).Path.Length, 1e-3);
                Assert.Equal(new[] { 0, 3000, 0.0 }, r.Pvis.Select(p => p.R));
                Assert.Equal(new[] { 10, 16, 12.0 }, r.Pvis.Select(p => p.Z));
                Assert.Equal(new[] { 9.5, 11.25 }, r.Ground.Select(g => g.Z));

                var ns = LandXml.Ns;
                var cg = XDocument.Load(f).Descendants(ns + "CgPoint").ToList();
                // The second "A" is written with the suffix _2 so point names stay unique.
                Assert.Equal(new[] { stakes[0].Name, "A", "A_2" }, cg.Select(e => (string)e.Attribute("name")));
                var xyz = cg[0].Value.Split(' ').Select(t => double.Parse(t, System.Globalization.CultureInfo.InvariantCulture)).ToArray();   // northing easting z
                // The z value is v.ZAt(1000) = 10, because the first stake is at station 1000.
                Assert.Equal(new[] { stakes[0].Point.Y, stakes[0].Point.X, 10 }, xyz);
            }
            finally { File.Delete(f); }
        }

        [Fact]
        public void LandXml_Read_WarnsWithoutAlignmentOrGeometry()
        {
            string f = Tmp(".xml");
            try
            {
                // A road with a single PI leaves the file without an Alignment, so reading it
                // gives exactly one warning.
                LandXml.Write(new LandXmlRoad { Horizontal = HorizontalDesign.Build(new[] { new DesignPI(0, 0) }) }, f);
                Assert.Equal("Không có Alignment trong tệp.", Assert.Single(LandXml.Read(f).Warnings));
                File.WriteAllText(f, "<LandXML xmlns='" + LandXml.Ns + "'><Alignments><Alignment name='A'><CoordGeom><Foo/></CoordGeom></Alignment></Alignments></LandXML>");
                Assert.Equal(new[] { "Bỏ phần tử CoordGeom lạ: Foo", "Alignment không có CoordGeom." }, LandXml.Read(f).Warnings);
                // The second argument selects an alignment by name; with no alignment named B, the
                // same warning is given as for an empty file.
                Assert.Equal("Không có Alignment trong tệp.", Assert.Single(LandXml.Read(f, "B").Warnings));
            }
            finally { File.Delete(f); }
        }

        /// <summary>
        /// The names hold a comma and a quote, to exercise CSV quoting; one stake also has an
        /// alias, and one points along +Y.
        /// </summary>
        static List<Stake> ThreeStakes() => new List<Stake>
        {
            new Stake { Station = 100, Name = "ĐT", Point = new V2(1, 2) },
            new Stake { Station = 120, Name = "C,1", Point = new V2(3, 4), Aliases = { "H1" } },
            new Stake { Station = 150, Name = "X\"y", Point = new V2(5, 6), Direction = Math.PI / 2 },
        };

        [Fact]
        public void RoadExport_RowsAndCsv()
        {
            var ground = new List<GroundPoint> { new GroundPoint(100, 10), new GroundPoint(140, 12) };
            var v = VerticalDesign.Build(new[] { new RoadPvi(100, 11), new RoadPvi(200, 13) });

            var rows = RoadExport.Rows(ThreeStakes(), ground, v);

            // Dist is the gap to the previous stake and Cum is the running total.
            Assert.Equal(new[] { 0.0, 20, 30 }, rows.Select(x => x.Dist));
            Assert.Equal(new[] { 0.0, 20, 50 }, rows.Select(x => x.Cum));
            Assert.Equal("C,1 (H1)", rows[1].Name);
            Assert.Equal(1.4 - 1, rows[1].CutFill, 9);   // design 11.4, ground 11
            // Station 150 lies past the last ground point at 140, so ZGround is NaN, and in the
            // CSV that field and the cut/fill are left empty.
            Assert.True(double.IsNaN(rows[2].ZGround));
            var csv = RoadExport.ProfileCsv(rows).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal("TenCoc,KCLe,KCCongDon,LyTrinh,ZTuNhien,ZThietKe,DaoDap", csv[0]);
            // The alias is appended in brackets, and a name with a comma is quoted.
            Assert.Equal("\"C,1 (H1)\",20.000,20.000,Km0+120.00,11.000,11.400,0.400", csv[2]);
            Assert.Equal("\"X\"\"y\",30.000,50.000,Km0+150.00,,12.000,", csv[3]);
            // Row 3 of the stake CSV puts 6.000 before 5.000, that is Y before X.
            Assert.Equal("3,\"X\"\"y\",Km0+150.00,6.000,5.000,,12.000", RoadExport.StakeCsv(rows).Split('\n')[3].TrimEnd('\r'));
            var sec = CrossSections.Design(new CrossTemplate(), double.NaN, new List<V2> { new V2(-5, 10), new V2(5, 11) }, "C1", 120);
            // With no design level only the centre ground level is filled: 10.5, halfway between z
            // 10 at −5 and z 11 at 5.
            Assert.Equal("C1,Km0+120.00,10.500,,,,\r\n-5.000,10.000\r\n5.000,11.000\r\n\r\n", RoadExport.CrossCsv(new[] { sec }).Split(new[] { "\r\n" }, 2, StringSplitOptions.None)[1]);
            // Azimuth is taken clockwise from +Y: east (0) gives 90, north (π/2) gives 0 and west
            // (π) gives 270.
            Assert.Equal(new[] { 90.0, 0, 270 }, new[] { 0, Math.PI / 2, Math.PI }.Select(d => Math.Round(RoadExport.Azimuth(d), 9)));
        }

        [Fact]
        public void RoadExport_WriteXlsx_WritesProfileCrossAndStakeSheets()
        {
            // A null vertical design leaves the design columns empty.
            var rows = RoadExport.Rows(ThreeStakes(), new List<GroundPoint> { new GroundPoint(100, 10), new GroundPoint(200, 12) }, null);
            var sec = CrossSections.Design(new CrossTemplate(), 9, new List<V2> { new V2(-20, 10), new V2(0, 10), new V2(20, 10) }, "C1", 120);
            string f = Tmp(".xlsx");
            try
            {
                RoadExport.WriteXlsx(f, rows, new[] { sec });
                var x = new XlsxReader(f);

                Assert.Equal(new[] { "Trac doc", "Trac ngang", "So coc" }, x.Sheets);
                var p = x.Read("Trac doc", 1, 1, 10, 10);
                Assert.Equal("Tên cọc", p.Value(0, 0));
                Assert.Equal("C,1 (H1)", p.Value(2, 0));
                // Row 0 holds the headers, so row 3 is the third stake and column 2 its cumulative
                // 50.
                Assert.Equal(50.0, p.Value(3, 2));
                // Ground at 120, between 100 (z 10) and 200 (z 12), is 10.4.
                Assert.Equal(10.4, p.Value(2, 4));
                Assert.Null(p.Value(2, 5));
                var c = x.Read("Trac ngang", 1, 1, 30, 10);
                Assert.Equal("C1  Km0+120.00", c.Value(1, 0));
                Assert.Equal(Math.Round(sec.Cut, 4), c.Value(1, 6));
                // 3.5 is the section's CutBox, the 7 m × 0.5 m box.
                Assert.Equal(3.5, c.Value(1, 8));
                Assert.Equal(-20.0, c.Value(2, 0));
                Assert.Equal(sec.Design.Last().X, (double)c.Value(2 + sec.Design.Count - 1, 3), 4);
                var s = x.Read("So coc", 1, 1, 10, 10);
                Assert.Equal(3.0, s.Value(3, 0));
                Assert.Equal(6.0, s.Value(3, 3));   // X (Bắc) is the drawing Y
                // The third stake's direction π/2 gives azimuth 0.
                Assert.Equal(0.0, s.Value(3, 7));
            }
            finally { File.Delete(f); }
        }

        [Fact]
        public void RoadProject_JsonRoundTrip_KeepsEverySection()
        {
            // Every section of the project is given a non-default value, so the round trip checks
            // each one.
            var p = new RoadProject { Name = "Tuyến A", StartStation = 1500, Standard = "TCVN4054-2005", Vtk = 60, DefaultR = 150 };
            p.SetVertices(new[] { new V2(0, 0), new V2(200, 0), new V2(200, 200) });
            p.Vertices[1].L2 = 40;
            p.Stakes.MinGap = 3; p.Stakes.SeqPrefix = "A";
            p.Manual.Add(new ManualStake { Station = 1550, Kind = "Crossing", Name = "GC", Origin = ManualStake.OriginCrossing });
            p.Ground.Add(new GroundPoint(1500, 10, "M1"));
            p.Pvis.Add(new RoadPvi(1500, 11, 0));
            p.Profile.SheetLength = 400;
            p.Template.HalfWidth = 4;
            p.Cross.Rows = 5;
            p.CrossGround.Add(CrossGround.From(1520, "C1", new[] { new V2(-1.23456, 10), new V2(2, 11) }));
            p.ProfileFrames.Add(new ProfileFrame { S0 = 1500, S1 = 1900, Mss = 8 });

            var q = RoadProject.FromJson(p.ToJson());

            // Writing the read-back project gives the same JSON text, so no field is lost or
            // reformatted.
            Assert.Equal(p.ToJson(), q.ToJson());
            Assert.Equal(40, q.Vertices[1].L2);
            // Vertex 2 had no L2 set and reads back as −1.
            Assert.Equal(-1, q.Vertices[2].L2);
            Assert.Equal(StakeKind.Crossing, q.Manual[0].ToStake().Kind);
            // Cross-ground offsets are stored to 3 decimals, so −1.23456 becomes −1.235.
            Assert.Equal(-1.235, q.CrossGround[0].Off[0]);
            Assert.Equal(p.Build().Path.Length, q.Build().Path.Length, 9);
        }

        [Fact]
        public void RoadProject_FromOlderJson_FillsTheNewerSectionsAndDefaults()
        {
            // A version 1 project that has only some of the sections.
            const string old = "{\"Version\":1,\"Name\":\"Cũ\",\"StartStation\":100,"
                + "\"Vertices\":[{\"X\":0,\"Y\":0},{\"X\":100,\"Y\":0,\"R\":50,\"L1\":10},{\"X\":100,\"Y\":100}],"
                + "\"Stakes\":{\"StraightSpacing\":25},\"Manual\":[{\"Station\":150,\"Name\":\"C1\"}],\"TerrainEps\":0}";

            var p = RoadProject.FromJson(old);

            Assert.Equal(1, p.Version);
            Assert.Equal(-1, p.Vertices[1].L2);
            Assert.Equal(25, p.Stakes.StraightSpacing);
            // Missing settings take their defaults, even inside a section that is present.
            Assert.Equal(2, p.Stakes.MinGap);
            Assert.True(p.Stakes.Detail && p.Stakes.DetailEvenStation);
            Assert.Equal(500, Assert.Single(p.Stakes.CurveSpacing).RMax);
            // A manual stake without a Kind becomes "Structure".
            Assert.Equal("Structure", p.Manual[0].Kind);
            // A TerrainEps of 0 in the file is replaced by 0.1.
            Assert.Equal(0.1, p.TerrainEps);
            Assert.Equal(2.0, p.TextHeight);
            Assert.Empty(p.Pvis); Assert.Empty(p.Ground); Assert.Empty(p.CrossGround); Assert.Empty(p.ProfileFrames);
            Assert.Equal(1000, p.Profile.ScaleH);
            Assert.Equal(3.5, p.Template.HalfWidth);
            Assert.Equal(200, p.Cross.Scale);
            var stakes = p.GenerateStakes(p.Build());
            Assert.Contains(stakes, s => s.Name == "C1" && s.Station == 150);
            // The R 50 vertex yields a curve stake TĐ1 next to the manual C1 at 150.
            Assert.Contains(stakes, s => s.Name == "TĐ1");
            // Blank JSON gives null rather than an empty project.
            Assert.Null(RoadProject.FromJson(" "));
        }
    }
}
