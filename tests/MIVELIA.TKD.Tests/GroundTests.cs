/*
 * Drives the ground, long-profile and cross-section commands end to end. Each test feeds scripted
 * command input to Host.Run on a new drawing, then reads the RoadProject back from the active
 * database. NewRoad must come first: it opens the drawing, loads the plugin assembly, calls
 * TkdLics.UnlockForTests and lays out the alignment and its stakes. Later scripts add ground data
 * and commands on top. Drawn finds model-space entities by the role stored in their MIVELIA_TKD
 * xdata, so tests can count what each command drew.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using MIVELIA.ExcelTable;
using MIVELIA.Road;
using MIVELIA.TKD.Cad;
using MIVELIA.TKD.Core;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    /// <summary>TKDDIAHINH, TKDSODO, TKDDUONGDO, TKDTRACDOC and TKDTRACNGANG through the host stand-in,
    /// on a straight 200 m road from (0,0) to (200,0) with stakes every 20 m.</summary>
    public class GroundTests
    {
        // A ridge across the road at x = 130 (z 15), falling to z 10 at x = -10 and x = 210, in strips 35 to
        // 40 m wide: one 3DFACE and ten points.
        const string Tin = "3DFACE\n-10,-50,10\n-10,50,10\n25,50,11.25\n25,-50,11.25\n"
                         + "POINT\n60,-50,12.5\nPOINT\n60,50,12.5\nPOINT\n95,-50,13.75\nPOINT\n95,50,13.75\n"
                         + "POINT\n130,-50,15\nPOINT\n130,50,15\nPOINT\n170,-50,12.5\nPOINT\n170,50,12.5\n"
                         + "POINT\n210,-50,10\nPOINT\n210,50,10\n";
        // PVIs typed: Km0+000 at 11, Km0+100 at 14 with R 2000, Km0+200 at 11.
        const string Pvis = "TKDDUONGDO\nNhap\n0\n11\n\n100\n14\n2000\n200\n11\n0\n\n";

        /// <summary>
        /// Always the active document's database, so every helper reads the drawing NewRoad last
        /// opened.
        /// </summary>
        static Database Db => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
        /// <summary>
        /// Calls TkdService.Current on every access, so reading P after a Run sees the state that
        /// run left; tests re-read it rather than keep an older reference.
        /// </summary>
        static RoadProject P => TkdService.Current(Db);
        static string Run(string script) => Host.Run(script);

        static void NewRoad(string more = "")
        {
            Host.NewDrawing();
            Host.Load(typeof(TkdPlugin).Assembly);
            TkdLics.UnlockForTests();
            // The extra input in more goes into the same script, so callers chain ground input and
            // further commands after the alignment and its stakes exist.
            Run("PLINE\n0,0\n200,0\n\n\n\nTKDTUYEN\nL\n\n0\n0\nTKDCOC\n20\n2\n" + more);
        }

        /// <summary>Model-space entities this project drew with the role, as (layer, entity).</summary>
        static List<KeyValuePair<string, Entity>> Drawn(string role)
        {
            var res = new List<KeyValuePair<string, Entity>>();
            // An open-close transaction used only for reading; committing ends it without changes.
            using (Transaction tr = Db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    // Erased entities still appear when iterating model space, so they are skipped
                    // to count only what is drawn now.
                    if (id.IsErased) continue;
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    // The role is the third xdata value of the MIVELIA_TKD application; entities
                    // with no such xdata, or fewer than three values, are left out.
                    TypedValue[] x = e.GetXDataForApplication("MIVELIA_TKD")?.AsArray();
                    if (x != null && x.Length > 2 && (string)x[2].Value == role) res.Add(new KeyValuePair<string, Entity>(e.Layer, e));
                }
                tr.Commit();
            }
            return res;
        }

        /// <summary>
        /// Builds the alignment and generates its stakes, so the list includes manual stakes the
        /// commands added, such as a terrain stake.
        /// </summary>
        static List<Stake> Stakes(RoadProject p) => p.GenerateStakes(p.Build());

        /// <summary>
        /// A fresh name per call under TestRun.Dir keeps tests from reading each other's workbooks.
        /// </summary>
        static string TempXlsx() => Path.Combine(TestRun.Dir, "sodo-" + Guid.NewGuid().ToString("N") + ".xlsx");

        [Fact]
        public void DiaHinh_BuildsTinGroundAndTerrainStake()
        {
            NewRoad();
            // The TIN takes 4 face corners plus 10 points, which is the 14 reported.
            string o = Run(Tin + "TKDDIAHINH\nALL\n0.1\n");
            RoadProject p = P;
            Assert.Contains("TIN: 14 điểm", o);
            Assert.Equal("TIN", p.GroundSource);
            Assert.Equal(0, p.Ground.First().S, 6);
            Assert.Equal(200, p.Ground.Last().S, 6);
            Assert.Equal(15, GroundProfile.ZAt(p.Ground, 130), 6);
            // At station 50 the level interpolates between x = 25 (11.25) and x = 60 (12.5): 11.25
            // + 25/35 · 1.25 = 12.142857, the same as 10 + 60/28.
            Assert.Equal(10 + 60 / 28.0, GroundProfile.ZAt(p.Ground, 50), 6);
            // The ridge at 130 is not on the 20 m stake grid, so the TIN adds exactly one manual
            // stake there, which the generated stakes carry as a terrain stake.
            ManualStake t = Assert.Single(p.Manual, m => m.Origin == "TIN");
            Assert.Equal(130, t.Station, 3);
            Assert.Contains(Stakes(p), s => s.Kind == StakeKind.Terrain && Math.Abs(s.Station - 130) < 1e-3);
        }

        [Theory]
        [InlineData("POINT\n10,5,1\nPOINT\n20,5,1\n", "Cần ít nhất 3 điểm cao độ.")]
        [InlineData("POINT\n10,5,1\nPOINT\n20,5,2\nPOINT\n30,5,3\n", "Không dựng được lưới tam giác (điểm thẳng hàng?).")]
        [InlineData("3DFACE\n1000,1000,1\n1100,1000,1\n1100,1100,1\n1000,1100,1\n", "Tuyến nằm ngoài vùng TIN.")]
        public void DiaHinh_RefusesOrWarns(string input, string message)
        {
            NewRoad();
            // Two points are too few, three collinear points give no triangle, and a face far from
            // the 0–200 road does not cover it; each case must print its message.
            Assert.Contains(message, Run(input + "TKDDIAHINH\nALL\n0.1\n"));
        }

        [Fact]
        public void SoDo_TemplatePrefilledFromGround_ImportsBookWithNewPointAndBadRow()
        {
            NewRoad(Tin + "TKDDIAHINH\nALL\n0.1\n");
            string path = TempXlsx();
            // The template gets one header row plus one row per stake, with column 4 prefilled
            // from the TIN ground, rounded to 3 decimals.
            Run("TKDSODO\nMau\n" + path + "\n");
            RoadProject p = P;
            List<Stake> st = Stakes(p);
            List<object[]> rows = SurveyBook.ReadXlsx(path);
            Assert.Equal(st.Count + 1, rows.Count);
            for (int i = 0; i < st.Count; i++)
                Assert.Equal(Math.Round(GroundProfile.ZAt(p.Ground, st[i].Station), 3), Convert.ToDouble(rows[i + 1][3]), 3);

            var x = new XlsxPatcher(path);
            // The header is row 1 and stakes fill rows 2 to st.Count + 1, so new rows start at
            // st.Count + 2.
            int r = st.Count + 2;
            // X1 gives a station and level 20; X2 has an unreadable level, so its row r + 1 is
            // reported and dropped.
            x.SetText(null, r, 1, "X1"); x.SetText(null, r, 3, "Km0+050.00"); x.SetNumber(null, r, 4, 20);
            x.SetText(null, r + 1, 1, "X2"); x.SetText(null, r + 1, 3, "Km0+070.00"); x.SetText(null, r + 1, 4, "abc");
            // No station: 5 m on from X1, the stake before it.
            x.SetText(null, r + 2, 1, "X3"); x.SetNumber(null, r + 2, 2, 5); x.SetNumber(null, r + 2, 4, 21);
            x.Save();
            string o = Run("TKDSODO\nNhap\n" + path + "\n");

            p = P;
            Assert.Contains("Hàng " + (r + 1) + ": không đọc được cao độ – bỏ", o);
            Assert.Equal("SODO", p.GroundSource);
            // The ground keeps every stake row and gains X1 and X3, while X2 adds nothing:
            // st.Count + 2 points.
            Assert.Equal(st.Count + 2, p.Ground.Count);
            Assert.Equal(20, GroundProfile.ZAt(p.Ground, 50), 6);
            // X3 has no station, so it sits at 50 + 5 = 55 and must carry its level 21 there.
            Assert.Equal(21, GroundProfile.ZAt(p.Ground, 55), 6);
            // Importing the book replaces the TIN terrain stake: every manual stake now comes from
            // SODO.
            Assert.All(p.Manual, m => Assert.Equal("SODO", m.Origin));
            Assert.Contains(p.Manual, m => m.Name == "X1" && m.Station == 50);
        }

        [Fact]
        public void SoDo_FilledTemplateRoundTrip_AddsNoStakeTheAlignmentHas()
        {
            NewRoad();
            string path = TempXlsx();
            Run("TKDSODO\nMau\n" + path + "\n");
            List<Stake> before = Stakes(P);
            // Some stakes carry aliases, so the round trip also covers stakes whose names merge
            // several marks.
            Assert.Contains(before, s => s.Aliases.Count > 0);
            var x = new XlsxPatcher(path);
            // Row i + 2 is stake i; the levels 10, 10.1, 10.2, … differ so that each row lands on
            // its own ground point.
            for (int i = 0; i < before.Count; i++) x.SetNumber(null, i + 2, 4, 10 + 0.1 * i);
            x.Save();
            Run("TKDSODO\nNhap\n" + path + "\n");

            RoadProject p = P;
            List<Stake> after = Stakes(p);
            // A book whose rows match the stakes one to one must neither add ground points nor
            // change any stake's name or station.
            Assert.Equal(before.Count, p.Ground.Count);
            Assert.Equal(before.Select(s => s.FullName + "@" + s.Station), after.Select(s => s.FullName + "@" + s.Station));
            // Book stakes stand only where the alignment had a detail stake, nowhere else.
            Assert.All(p.Manual, m => Assert.Contains(before, s => s.Kind == StakeKind.Detail && s.Station == m.Station));
        }

        [Fact]
        public void DuongDo_TypedFollowingGroundAndClearedPvis()
        {
            NewRoad(Tin + "TKDDIAHINH\nALL\n0.1\n");
            string o = Run(Pvis);
            RoadProject p = P;
            // Typed PVIs are stored as (station, level, radius), with radius 0 at both ends.
            Assert.Equal(new[] { (0.0, 11.0, 0.0), (100, 14, 2000), (200, 11, 0) }, p.Pvis.Select(v => (v.S, v.Z, v.R)));
            Assert.Contains("Đường đỏ: 3 PVI, 1 cong đứng", o);
            // The grades +3/100 and −3/100 differ by 0.06, so T = 2000 · 0.06 / 2 = 60 and P = 60²
            // / (2 · 2000) = 0.9.
            Assert.Contains("lồi R = 2000 T = 60.00 P = 0.900", o);
            Assert.Contains("Vẽ trắc dọc: TKDTRACDOC.", o);

            // Tudong: the ground's break points raised by 0.5 m, R 3000 inside.
            Run("TKDDUONGDO\nTudong\n\n\n\n");
            // From −10 to 130 the TIN rises 1.25 per 35 m, so only the ridge breaks the ground
            // line. The ends are 10 + 10/35 · 1.25 + 0.5 = 10.857 at 0 and 12.5 − 30/40 · 2.5 +
            // 0.5 = 11.125 at 200. Stations are rounded because they come from computed ground
            // points.
            Assert.Equal(new[] { (0.0, 10.857, 0.0), (130, 15.5, 3000), (200, 11.125, 0) }, P.Pvis.Select(v => (Math.Round(v.S, 6), v.Z, v.R)));
            Assert.Contains("Đường đỏ: chưa có", Run("TKDDUONGDO\nXoa\n"));
            Assert.Empty(P.Pvis);
        }

        [Fact]
        public void TracDoc_DrawsSheetsAndStoresFrames()
        {
            NewRoad(Tin + "TKDDIAHINH\nALL\n0.1\n" + Pvis);
            // Empty answers take the defaults; 0,-100 places the sheet below the road.
            string o = Run("TKDTRACDOC\n\n\n\n\n0,-100\n");
            RoadProject p = P;
            Assert.Contains("1 tờ", o);
            Assert.True(p.Profile.Drawn);
            ProfileFrame f = Assert.Single(p.ProfileFrames);
            Assert.Equal((0.0, 200.0), (f.S0, f.S1));
            List<string> layers = Drawn("TRACDOC").Select(kv => kv.Key).ToList();
            // Each sheet must have exactly one natural-ground and one design line, while the frame
            // and PVI layers may hold several entities.
            Assert.Single(layers, l => l == RoadProfileLayout.LayerGround);
            Assert.Single(layers, l => l == RoadProfileLayout.LayerDesign);
            Assert.Contains(RoadProfileLayout.LayerFrame, layers);
            Assert.Contains(RoadProfileLayout.LayerPvi, layers);
            Assert.Contains("PLINETDTN", Run("LIST\n"));
        }

        [Fact]
        public void TracDoc_RunTwiceLeavesOneSetOfSheets()
        {
            NewRoad(Tin + "TKDDIAHINH\nALL\n0.1\n");
            Run("TKDTRACDOC\n\n\n\n\n0,-100\n");
            int n = Drawn("TRACDOC").Count;
            // The second run leaves the insertion point empty. The entity and frame counts stay
            // the same, so the earlier sheet is replaced rather than duplicated.
            string o = Run("TKDTRACDOC\n\n\n\n\n\n");
            Assert.Contains("1 tờ", o);
            Assert.Equal(n, Drawn("TRACDOC").Count);
            Assert.Single(P.ProfileFrames);
        }

        [Fact]
        public void DuongDo_ChonMapsDrawnPointsBackToStationAndLevel()
        {
            NewRoad(Tin + "TKDDIAHINH\nALL\n0.1\nTKDTRACDOC\n\n\n\n\n0,-100\n");
            // Trace the drawn natural profile: its vertices were drawn at the ground's stations and levels.
            var ground = (Polyline)Drawn("TRACDOC").Single(kv => kv.Key == RoadProfileLayout.LayerGround).Value;
            // Invariant formatting keeps the decimal point a dot, since a comma separates X and Y
            // in a typed point.
            string pl = string.Concat(Enumerable.Range(0, ground.NumberOfVertices)
                .Select(i => ground.GetPoint2dAt(i)).Select(q => FormattableString.Invariant($"{q.X},{q.Y}\n")));
            // The polyline just drawn is picked with L, and 500 is the radius answered.
            Run("PLINE\n" + pl + "\n\n\nTKDDUONGDO\nChon\nL\n500\n");
            RoadProject p = P;
            // Reading the drawn vertices back through the sheet must give the ground's stations
            // and levels to 3 decimals.
            Assert.Equal(p.Ground.Select(g => (Math.Round(g.S, 3), Math.Round(g.Z, 3))), p.Pvis.Select(v => (v.S, v.Z)));
            // The typed radius goes to the inner PVI at index 1.
            Assert.Equal(500, p.Pvis[1].R);
            Assert.Contains(Drawn("TRACDOC"), kv => kv.Key == RoadProfileLayout.LayerDesign);
        }

        [Fact]
        public void TracNgang_TemplateSamplesAndDrawsCrossSections()
        {
            NewRoad(Tin + "TKDDIAHINH\nALL\n0.1\n" + Pvis);
            // The typed crossfall 2 is stored as 0.02, beside half width 4.
            Run("TKDTRACNGANG\nMau\n4\n2\n1\n4\n1.5\n1\n0.4\n0.4\n0.5\n");
            // Laymau samples every stake from offset −20 to 20; Ve then draws the sections.
            string o = Run("TKDTRACNGANG\nLaymau\nALL\n20\n20\nTKDTRACNGANG\nVe\n200\n300,0\n");
            RoadProject p = P;
            int n = Stakes(p).Count;
            Assert.Equal((4.0, 0.02), (p.Template.HalfWidth, p.Template.Crossfall));
            Assert.Equal(n, p.CrossGround.Count);
            Assert.Equal(new[] { -20.0, 20.0 }, new[] { p.CrossGround[0].Off.First(), p.CrossGround[0].Off.Last() });
            Assert.True(p.Cross.Drawn);
            Assert.Contains("mặt cắt tự nhiên tại " + n + " cọc", o);
            Assert.Contains(n + " mặt cắt (" + n + " có thiết kế). Khối lượng (TB mặt cắt)", o);
            List<string> layers = Drawn("TRACNGANG").Select(kv => kv.Key).ToList();
            // One natural-ground entity per section, n in all, on the ground layer.
            Assert.Equal(n, layers.Count(l => l == CrossLayout.LayerGround));
            Assert.Contains(CrossLayout.DesignLayer("MAT", true), layers);
            Assert.Contains(CrossLayout.LayerArea, layers);
        }
    }
}
