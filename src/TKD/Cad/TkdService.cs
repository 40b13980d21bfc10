/*
 * Connects AutoCAD drawing entities to the road-design core. It reads a source line or polyline
 * into 2D vertices, stores them in a RoadProject, rebuilds the horizontal alignment and redraws
 * the alignment, stakes, profile and cross-section drawings. Most public methods open their own
 * transaction, change the project, call RebuildCore or a drawing step, then RoadStore.Save and
 * Commit. Shared state lives in the RoadProject. The Drawn flags and insert points on Profile and
 * Cross tell RebuildCore which drawings to regenerate, and ProfileFrames lets picked drawing
 * points be turned back into PVIs. Manual stakes carry origin tags (TIN, SODO, GIAOCAT), so each
 * import replaces only its own group.
 */
using Autodesk.AutoCAD.DatabaseServices;
using MIVELIA.Road;
using MIVELIA.Tin;
using MIVELIA.TKD.Core;
using DbCurve = Autodesk.AutoCAD.DatabaseServices.Curve;
using DbLine = Autodesk.AutoCAD.DatabaseServices.Line;
using DbPolyline2d = Autodesk.AutoCAD.DatabaseServices.Polyline2d;
using DbPolyline3d = Autodesk.AutoCAD.DatabaseServices.Polyline3d;
using DbPolylineObj = Autodesk.AutoCAD.DatabaseServices.Polyline;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.TKD.Cad
{
    // Bộ não nối bản vẽ AutoCAD với lõi xử lý. Trong file này KHÔNG import Autodesk.AutoCAD.Geometry:
    // tab engine (cùng DLL) có cả AutoCAD.Geometry.Point2d lẫn MIVELIA.Road.Point2d, để Point2d đóng vai trò
    // kiểu nguyên thủy sẽ chỉ khoá bộ gọi vào namespace Road của mình.
    public static class TkdService
    {
        /// <summary>
        /// Role tags passed to RoadDraw.Erase and IrWriter.Write, so the profile and cross-section
        /// entities of one project can be erased by role before a redraw.
        /// </summary>
        public const string RoleProfile = "TRACDOC";
        public const string RoleCross = "TRACNGANG";

        // Đổi mọi loại đường về đỉnh 2D (LINE/PLINE/PLINE2D/PLINE3D); đường kín thì lặp lại đỉnh đầu ở cuối.
        public static List<V2> SourceVertices(Transaction tr, ObjectId id)
        {
            var pts = new List<V2>();
            var e = tr.GetObject(id, OpenMode.ForRead);
            // A Polyline is read through GetPoint2dAt, while Polyline2d and Polyline3d walk their
            // vertex ObjectIds and keep only X and Y. Any other entity type yields an empty list.
            if (e is DbPolylineObj pl)
                for (int i = 0; i < pl.NumberOfVertices; i++) { var p = pl.GetPoint2dAt(i); pts.Add(new V2(p.X, p.Y)); }
            else if (e is DbPolyline2d p2)
                foreach (ObjectId vid in p2) { var p = ((Vertex2d)tr.GetObject(vid, OpenMode.ForRead)).Position; pts.Add(new V2(p.X, p.Y)); }
            else if (e is DbPolyline3d p3)
                foreach (ObjectId vid in p3) { var p = ((PolylineVertex3d)tr.GetObject(vid, OpenMode.ForRead)).Position; pts.Add(new V2(p.X, p.Y)); }
            else if (e is DbLine ln) { pts.Add(new V2(ln.StartPoint.X, ln.StartPoint.Y)); pts.Add(new V2(ln.EndPoint.X, ln.EndPoint.Y)); }
            // The closing point is added only when there are more than two points, so a closed
            // 4-vertex polyline yields 5 points with the last equal to the first.
            if (e is DbCurve c && c.Closed && pts.Count > 2) pts.Add(pts[0]);
            return pts;
        }

        /// <summary>
        /// Looks up a stored project by the source entity's handle and creates one only if none
        /// exists. A null argument keeps the stored value, and negative R or L is clamped, so -50
        /// becomes 0. Vertices are always reread from the source before rebuilding.
        /// </summary>
        public static RoadProject CreateOrUpdate(Database db, ObjectId sourceId,
            double? defaultR, double? defaultL, double? startStation, out HorizontalResult result)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var src = (Entity)tr.GetObject(sourceId, OpenMode.ForRead);
                var p = RoadStore.FindBySource(tr, db, src.Handle);
                if (p == null)
                {
                    p = new RoadProject { SourceHandle = src.Handle.ToString() };
                    // The number comes from the count of stored projects plus one, so with two
                    // projects saved the new one is named "Tuyến 3".
                    p.Name = "Tuyến " + (RoadStore.LoadAll(tr, db).Count + 1);
                }
                if (defaultR.HasValue) p.DefaultR = Math.Max(0, defaultR.Value);
                if (defaultL.HasValue) p.DefaultL = Math.Max(0, defaultL.Value);
                if (startStation.HasValue) p.StartStation = startStation.Value;
                p.SetVertices(SourceVertices(tr, sourceId), 0.01);
                // Runs after both the default updates and SetVertices, so it works on the freshly
                // read vertices with the new defaults.
                p.ApplyDefaults();
                result = RebuildCore(tr, db, p);
                tr.Commit();
                return p;
            }
        }

        // Đọc tuyến hiện hành của bản vẽ.
        public static RoadProject Current(Database db)
        {
            // A read-only lookup, so a lighter open-close transaction is enough.
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var cur = RoadStore.Current(tr, db);
                tr.Commit();
                return cur;
            }
        }

        public static HorizontalResult Rebuild(Database db, RoadProject p, bool rereadSource = true)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // If the source entity is erased or its handle cannot be resolved, the stored
                // vertices are kept with no error.
                if (rereadSource && TryGetSource(db, p, out var srcId)) p.SetVertices(SourceVertices(tr, srcId), 0.01);
                var r = RebuildCore(tr, db, p);
                tr.Commit();
                return r;
            }
        }

        // Dựng lại tuyến + ghi đè mọi bản vẽ trắc dọc/trắc ngang đã vẽ (layout thay đổi thì bản cũ sai
        // hình, ghi đè là đúng).
        static HorizontalResult RebuildCore(Transaction tr, Database db, RoadProject p)
        {
            // The order matters: Build first, stakes regenerated from its result, the profile and
            // cross sections redrawn at their stored insert points, and Save last so updated
            // frames and flags are persisted.
            var r = p.Build();
            RoadDraw.DrawAlignment(tr, db, p, r);
            if (p.StakesDrawn) RoadDraw.DrawStakes(tr, db, p, p.GenerateStakes(r));
            if (p.Profile != null && p.Profile.Drawn) ProfileCore(tr, db, p, r, new V2(p.Profile.InsertX, p.Profile.InsertY));
            if (p.Cross != null && p.Cross.Drawn) CrossCore(tr, db, p, r, new V2(p.Cross.InsertX, p.Cross.InsertY));
            RoadStore.Save(tr, db, p, true);
            return r;
        }

        // ---- Trắc dọc ----
        static List<ProfileSheet> ProfileCore(Transaction tr, Database db, RoadProject p, HorizontalResult r, V2 insert)
        {
            // Old profile entities are erased first, so repeated draws do not stack copies.
            RoadDraw.Erase(tr, db, p.Id, RoleProfile);
            var sheets = RoadProfileLayout.Build(p.ProfileInput(r), p.Profile);
            // Rebuilt with one frame per sheet. PvisFromDrawing maps picked points through these
            // frames, so they must match what was drawn.
            p.ProfileFrames = new List<ProfileFrame>();
            foreach (var sh in sheets)
            {
                IrWriter.Write(tr, db, sh.Drawing, insert, p.Id, RoleProfile);
                p.ProfileFrames.Add(sh.Frame(insert));
            }
            // With zero sheets the flag becomes false, and RebuildCore stops redrawing the
            // profile.
            p.Profile.Drawn = sheets.Count > 0;
            p.Profile.InsertX = insert.X;
            p.Profile.InsertY = insert.Y;
            return sheets;
        }

        /// <summary>
        /// Unlike RebuildCore, this takes a new insert point and draws regardless of the Drawn
        /// flag. p.Profile must be non-null because ProfileCore dereferences it.
        /// </summary>
        public static List<ProfileSheet> DrawProfile(Database db, RoadProject p, V2 insert)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var r = p.Build();
                var s = ProfileCore(tr, db, p, r, insert);
                RoadStore.Save(tr, db, p, true);
                tr.Commit();
                return s;
            }
        }

        // Đổi PVI rồi dựng lại tuyến cùng các bản vẽ đã vẽ.
        public static VerticalResult SetPvis(Database db, RoadProject p, List<RoadPvi> pvis)
        {
            // A null list becomes empty, so the rebuild runs with no PVIs.
            p.Pvis = pvis ?? new List<RoadPvi>();
            Rebuild(db, p, false);          // dùng nguồn đang lưu, không đọc lại đường thiết kế
            // Computed after the rebuild has been committed, from the new PVIs.
            return p.BuildVertical();
        }

        // PVI lấy từ các điểm trên bản vẽ trắc dọc: đổi toạ độ bản vẽ về (lý trình, cao độ) theo khung
        // chứa điểm. Điểm không nằm trong khung nào bị bỏ qua và ghi cảnh báo. Đỉnh giữa nhận bán kính r,
        // hai đỉnh đầu/cuối giữ bán kính 0.
        public static List<RoadPvi> PvisFromDrawing(RoadProject p, IList<V2> pts, double r, List<string> warnings)
        {
            var list = new List<RoadPvi>();
            foreach (var q in pts)
            {
                // When frames overlap, the first frame containing the point wins. A null
                // ProfileFrames counts as no frames, so every point is dropped with a warning.
                var fr = (p.ProfileFrames ?? new List<ProfileFrame>()).FirstOrDefault(f => f.Contains(q));
                if (fr == null)
                {
                    warnings?.Add("Bỏ đỉnh ngoài khung trắc dọc: " + q);
                    continue;
                }
                // Station and elevation are rounded to 3 decimals, and every PVI starts with
                // radius 0.
                list.Add(new RoadPvi(Math.Round(fr.StationAt(q.X), 3), Math.Round(fr.ZAt(q.Y), 3), 0));
            }
            list = list.OrderBy(v => v.S).ToList();
            // Sorting by station happens first, so the radius goes to interior points by station
            // order. With 4 points, indexes 1 and 2 get r, and with 2 or fewer points none do.
            for (int k = 1; k + 1 < list.Count; k++) list[k].R = r;
            return list;
        }

        // ---- Trắc ngang ----
        static List<CrossSectionResult> CrossCore(Transaction tr, Database db, RoadProject p, HorizontalResult r, V2 insert)
        {
            RoadDraw.Erase(tr, db, p.Id, RoleCross);
            // Built from the regenerated stakes and the current vertical result, so cross sections
            // follow both alignment and PVI changes.
            var cs = CrossSections.FromProject(p, p.GenerateStakes(r), p.BuildVertical());
            var dr = CrossLayout.Build(cs, p.Cross);
            IrWriter.Write(tr, db, dr, insert, p.Id, RoleCross);
            p.Cross.Drawn = cs.Count > 0;
            p.Cross.InsertX = insert.X;
            p.Cross.InsertY = insert.Y;
            return cs;
        }

        // Lấy mặt cắt nền tự nhiên từ TIN tại mọi cọc (bỏ cọc có dưới 2 điểm) và lưu vào tuyến.
        public static int SampleCross(Database db, RoadProject p, TinSurface tin)
        {
            // Builds the alignment without drawing it. p.Cross must be non-null because its Left
            // and Right widths are read. CrossGround is replaced even when nothing is kept, and
            // the project is only saved, not redrawn.
            var hr = p.Build();
            var grounds = new List<CrossGround>();
            foreach (var s in p.GenerateStakes(hr))
            {
                var g = CrossSections.SampleGround(hr.Path, p.StartStation, tin, s.Station, p.Cross.Left, p.Cross.Right);
                if (g.Count >= 2) grounds.Add(CrossGround.From(s.Station, s.Name, g));
            }
            p.CrossGround = grounds;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                RoadStore.Save(tr, db, p, true);
                tr.Commit();
            }
            return grounds.Count;
        }

        public static List<CrossSectionResult> DrawCross(Database db, RoadProject p, V2 insert, out TkdDrawing drawing)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var r = p.Build();
                var cs = CrossCore(tr, db, p, r, insert);
                // The returned drawing is built again from the same results and p.Cross settings,
                // for the caller's own use.
                drawing = CrossLayout.Build(cs, p.Cross);
                RoadStore.Save(tr, db, p, true);
                tr.Commit();
                return cs;
            }
        }

        // Một mô hình đường duy nhất xuất cho mọi định dạng.
        public static LandXmlRoad ExchangeData(RoadProject p, out List<ProfileRow> rows)
        {
            // Uses no transaction, so nothing is drawn or saved.
            var hr = p.Build();
            var gen = p.GenerateStakes(hr);
            var v = p.BuildVertical();
            rows = RoadExport.Rows(gen, p.Ground, v);
            return new LandXmlRoad
            {
                Name = p.Name, Horizontal = hr, StartStation = p.StartStation, Ground = p.Ground, Vertical = v, Stakes = gen,
                ZAtStation = s => GroundProfile.ZAt(p.Ground, s),
                Cross = CrossSections.FromProject(p, gen, v)
            };
        }

        /// <summary>
        /// Always creates a new project and a new straight polyline through the PIs, and uses that
        /// polyline's handle as the source. Later Rebuild calls with rereadSource therefore read
        /// this polyline.
        /// </summary>
        public static RoadProject ImportLandXml(Database db, LandXml.ReadResult x, out HorizontalResult result)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                RoadDraw.EnsureSymbols(tr, db);
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                // Layer TKD_SUON is created with ACI color 8 only when it is missing.
                if (!lt.Has("TKD_SUON"))
                {
                    lt.UpgradeOpen();
                    var ltr = new LayerTableRecord
                    {
                        Name = "TKD_SUON",
                        Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 8)
                    };
                    lt.Add(ltr); tr.AddNewlyCreatedDBObject(ltr, true);
                }
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
                var pl = new DbPolylineObj(x.PIs.Count) { Layer = "TKD_SUON" };
                // Bulge and widths are 0, so every segment is straight.
                for (int i = 0; i < x.PIs.Count; i++) pl.AddVertexAt(i, new Autodesk.AutoCAD.Geometry.Point2d(x.PIs[i].Point.X, x.PIs[i].Point.Y), 0, 0, 0);
                ms.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);

                var p = new RoadProject { SourceHandle = pl.Handle.ToString(), Name = string.IsNullOrEmpty(x.Name) ? "Tuyến " + (RoadStore.LoadAll(tr, db).Count + 1) : x.Name };
                p.StartStation = x.StartStation;
                // R, L1 and L2 are copied from the file. Custom is set only on interior vertices,
                // never on the first or last.
                p.Vertices = x.PIs.Select((q, i) => new RoadVertex { X = q.Point.X, Y = q.Point.Y, R = q.R, L1 = q.L1, L2 = q.L2, Custom = i > 0 && i < x.PIs.Count - 1 }).ToList();
                p.Pvis = x.Pvis;
                p.Ground = x.Ground;
                // The ground source is marked LANDXML only when the file supplied ground points.
                p.GroundSource = x.Ground.Count > 0 ? "LANDXML" : null;
                result = RebuildCore(tr, db, p);
                tr.Commit();
                return p;
            }
        }

        public static List<Stake> DrawStakes(Database db, RoadProject p, out HorizontalResult r)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                r = p.Build();
                var gen = p.GenerateStakes(r);
                RoadDraw.DrawStakes(tr, db, p, gen);
                // Setting this flag makes every later RebuildCore redraw the stakes.
                p.StakesDrawn = true;
                RoadStore.Save(tr, db, p, true);
                tr.Commit();
                return gen;
            }
        }

        // ---- Phần dùng chung ----
        public static bool TryGetSource(Database db, RoadProject p, out ObjectId id)
        {
            id = ObjectId.Null;
            if (p == null || string.IsNullOrEmpty(p.SourceHandle)) return false;
            try
            {
                // The handle is stored as a hex string. A bad or overflowing string throws, which
                // is caught and reported as false.
                var h = new Handle(Convert.ToInt64(p.SourceHandle, 16));
                // Returns false for an erased object, but id may already hold that object's id.
                return db.TryGetObjectId(h, out id) && !id.IsNull && !id.IsErased;
            }
            catch { return false; }
        }

        public static HorizontalResult SetStandard(Database db, RoadProject p, RoadStandards rs, string std, double vtk, bool applyDefaults)
        {
            // Tiêu chuẩn rỗng = không áp (lưu null, vận tốc thiết kế 0).
            p.Standard = string.IsNullOrEmpty(std) ? null : std;
            // An empty standard forces Vtk to 0 whatever vtk was passed.
            p.Vtk = p.Standard == null ? 0 : vtk;
            if (p.Standard != null && applyDefaults && rs != null
                && rs.Suggest(std, vtk, out double gr, out double gl)) { p.DefaultR = gr; p.DefaultL = gl; p.ApplyDefaults(); }
            return Rebuild(db, p, false);
        }

        public static int TerrainFromTin(Database db, RoadProject p, TinSurface tin, double eps, out int groundCount)
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var hr = p.Build();
                // Samples ground along the alignment path with the fixed argument 1.
                // TerrainStations then picks stations using eps and 50.
                var all = GroundProfile.FromTin(hr.Path, p.StartStation, tin, 1);
                var ts = GroundProfile.TerrainStations(all, eps, 50);
                p.ReplaceManual("SODO", null);                 // xoá cọc sổ đo cũ
                p.ReplaceManual("TIN", ts.Select(s => new ManualStake { Station = s, Kind = "Terrain", Origin = "TIN" }));
                p.TerrainEps = eps;
                // groundCount is the sample count before Compact, so it can exceed p.Ground.Count.
                // GroundSource is cleared when nothing remains.
                p.Ground = GroundProfile.Compact(all, 0.005); p.GroundSource = p.Ground.Count > 0 ? "TIN" : null; groundCount = all.Count;
                RebuildCore(tr, db, p);
                tr.Commit();
                return ts.Count;
            }
        }

        // prefix: Layer -> tiền tố tên cọc giao cắt (rỗng = không có tiền tố). Trả về số giao cắt theo layer.
        public static Dictionary<string, int> SetCrossings(Database db, RoadProject p, IDictionary<string, string> prefix)
        {
            // Layer names are compared case-insensitively, in the result map and in the layer set.
            var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var hr = p.Build();
                // When there is no source, srcId stays Null and no curve is skipped.
                TryGetSource(db, p, out var srcId);
                var layers = new HashSet<string>(prefix.Keys, StringComparer.OrdinalIgnoreCase);
                var gc = new List<ManualStake>();
                foreach (var kv in TkdGeometry.CurvesOnLayers(tr, db, layers))
                {
                    var stas = new List<double>();
                    foreach (var id in kv.Value)
                    {
                        // Skips the road's own source curve, so it is not reported as crossing
                        // itself.
                        if (id == srcId) continue;
                        var pts = TkdGeometry.CurvePoints(tr, (DbCurve)tr.GetObject(id, OpenMode.ForRead), out var closed);
                        foreach (var s in Crossings.Find(hr.Path, p.StartStation, pts, closed))
                            if (!stas.Any(x => Math.Abs(x - s) < 0.001)) stas.Add(s);
                    }
                    string pre = prefix.TryGetValue(kv.Key, out var pv) ? pv : null;
                    foreach (var s in stas)
                        gc.Add(new ManualStake { Station = s, Kind = "Crossing", Prefix = string.IsNullOrEmpty(pre) ? null : pre, Origin = "GIAOCAT", Layer = kv.Key });
                    map[kv.Key] = stas.Count;
                }
                // Requested layers with no curves or no hits are reported as 0.
                foreach (var l in layers) if (!map.ContainsKey(l)) map[l] = 0;

                // The filter matches stakes whose Layer is in the requested set, with a null layer
                // tested as an empty string.
                p.ReplaceManual("GIAOCAT", gc, m => layers.Contains(m.Layer ?? ""));
                RebuildCore(tr, db, p);
                tr.Commit();
            }
            return map;
        }

        public static int ImportSurveyBook(Database db, RoadProject p, IList<object[]> rows, List<string> warnings, out int groundCount)
        {
            var pts = SurveyBook.Parse(rows, p.StartStation, warnings);
            groundCount = pts.Count;
            // With no parsed points, the project is left untouched and 0 is returned, but
            // groundCount is still set.
            if (pts.Count == 0) return 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var hr = p.Build();
                p.ReplaceManual("TIN", null); p.ReplaceManual("SODO", null);    // ưu tiên CSV hơn TIN
                // Stakes are generated after both groups are cleared, so ToStakes works from
                // stakes without the earlier TIN and SODO entries.
                var gen = p.GenerateStakes(hr);
                var sd = SurveyBook.ToStakes(pts, gen);
                p.ReplaceManual("SODO", sd);
                p.Ground = pts; p.GroundSource = "SODO";
                RebuildCore(tr, db, p);
                tr.Commit();
                return sd.Count;
            }
        }

        public static string Summary(List<Stake> st)
        {
            // Groups stakes by Kind in key order and gives a result such as "Crossing 2, Terrain
            // 5". An empty list gives an empty string.
            return string.Join(", ", st.GroupBy(s => s.Kind).OrderBy(g => g.Key).Select(g => g.Key + " " + g.Count()));
        }
    }
}
