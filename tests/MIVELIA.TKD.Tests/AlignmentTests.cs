/*
 * Drives the alignment commands end to end. Each test opens a new drawing, loads the plugin and
 * draws the polyline, then feeds scripted answers through Host.Run. It reads back two things: the
 * projects saved in the drawing, via RoadStore.LoadAll, and the model-space entities. Each entity
 * is tied to a project and role by its MIVELIA_TKD xdata. Every helper opens its own transaction
 * on the active document's database, so helpers only work after NewDrawing, and a later
 * Host.NewDrawing switches them to the new drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AcadHost;
using Autodesk.AutoCAD.DatabaseServices;
using MIVELIA.Road;
using MIVELIA.TKD.Cad;
using MIVELIA.TKD.Core;
using Xunit;

namespace MIVELIA.TKD.Tests
{
    /// <summary>TKDTUYEN, TKDDINH, TKDCOC, TKDYEUTO, TKDGIAOCAT, TKDXUAT and TKDNHAPXML through the host
    /// stand-in, on a polyline (0,0) (200,0) (300,150) (500,150): two interior vertices Đ1 and Đ2.</summary>
    public class AlignmentTests
    {
        /// <summary>
        /// Each line answers one prompt: the four vertices, then the trailing blank lines end
        /// PLINE, so the drawing holds one open polyline with vertices 0 to 3.
        /// </summary>
        const string Pline = "PLINE\n0,0\n200,0\n300,150\n500,150\n\n\n\n";

        /// <summary>
        /// Reads the active document on every access, so after Host.NewDrawing the helpers look at
        /// the new drawing, not the earlier one.
        /// </summary>
        static Database Db => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;

        /// <summary>A fresh drawing with the polyline; returns its handle.</summary>
        static string NewDrawing()
        {
            // The order matters: the drawing must exist before the plugin is loaded and unlocked,
            // and the polyline is drawn last because the handle is taken from the last entity in
            // model space.
            Host.NewDrawing();
            Host.Load(typeof(TkdPlugin).Assembly);
            TkdLics.UnlockForTests();
            Host.Run(Pline);
            return Ents().Last().Value.Handle.ToString();
        }

        /// <summary>
        /// With the default answers the start station becomes 100, and both interior vertices get R
        /// 50 and L1 10, as the first test asserts.
        /// </summary>
        static string Tuyen(string h, string answers = "Km0+100\n50\n10\n") => Host.Run("TKDTUYEN\n" + h + "\n" + answers);

        /// <summary>
        /// Single() on this list in the tests also asserts that exactly one project is stored.
        /// </summary>
        static List<RoadProject> Projects()
        {
            using (Transaction tr = Db.TransactionManager.StartOpenCloseTransaction())
            {
                var all = RoadStore.LoadAll(tr, Db);
                tr.Commit();
                return all;
            }
        }

        /// <summary>Model-space entities as (xdata strings "id role" or "", entity).</summary>
        static List<KeyValuePair<string, Entity>> Ents()
        {
            // Entities without MIVELIA_TKD xdata get the key "", which lets
            // Erase_RemovesOnlyItsOwnProjectAndRole count untagged entities.
            var res = new List<KeyValuePair<string, Entity>>();
            using (Transaction tr = Db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(Db), OpenMode.ForRead);
                foreach (ObjectId id in ms)
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    TypedValue[] x = e.GetXDataForApplication("MIVELIA_TKD")?.AsArray();
                    // Element 0 of the xdata array is the registered application name, so elements
                    // 1 and 2 hold the project id and the role.
                    res.Add(new KeyValuePair<string, Entity>(x == null ? "" : x[1].Value + " " + x[2].Value, e));
                }
                tr.Commit();
            }
            return res;
        }

        /// <summary>
        /// The match is on the whole "id role" key, so a project's alignment and stake entities
        /// stay apart, and two projects never mix.
        /// </summary>
        static List<Entity> Drawn(RoadProject p, string role) =>
            Ents().Where(kv => kv.Key == p.Id + " " + role).Select(kv => kv.Value).ToList();

        /// <summary>
        /// Keeps only DBText labels, in model-space order; lines and polylines are dropped.
        /// </summary>
        static List<string> Texts(List<Entity> es) => es.OfType<DBText>().Select(t => t.TextString).ToList();

        [Fact]
        public void Tuyen_CreatesProjectDrawsAlignmentAndPrintsCurveTable()
        {
            string h = NewDrawing();
            string o = Tuyen(h);
            RoadProject p = Projects().Single();
            Assert.Equal(h, p.SourceHandle);
            Assert.Equal("Tuyến 1", p.Name);
            Assert.Equal(100, p.StartStation);
            // Four vertices: the two ends carry no curve, so R and L1 are 0 there, and the
            // interior vertices take the answered 50 and 10.
            Assert.Equal(new[] { 0, 50, 50, 0.0 }, p.Vertices.Select(v => v.R));
            Assert.Equal(new[] { 0, 10, 10, 0.0 }, p.Vertices.Select(v => v.L1));
            List<Entity> al = Drawn(p, RoadDraw.RoleAlignment);
            Assert.All(al, e => Assert.Equal("TKD_TUYEN", e.Layer));
            // Labels are written only for the interior vertices, so a four-vertex polyline gives
            // exactly Đ1 and Đ2.
            Assert.Equal(new[] { "Đ1", "Đ2" }, Texts(al));
            // three straights drawn as lines; two curves each as entry spiral, arc and exit spiral
            Assert.Equal(3, al.OfType<Line>().Count());
            Assert.Equal(6, al.OfType<Polyline>().Count());
            Assert.Contains("Đã tạo Tuyến 1", o);
            Assert.Contains("Đ1 trái", o);
            Assert.Contains("Đ2 phải", o);
            Assert.Contains("TKD_TUYEN", Host.Run("LIST"));
            // A newly created project also becomes the drawing's current project.
            Assert.Equal(p.Id, TkdService.Current(Db).Id);
        }

        [Fact]
        public void Dinh_ChangesOnlyThePickedVertexAndRedraws()
        {
            string h = NewDrawing();
            Tuyen(h);
            string before = string.Join(",", Drawn(Projects()[0], RoadDraw.RoleAlignment).Select(e => e.Handle));
            // The pick (290,140) is nearest the vertex (300,150), which is Đ2; the answers then
            // set R 80, L1 20 and L2 30 on that vertex alone.
            string o = Host.Run("TKDDINH\n290,140\n80\n20\n30\n");
            RoadProject p = Projects().Single();
            Assert.Contains("Đỉnh Đ2", o);
            RoadVertex v1 = p.Vertices[1], v2 = p.Vertices[2];
            // Đ1 keeps the values from TKDTUYEN, its unset L2 stays -1, and Custom stays false.
            Assert.Equal(new[] { 50, 10, -1.0 }, new[] { v1.R, v1.L1, v1.L2 });
            Assert.False(v1.Custom);
            Assert.Equal(new[] { 80, 20, 30.0 }, new[] { v2.R, v2.L1, v2.L2 });
            Assert.True(v2.Custom);
            List<Entity> al = Drawn(p, RoadDraw.RoleAlignment);
            // No old handle survives, so the redraw replaced every alignment entity, not only Đ2's
            // pieces.
            Assert.DoesNotContain(al, e => before.Split(',').Contains(e.Handle.ToString()));
            Assert.Equal(new[] { "Đ1", "Đ2" }, Texts(al));
        }

        [Fact]
        public void Coc_GeneratesAndDrawsStakes_YeuToListsThem()
        {
            string h = NewDrawing();
            Tuyen(h, "\n50\n10\n");
            string o = Host.Run("TKDCOC\n20\n2\n");
            RoadProject p = Projects().Single();
            Assert.True(p.StakesDrawn);
            Assert.Equal(20, p.Stakes.StraightSpacing);
            // The expected stakes are regenerated from the stored project, so the count, names and
            // summary are checked against the same generator the command used.
            List<Stake> st = p.GenerateStakes(p.Build());
            Assert.Contains(p.Name + ": " + st.Count + " cọc (" + TkdService.Summary(st) + ")", o);
            Assert.Contains(st, s => s.Kind == StakeKind.H);
            Assert.Contains(st, s => s.Kind == StakeKind.TD);
            List<Entity> cc = Drawn(p, RoadDraw.RoleStakes);
            Assert.All(cc, e => Assert.Equal("TKD_COC", e.Layer));
            // One tick line and one name text per stake, in the same order as the generated list.
            Assert.Equal(st.Count, cc.OfType<Line>().Count());
            Assert.Equal(st.Select(s => s.Name), Texts(cc));
            // each tick is 2 × text height long, square to the centreline at the stake
            Line tick = cc.OfType<Line>().First();
            Assert.Equal(0, tick.StartPoint.X, 6);
            // The first stake is at the polyline start (0,0), where the centreline runs along +X,
            // so a square tick is vertical from y −2 to y 2.
            Assert.Equal(new[] { -2, 2.0 }, new[] { tick.StartPoint.Y, tick.EndPoint.Y });

            string y = Host.Run("TKDYEUTO");
            Assert.Contains("Đ1 trái", y);
            Assert.Contains("Cọc (" + st.Count + "):", y);
            Assert.Contains(RoadReport.StakeLine(st.Last()), y);
        }

        [Fact]
        public void GiaoCat_AddsCrossingStakesWhereTheCentrelineCrossesTheLayer()
        {
            string h = NewDrawing();
            // Zero R and L make both corners plain angles, and Enter keeps the default start
            // station. A crossing at x 110 on the first leg then lies at station 110.
            Tuyen(h, "\n0\n0\n");
            // KENH becomes the current layer before the two lines are drawn. The line at x 110
            // crosses the first leg. The line at x 450 crosses the last leg at about 200 + 180.28
            // + 150 = 530.28.
            Host.Run("LAYER\nKENH\nLINE\n110,-20\n110,20\n\nLINE\n450,100\n450,200\n\n");
            string kenh = Ents().Last().Value.Handle.ToString();
            // Only the second line is picked, yet both crossings are found, so the pick selects
            // the layer; K is the prefix answer.
            string o = Host.Run("TKDGIAOCAT\n" + kenh + "\nK\n");
            Assert.Contains("Cọc giao cắt: KENH 2", o);
            RoadProject p = Projects().Single();
            List<ManualStake> m = p.Manual.Where(x => x.Origin == "GIAOCAT").ToList();
            Assert.Equal(2, m.Count);
            Assert.All(m, x => Assert.Equal("KENH", x.Layer));
            Assert.All(m, x => Assert.Equal("K", x.Prefix));
            Assert.Equal(110, m[0].Station, 3);
            Assert.Contains(p.GenerateStakes(p.Build()), s => s.Kind == StakeKind.Crossing && Math.Abs(s.Station - 110) < 1e-3);
        }

        [Theory]
        [InlineData("LandXML", "a.xml\nKhong", "a.xml", "<Alignment ")]
        [InlineData("Excel", "a.xlsx", "a.xlsx", "PK")]
        [InlineData("CSV", "a.csv", "a_SoCoc.csv", "Km0+100.00")]
        public void Xuat_WritesTheChosenFormat(string fmt, string answers, string written, string content)
        {
            // A fresh folder per run keeps the cases from reading each other's files.
            string dir = Path.Combine(TestRun.Dir, "tkd-xuat-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string h = NewDrawing();
            Tuyen(h);
            Host.Run("TKDCOC\n20\n2\n");
            // For LandXML the file name is followed by a further answer, Khong. The CSV case
            // writes a_SoCoc.csv, derived from the given base name.
            string o = Host.Run("TKDXUAT\n" + fmt + "\n" + Path.Combine(dir, answers) + "\n");
            Assert.Contains("Đã ghi", o);
            // An .xlsx file is a zip package, so its raw text starts with PK; the CSV holds the
            // first stake's station Km0+100.00.
            Assert.Contains(content, File.ReadAllText(Path.Combine(dir, written)));
        }

        [Fact]
        public void NhapXml_ImportsAnExportedAlignmentAsNewCurrentProject()
        {
            string xml = Path.Combine(TestRun.Dir, "tkd-nhap-" + Guid.NewGuid().ToString("N") + ".xml");
            string h = NewDrawing();
            Tuyen(h);
            Host.Run("TKDXUAT\nLandXML\n" + xml + "\nKhong\n");
            RoadProject src = Projects().Single();

            // The import runs in a new, empty drawing, so it cannot reuse the exported project or
            // its polyline.
            Host.NewDrawing();
            string o = Host.Run("TKDNHAPXML\n" + xml + "\n");
            RoadProject p = Projects().Single();
            Assert.Equal(p.Id, TkdService.Current(Db).Id);
            Assert.Equal(100, p.StartStation, 6);
            Assert.Equal(src.Vertices.Select(v => v.R), p.Vertices.Select(v => v.R));
            // The import draws its own four-vertex polyline on TKD_SUON and links it to the
            // project through SourceHandle.
            Entity pl = Ents().Single(kv => kv.Value.Handle.ToString() == p.SourceHandle).Value;
            Assert.Equal("TKD_SUON", pl.Layer);
            Assert.Equal(4, ((Polyline)pl).NumberOfVertices);
            Assert.Equal(new[] { "Đ1", "Đ2" }, Texts(Drawn(p, RoadDraw.RoleAlignment)));
            Assert.Contains("Đ2 phải", o);
            Assert.Contains("TKD_SUON", Host.Run("LIST"));
        }

        // ---- rules ----

        [Fact]
        public void Tuyen_RerunOnTheSamePolylineUpdatesTheSameProject()
        {
            string h = NewDrawing();
            Tuyen(h);
            string id = Projects().Single().Id;
            Host.Run("LINE\n0,50\n500,50\n\n");          // a newer entity, so the pick is by handle
            // Enter for the start station, then R 80 and L 0.
            string o = Tuyen(h, "\n80\n0\n");
            RoadProject p = Projects().Single();
            Assert.Equal(id, p.Id);
            Assert.Equal(100, p.StartStation);               // Enter kept the stored start station
            Assert.Equal(80, p.Vertices[1].R);
            Assert.Contains("Đã cập nhật Tuyến 1", o);
            // the earlier drawing was replaced, not stacked
            List<Entity> al = Drawn(p, RoadDraw.RoleAlignment);
            Assert.Equal(new[] { "Đ1", "Đ2" }, Texts(al));
            // Three lines for the straights and one polyline per curve. With zero spiral length
            // each curve is drawn without its two spirals.
            Assert.Equal(new[] { 3, 2 }, new[] { al.OfType<Line>().Count(), al.OfType<Polyline>().Count() });
        }

        [Fact]
        public void Erase_RemovesOnlyItsOwnProjectAndRole()
        {
            string h1 = NewDrawing();
            Tuyen(h1);
            // One script runs TKDCOC for the first project and then draws a second polyline at y
            // 300.
            Host.Run("TKDCOC\n20\n2\nPLINE\n0,300\n400,300\n\n\n\n");
            string h2 = Ents().Last().Value.Handle.ToString();
            Tuyen(h2, "\n0\n0\n");
            RoadProject p1 = Projects().Single(p => p.SourceHandle == h1), p2 = Projects().Single(p => p.SourceHandle == h2);
            int coc1 = Drawn(p1, RoadDraw.RoleStakes).Count, tuyen2 = Drawn(p2, RoadDraw.RoleAlignment).Count;
            Assert.True(coc1 > 0 && tuyen2 > 0);
            // A full transaction is used because Erase writes to the drawing.
            using (Transaction tr = Db.TransactionManager.StartTransaction())
            {
                RoadDraw.Erase(tr, Db, p1.Id, RoadDraw.RoleAlignment);
                tr.Commit();
            }
            Assert.Empty(Drawn(p1, RoadDraw.RoleAlignment));
            Assert.Equal(coc1, Drawn(p1, RoadDraw.RoleStakes).Count);
            Assert.Equal(tuyen2, Drawn(p2, RoadDraw.RoleAlignment).Count);
            // Only the two source polylines carry no xdata; every other entity belongs to a
            // project.
            Assert.Equal(2, Ents().Count(kv => kv.Key == ""));  // the two polylines are all that is untagged
        }

        [Theory]
        [InlineData("TKDTUYEN\n{h}\nabc\n", "Lý trình không hợp lệ")]
        [InlineData("TKDTUYEN\n{h}\nKm0+300\n80\n*Cancel*\n", "Lct mặc định")]
        [InlineData("TKDDINH\n290,140\n80\n20\n", "Lct ra")]
        [InlineData("TKDCOC\n50\n", "Khoảng cách tối thiểu")]
        public void CancelledOrRefusedInput_LeavesTheProjectUnchanged(string script, string lastPrompt)
        {
            string h = NewDrawing();
            Tuyen(h);
            // The JSON snapshot catches any change to the stored project, and the entity count
            // catches anything drawn or erased.
            string json = Projects().Single().ToJson();
            int drawn = Ents().Count;
            string o = Host.Run(script.Replace("{h}", h));
            Assert.Contains(lastPrompt, o);
            Assert.Equal(json, Projects().Single().ToJson());
            Assert.Equal(drawn, Ents().Count);
        }
    }
}
