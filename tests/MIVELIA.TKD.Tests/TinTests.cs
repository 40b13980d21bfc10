/*
 * Exercises the TIN library on small synthetic surfaces whose heights are known in closed form, so
 * every expected value can be worked out by hand. Grid and Rect build the inputs: a regular
 * lattice of points from a height function, and a four-corner outline. Tests build a TinSurface
 * with optional breaklines, boundaries, holes and an edge limit. They then query heights,
 * profiles, contour levels, outliers and volumes, and write point files out to LandXML. TinVolume
 * and TinAnalysis compare two surfaces, or a surface and a plane, and LabelPlacer is checked for
 * placement without overlap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using MIVELIA.Tin;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    /// <summary>The TIN library: surface build, contours, outliers, volumes, analysis, point files and labels.</summary>
    public class TinTests
    {
        /// <summary>
        /// Builds points row by row from (0,0) to (x1,y1). The 1e-9 slack keeps the last row and
        /// column despite floating-point drift: 40 by 40 at step 10 gives 5 × 5 = 25 points.
        /// </summary>
        static List<TPoint> Grid(double x1, double y1, double step, Func<double, double, double> z)
        {
            var pts = new List<TPoint>();
            for (double y = 0; y <= y1 + 1e-9; y += step)
                for (double x = 0; x <= x1 + 1e-9; x += step) pts.Add(new TPoint(x, y, z(x, y)));
            return pts;
        }

        /// <summary>
        /// An open ring of four corners, counter-clockwise, with the first corner not repeated.
        /// </summary>
        static List<TPoint> Rect(double x0, double y0, double x1, double y1)
            => new List<TPoint> { new TPoint(x0, y0), new TPoint(x1, y0), new TPoint(x1, y1), new TPoint(x0, y1) };

        [Fact]
        public void Build_BreaklineBoundaryHole_GetZAndSampleProfile()
        {
            // Flat ground at 100 with a levee top at 103 along y = 25, clipped to a boundary with a hole.
            var opt = new TinBuildOptions
            {
                Breaklines = { new List<TPoint> { new TPoint(5, 25, 103), new TPoint(35, 25, 103) } },
                Boundaries = { Rect(2, 2, 38, 38) },
                Holes = { Rect(22, 5, 28, 15) },
            };
            // A 5 × 5 grid at height 100, spaced 10 apart.
            var tin = TinSurface.Build(Grid(40, 40, 10, (x, y) => 100), opt);

            // The levee is forced as edges: every point on it is at 103, the slope beside it is linear.
            Assert.Equal(103, tin.GetZ(17, 25).Value, 6);
            Assert.Equal(103, tin.GetZ(31.3, 25).Value, 6);
            // Halfway between the levee (103 at y = 25) and the grid row y = 20 (100) the height
            // is 101.5.
            Assert.Equal(101.5, tin.GetZ(15, 22.5).Value, 6);
            Assert.Contains(tin.Warnings, w => w.Contains("điểm phụ"));
            Assert.Equal(100, tin.GetZ(3, 3).Value, 6);
            Assert.Null(tin.GetZ(1, 1));       // outside the boundary
            Assert.Null(tin.GetZ(25, 10));     // inside the hole
            // (20,10) lies just left of the hole, which spans x 22 to 28, so it still has a
            // height.
            Assert.Equal(100, tin.GetZ(20, 10).Value, 6);

            // A profile along x = 15 from y = −15 to y = 40, sampled every 10, with the boundary
            // and levee crossings added. Both ends lie outside the boundary (y < 2 and y > 38).
            var prof = tin.SampleProfile(new[] { new TPoint(15, -15), new TPoint(15, 40) }, 10);
            Assert.True(double.IsNaN(prof[0].Z) && double.IsNaN(prof[prof.Count - 1].Z));
            // Crossing samples are merged in station order, not appended.
            Assert.Equal(prof.Select(p => p.Y).OrderBy(y => y), prof.Select(p => p.Y));
            Assert.All(prof, p => Assert.Equal(15, p.X, 9));
            Assert.Contains(prof, p => Math.Abs(p.Y - 25) < 1e-9 && Math.Abs(p.Z - 103) < 1e-9);
            Assert.Contains(prof, p => Math.Abs(p.Y - 2) < 1e-9 && Math.Abs(p.Z - 100) < 1e-9);   // boundary crossing
            Assert.All(prof.Where(p => p.Y > 2.001 && p.Y < 37.999), p => Assert.InRange(p.Z, 100 - 1e-9, 103 + 1e-9));
            // y = −5 is the step sample −15 + 10, still short of the boundary at y = 2.
            Assert.Contains(prof, p => Math.Abs(p.Y + 5) < 1e-9 && double.IsNaN(p.Z));          // step sample before the boundary
        }

        [Fact]
        public void Build_DuplicatesNaNAndConflicts()
        {
            // Input 3 repeats input 1 exactly. Input 4 lies 0.0004 from input 0 but has a
            // different Z, and input 5 has a NaN Y.
            var pts = new List<TPoint>
            {
                new TPoint(0, 0, 1), new TPoint(10, 0, 2), new TPoint(0, 10, 3),
                new TPoint(10, 0, 2), new TPoint(0.0004, 0, 1.5), new TPoint(5, double.NaN, 1), new TPoint(10, 10, 4),
            };
            var tin = TinSurface.Build(pts);
            Assert.Equal(4, tin.VertexCount);
            // Each input maps to the vertex it became, or −1 for the dropped NaN point. The 0.0004
            // point merges into vertex 0, so the merge tolerance is at least that distance.
            Assert.Equal(new[] { 0, 1, 2, 1, 0, -1, 3 }, tin.InputToVertex);
            var c = Assert.Single(tin.Conflicts);                 // equal Z merges silently
            // The first-seen point's Z (1.0) is kept, and the later 1.5 is reported.
            Assert.Equal((0, 4, 1.0, 1.5), (c.KeptIndex, c.DroppedIndex, c.Kept.Z, c.Dropped.Z));
            Assert.Equal(1, tin.MinZ);
            Assert.Equal(4, tin.MaxZ);
            // The four remaining vertices form a square, which gives two triangles.
            Assert.Equal(2, tin.TriangleCount);

            // A point with NaN X is dropped without moving the origin: the grid keeps its triangles and heights.
            var grid = Grid(10, 10, 5, (x, y) => x + 2 * y);
            grid.Add(new TPoint(double.NaN, 5, 1));
            var withNaN = TinSurface.Build(grid);
            Assert.Equal(8, withNaN.TriangleCount);
            Assert.Equal(17, withNaN.GetZ(3, 7).Value, 9);
        }

        [Fact]
        public void Build_BreaklineWithoutZ_TakesSurfaceZ_AndMaxEdgePeelsLongSides()
        {
            // A sloped plane z = x / 10; the breakline's own Z is NaN, so it follows the plane, and beyond
            // the hull the nearest boundary edge.
            var pts = Grid(40, 40, 10, (x, y) => x / 10);
            // A far point 80 beyond the grid gets joined by long triangles unless MaxEdge removes
            // them.
            pts.Add(new TPoint(120, 20, 12));
            var opt = new TinBuildOptions { MaxEdge = 30, Breaklines = { new List<TPoint> { new TPoint(5, 5, double.NaN), new TPoint(35, 33, double.NaN), new TPoint(20, 50, double.NaN) } } };
            var tin = TinSurface.Build(pts, opt);
            // Breakline vertices take their Z from the plane: (5,5) gives 0.5 and (35,33) gives
            // 3.5. (20,50) lies above the hull's top edge y = 40 and takes that edge's z = 20/10 =
            // 2.
            Assert.Equal(new[] { 0.5, 3.5, 2 }, new[] { tin.NearestVertex(5, 5, 0.01), tin.NearestVertex(35, 33, 0.01), tin.NearestVertex(20, 50, 0.01) }.Select(i => Math.Round(tin.Vertex(i).Z, 9)));
            Assert.Null(tin.GetZ(80, 20));                        // the long triangles to the far point are peeled
            Assert.NotNull(TinSurface.Build(pts).GetZ(80, 20));
            // The surface still covers more than the grid's 1600 m², as the breakline vertex at y
            // = 50 extends it.
            Assert.True(tin.Area2d() > 1600);
        }

        [Fact]
        public void Build_Collinear_NoTriangles_ZAlongEdgeChain()
        {
            // The points are given out of order along y = 0. No triangle can form, but
            // GetZNearestEdge still interpolates along the edge chain 0–10–20.
            var tin = TinSurface.Build(new[] { new TPoint(20, 0, 20), new TPoint(0, 0, 0), new TPoint(10, 0, 10) });
            Assert.Equal(0, tin.TriangleCount);
            Assert.Null(tin.GetZ(5, 0));
            // (5,3) projects to x = 5 on the chain, giving z = 5; the offset of 3 is ignored.
            Assert.Equal(5, tin.GetZNearestEdge(5, 3, false).Value, 9);
            Assert.Equal(20, tin.GetZNearestEdge(25, 0, false).Value, 9);   // clamped to the chain's end
            Assert.Equal(25, tin.GetZNearestEdge(25, 0, true).Value, 9);    // extended
            // With a single point, every query returns that point's Z.
            Assert.Equal(7, TinSurface.Build(new[] { new TPoint(1, 1, 7) }).GetZNearestEdge(50, 50, false));
            // A one-point profile off every triangle gives one NaN sample, and an empty polyline
            // gives no samples.
            Assert.True(double.IsNaN(Assert.Single(tin.SampleProfile(new[] { new TPoint(3, 3) })).Z));
            Assert.Empty(tin.SampleProfile(new TPoint[0]));
        }

        [Fact]
        public void Levels_AndContours_OpenFromBoundary_ClosedInside()
        {
            // A pyramid with its top (z 20) at (10, 20): z = 20 - max(|x - 10|, |y - 20|).
            var tin = TinSurface.Build(Grid(40, 40, 5, (x, y) => 20 - Math.Max(Math.Abs(x - 10), Math.Abs(y - 20))));
            // Over 0..40, z ranges from −10 (30 away from the top) up to 20. An interval of 5 from
            // base 2.5 gives every 2.5 + 5k inside that range.
            var levels = tin.Levels(5, 2.5);
            Assert.Equal(new[] { -7.5, -2.5, 2.5, 7.5, 12.5, 17.5 }, levels);
            var lines = tin.Contours(levels);
            Assert.All(lines, l => Assert.All(l.Points, p => Assert.Equal(l.Level, p.Z)));
            // Each contour point satisfies the pyramid equation, so it lies on a square ring of
            // half-size 20 − level.
            Assert.All(lines, l => Assert.All(l.Points, p => Assert.Equal(20 - l.Level, Math.Max(Math.Abs(p.X - 10), Math.Abs(p.Y - 20)), 6)));

            // Level 12.5 is a ring of half-size 7.5 around (10,20), fully inside the grid, so it
            // closes.
            var inner = Assert.Single(lines, l => l.Level == 12.5);
            Assert.True(inner.Closed);
            Assert.True(TinAnalysis.InPolygon(10, 20, inner.Points));
            // Level 7.5 has half-size 12.5, so the grid edge x = 0 cuts its square, and the line
            // ends at y = 20 ± 12.5.
            var outer = Assert.Single(lines, l => l.Level == 7.5);   // reaches x = 0 at both ends
            Assert.False(outer.Closed);
            Assert.Equal(0, outer.Points[0].X, 9);
            Assert.Equal(0, outer.Points[outer.Points.Count - 1].X, 9);
            Assert.Equal(new[] { 7.5, 32.5 }, new[] { outer.Points[0].Y, outer.Points[outer.Points.Count - 1].Y }.Select(y => Math.Round(y, 9)).OrderBy(y => y));
        }

        [Fact]
        public void Levels_CommentExample_AndEmpty()
        {
            var tin = TinSurface.Build(new[] { new TPoint(0, 0, 12.3), new TPoint(10, 0, 17.8), new TPoint(0, 10, 15) });
            // Z spans 12.3 to 17.8. An interval of 2 from base 1 gives 13, 15 and 17. An interval
            // of 0 gives no levels.
            Assert.Equal(new[] { 13.0, 15, 17 }, tin.Levels(2, 1));
            Assert.Empty(tin.Levels(0));
            Assert.Empty(tin.Contours(new double[0]));
        }

        [Fact]
        public void FindOutliers_FlagsSpikeNotSlope()
        {
            var pts = Grid(40, 40, 10, (x, y) => 10 + 0.01 * x);
            int spike = pts.FindIndex(p => p.X == 20 && p.Y == 20);
            // The only deviation from a gentle 0.01 slope is the centre point, raised 1.2.
            pts[spike] = new TPoint(20, 20, pts[spike].Z + 1.2);
            var tin = TinSurface.Build(pts);
            var o = Assert.Single(tin.FindOutliers());
            // Outliers are reported by vertex index, hence the lookup through InputToVertex.
            Assert.Equal(tin.InputToVertex[spike], o.Index);
            Assert.InRange(o.Delta, 1.1, 1.3);   // against the neighbours' median, which follows the slope
            // With arguments 3 and 2, the 1.2 spike is no longer reported.
            Assert.Empty(tin.FindOutliers(3, 2));
        }

        [Fact]
        public void TinVolume_CutFillAndUncoveredArea()
        {
            var design = TinSurface.Build(Grid(10, 10, 5, (x, y) => 4));
            var existing = TinSurface.Build(Grid(10, 5, 2.5, (x, y) => 3 + 0.4 * x));   // covers half the design
            var v = TinVolume.Compute(design, existing);
            // Over 10 × 5 the ground crosses 4 at x = 2.5: fill 5·0.4·2.5²/2, cut 5·0.4·7.5²/2.
            Assert.Equal(6.25, v.Fill, 6);
            Assert.Equal(56.25, v.Cut, 6);
            // Volumes and area count only where both surfaces exist. The design's other 10 × 5
            // half is reported as UncoveredArea.
            Assert.Equal(50, v.Area, 6);
            Assert.Equal(50, v.UncoveredArea, 6);
        }

        [Theory]
        [InlineData(12, true)]
        [InlineData(8, false)]
        public void AddTaluy_SlopesAroundPlatform(double ground, bool cut)
        {
            // A 10 × 10 platform at 10 in ground at 12 (cut) or 8 (fill), slopes 1:1: four wedges
            // 10 long with a 2 × 2 section plus four quarter cones of radius and height 2.
            var design = TinSurface.Build(Grid(10, 10, 5, (x, y) => 10));
            // A 60 × 60 flat grid shifted to span −25..35, so it encloses the platform and the
            // room its slopes need.
            var existing = TinSurface.Build(Grid(60, 60, 10, (x, y) => ground).Select(p => new TPoint(p.X - 25, p.Y - 25, p.Z)).ToList());
            var r = new VolumeResult();
            TinVolume.AddTaluy(r, design, existing, 1, 1, 0.05);
            // Each wedge has a section of 2 × 2 / 2 = 2 and is 10 long, giving 4·10·2 = 80. Each
            // quarter cone is π·2²·2/3/4, giving 4·π·4·2/12 ≈ 8.4. The total is about 88.4,
            // compared to zero decimals.
            double expected = 4 * 10 * 2 + 4 * Math.PI * 4 * 2 / 12;
            Assert.Equal(expected, cut ? r.TaluyCut : r.TaluyFill, 0);
            Assert.Equal(0, cut ? r.TaluyFill : r.TaluyCut);
            // The plan area of the slopes is four 10 × 2 strips plus four quarter circles of
            // radius 2, giving 80 + 4π.
            Assert.Equal(80 + Math.PI * 4, r.TaluyArea, 0);
        }

        [Theory]
        [InlineData(2, 2, 2, 2, 0)]        // all above
        [InlineData(2, -1, -1, 8.0 / 27, 8.0 / 27)]
        [InlineData(1, 1, -2, 8.0 / 27, 8.0 / 27)]
        [InlineData(-1, 0, -2, 0, 1)]
        public void PosNeg_SplitsPrismAtZero(double a, double b, double c, double pos, double neg)
        {
            // For (2, −1, −1) on a base of area 1, the zero crossings lie 2/3 along the edges from
            // the positive corner. The positive tetrahedron is 4/9 · 2/3 = 8/27. Since the mean is
            // 0, the negative part equals it.
            TinVolume.PosNeg(1, a, b, c, out double p, out double n);
            Assert.Equal(pos, p, 9);
            Assert.Equal(neg, n, 9);
        }

        [Fact]
        public void TinAnalysis_OverlayBalanceLevelAndCutFillMap()
        {
            // Ground z = 3 + 0.4x over 10 × 10; a flat design plane.
            var ground = TinSurface.Build(Grid(10, 10, 2.5, (x, y) => 3 + 0.4 * x));
            // A plane at 4 over ground 3 + 0.4x crosses at x = 2.5. Fill is 10·0.4·2.5²/2 = 12.5
            // and cut is 10·0.4·7.5²/2 = 112.5.
            var pieces = TinAnalysis.Overlay(SurfaceRef.Plane(4, 0, 0, 0, 0), SurfaceRef.Of(ground), TinAnalysis.RegionOf(ground), 0, 0);
            var v = TinAnalysis.Volume(pieces);
            Assert.Equal(new[] { 12.5, 112.5, 100 }, new[] { v.Fill, v.Cut, v.Area }.Select(d => Math.Round(d, 6)));

            // Balance with cut = 4 × fill: fill 2x0², cut 2(10 − x0)², so x0 = 10/3 and z = 3 + 0.4·x0.
            // The boundary reaches 2 m below the ground's edge: 20 m² are uncovered.
            var z = TinAnalysis.BalanceLevel(ground, Rect(0, -2, 10, 10), 0, 0, 0, 0, 4, out var r, out var uncovered);
            Assert.Equal(3 + 0.4 * 10 / 3, z, 6);
            Assert.Equal(4 * r.Fill, r.Cut, 4);
            Assert.Equal(2 * 100.0 / 9, r.Fill, 4);
            Assert.Equal(20, uncovered, 6);

            // Design at 4.9: fill where the ground is below (x < 4.75), cut beyond, the zero line at x = 4.75.
            var map = TinAnalysis.BuildCutFillMap(TinAnalysis.Overlay(SurfaceRef.Plane(4.9, 0, 0, 0, 0), SurfaceRef.Of(ground), TinAnalysis.RegionOf(ground), 100, 200), 100, 200);
            var fill = Assert.Single(map.Fill);
            var cut = Assert.Single(map.Cut);
            Assert.Equal(47.5, Math.Abs(TinAnalysis.SignedArea(fill[0])), 4);
            Assert.Equal(52.5, Math.Abs(TinAnalysis.SignedArea(cut[0])), 4);
            Assert.All(fill[0], p => Assert.InRange(p.X, -1e-6, 4.75 + 1e-6));
            Assert.All(cut[0], p => Assert.InRange(p.X, 4.75 - 1e-6, 10 + 1e-6));
            var zero = Assert.Single(map.ZeroLines);
            Assert.All(zero, p => Assert.Equal(4.75, p.X, 6));
            Assert.Equal(new[] { 0.0, 10 }, new[] { zero.Min(p => p.Y), zero.Max(p => p.Y) });
        }

        [Fact]
        public void TriangulatePolygon_ConcaveKeepsArea()
        {
            // An L shape, clockwise and closed: 3 × 1 + 1 × 2 = 5.
            var l = new List<TPoint> { new TPoint(0, 0), new TPoint(0, 3), new TPoint(1, 3), new TPoint(1, 1), new TPoint(3, 1), new TPoint(3, 0), new TPoint(0, 0) };
            // Six distinct vertices (the repeated closing point is not counted) give n − 2 = 4
            // triangles.
            var tris = TinAnalysis.TriangulatePolygon(l);
            Assert.Equal(4, tris.Count);
            Assert.Equal(5, tris.Sum(t => Math.Abs(TinAnalysis.SignedArea(t))), 9);
            // Collinear points enclose no area, so no triangles result.
            Assert.Empty(TinAnalysis.TriangulatePolygon(new[] { new TPoint(0, 0), new TPoint(1, 1), new TPoint(2, 2) }));
        }

        [Fact]
        public void PointFile_ParseBothOrders_AndToLandXml()
        {
            // The header row is the one skipped line, and the blank line is ignored. P2 uses ';'
            // separators with a decimal comma. Row 3 is space-separated with a two-word code. The
            // unnamed last row is named 4 by its position.
            const string text = "Ten X Y Z\r\nP1,1000.5,2000.25,12.3,TN\r\n\r\nP2;1010,5;2000;13\n3 1000 2010 14 coc mep\n1010 2010 15\n";
            var rows = PointFile.Parse(text, false, out int skipped);
            Assert.Equal(1, skipped);
            Assert.Equal(new[] { "P1|1000.5|2000.25|12.3|TN", "P2|1010.5|2000|13|", "3|1000|2010|14|coc mep", "4|1010|2010|15|" },
                rows.Select(r => FormattableString.Invariant($"{r.Name}|{r.X}|{r.Y}|{r.Z}|{r.Code}")));
            // The flag reads the first coordinate as Y, so X and Y come out swapped.
            var north = PointFile.Parse(text, true, out skipped);
            Assert.Equal(rows.Select(r => (r.Y, r.X, r.Z)), north.Select(r => (r.X, r.Y, r.Z)));

            var tin = TinSurface.Build(rows.Select(r => new TPoint(r.X, r.Y, r.Z)).ToList());
            // The name holds XML-special characters and must survive attribute escaping unchanged.
            var xml = XDocument.Parse(PointFile.ToLandXml(tin, "Mặt <TN> & \"cũ\""));
            XNamespace ns = "http://www.landxml.org/schema/LandXML-1.2";
            Assert.Equal("Mặt <TN> & \"cũ\"", (string)xml.Descendants(ns + "Surface").Single().Attribute("name"));
            var p = xml.Descendants(ns + "P").ToList();
            // Point ids are 1-based, in vertex order.
            Assert.Equal(Enumerable.Range(1, 4).Select(i => i.ToString()), p.Select(e => (string)e.Attribute("id")));
            // P1's Y comes first, and every value is written with four decimals.
            Assert.Equal("2000.2500 1000.5000 12.3000", p[0].Value);   // north, east, elevation
            var f = xml.Descendants(ns + "F").Select(e => e.Value.Split(' ').Select(int.Parse).ToArray()).ToList();
            Assert.Equal(tin.TriangleCount, f.Count);
            // Each face lists its vertices' 1-based point ids in TriVertex order.
            for (int t = 0; t < f.Count; t++)
                Assert.Equal(Enumerable.Range(0, 3).Select(k => tin.TriVertex(t, k) + 1), f[t]);
        }

        [Fact]
        public void LabelPlacer_NoOverlapUntilFull_ThenFirstSpot()
        {
            // a is the anchor offset, a quarter of the text height; the first label sits at the
            // anchor plus (a, a).
            const double w = 6, h = 2, a = 0.25 * h;
            var lp = new LabelPlacer(h);
            // Forty requests at the same anchor and size force the placer through its candidate
            // spots, some with leaders.
            var placed = Enumerable.Range(0, 40).Select(_ => lp.Place(100, 50, w, h)).ToList();
            Assert.Equal((100 + a, 50 + a, false), placed[0]);
            Assert.Contains(placed, p => p.leader);
            // The first repeat of the first spot marks where free spots ran out, so free counts
            // the distinct placements.
            int free = placed.FindIndex(1, p => p == placed[0]);
            Assert.True(free > 4);
            var boxes = placed.Take(free).ToList();
            for (int i = 0; i < boxes.Count; i++)
                for (int j = i + 1; j < boxes.Count; j++)
                    Assert.False(boxes[i].x < boxes[j].x + w && boxes[j].x < boxes[i].x + w && boxes[i].y < boxes[j].y + h && boxes[j].y < boxes[i].y + h, i + " overlaps " + j);
            Assert.All(placed.Skip(free), p => Assert.Equal(placed[0], p));
            // The first label's box covers this rectangle, while a rectangle far from every label
            // is free.
            Assert.False(lp.IsFree(100, 50, 101, 51));
            Assert.True(lp.IsFree(-500, -500, -490, -490));
        }
    }
}
