/*
 * AutoCAD command handlers for designing a road alignment. Each [CommandMethod] prompts the user
 * through the active document's Editor, passes the answers to TkdService or to the RoadProject
 * kept in the drawing, and prints the results with W. TKDTUYEN and TKDNHAPXML produce a project.
 * Every other command looks up the current one through TkdService.Current, and if there is none it
 * prints a message and stops. Most commands first call TkdLics.Require. In the prompt helpers,
 * Enter returns the shown default and any other non-OK status returns null, which nearly every
 * caller treats as "stop the command". Each command catches all exceptions and prints them as one
 * line prefixed with the command's name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using MIVELIA.Tin;
using MIVELIA.TKD.Cad;
using MIVELIA.TKD.Core;
using MIVELIA.Road;

namespace MIVELIA.TKD {
    /// <summary>
    /// Has only static members; AutoCAD calls each public method marked with CommandMethod when the
    /// user types that command name.
    /// </summary>
    public class TkdCommands {
        /// <summary>
        /// Ed and Db read MdiActiveDocument on every access rather than caching it, so a command
        /// always works on the drawing that is active when the property is read.
        /// </summary>
        private static Editor Ed { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Editor; } }
        private static Database Db { get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database; } }
        /// <summary>
        /// Every number is formatted and parsed with the invariant culture, so 1250.5 is written
        /// and read with a point whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
        /// <summary>
        /// Each message starts with a newline so it gets its own row on the command line.
        /// </summary>
        private static void W(string s) { Ed.WriteMessage("\n" + s); }

        /// <summary>
        /// Prints the alignment summary, then the curve table, then the issues. The end station is
        /// StartStation plus the path length: a start of 1000 and a length of 250.5 give an end of
        /// 1250.5, formatted by Alignment.FormatKm.
        /// </summary>
        private static void Report(RoadProject p, HorizontalResult r) {
            W(string.Format(IC, "{0}: {1} đỉnh, dài {2:0.000} m, lý trình {3} → {4}",
                p.Name, p.Vertices.Count, r.Path.Length, Alignment.FormatKm(p.StartStation), Alignment.FormatKm(p.StartStation + r.Path.Length)));
            foreach (string line in RoadReport.CurveTable(r, p.StartStation)) W("  " + line);
            // Info issues are not shown. Error issues get the LỖI prefix and all other severities
            // get the Cảnh báo prefix.
            foreach (DesignIssue i in r.Issues.Where(i => i.Severity != IssueSeverity.Info))
                W((i.Severity == IssueSeverity.Error ? "  LỖI: " : "  Cảnh báo: ") + i.Message);
        }

        /// <summary>
        /// Prompts for a non-negative number and shows cur, rounded to at most three decimals, as
        /// the default. Enter returns cur, a typed value is returned as it is, and cancel returns
        /// null. Pass allowZero false to make the prompt itself reject 0, as is done for scales and
        /// slopes.
        /// </summary>
        private static double? AskDouble(string msg, double cur, bool allowZero = true) {
            PromptDoubleOptions o = new PromptDoubleOptions("\n" + msg + " <" + cur.ToString("0.###", IC) + ">: ");
            o.AllowNone = true; o.AllowNegative = false; o.AllowZero = allowZero;
            PromptDoubleResult r = Ed.GetDouble(o);
            // The None status is only possible because AllowNone is set. It means the user pressed
            // Enter, so the current value is kept.
            if (r.Status == PromptStatus.None) return cur;
            if (r.Status != PromptStatus.OK) return null;
            return r.Value;
        }

        /// <summary>
        /// Picks one source line for the alignment. If a project already exists for that entity,
        /// its start station, R and Lct become the defaults, and the answers go to
        /// TkdService.CreateOrUpdate.
        /// </summary>
        [CommandMethod("TKDTUYEN")]
        public static void Tuyen() {
          try {
            if (!TkdLics.Require(Ed)) return;
            PromptSelectionOptions so = new PromptSelectionOptions();
            so.SingleOnly = true; so.MessageForAdding = "\nChọn polyline đường sườn (đỉnh Đ1, Đ2…): ";
            // The DXF start-name filter lets only LWPOLYLINE, POLYLINE and LINE entities be
            // selected.
            SelectionFilter f = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE,LINE") });
            PromptSelectionResult sel = Ed.GetSelection(so, f);
            // SingleOnly ends the selection after one pick. The Count check still guards against
            // an empty set.
            if (sel.Status != PromptStatus.OK || sel.Value.Count == 0) return;
            ObjectId id = sel.Value[0].ObjectId;

            RoadProject existing;
            using (OpenCloseTransaction tr = Db.TransactionManager.StartOpenCloseTransaction()) {
                // The project is looked up by the entity's Handle, so running the command again on
                // the same polyline finds and updates the same project. The transaction is only
                // used for this read and is committed straight away.
                existing = RoadStore.FindBySource(tr, Db, ((Entity)tr.GetObject(id, OpenMode.ForRead)).Handle);
                tr.Commit();
            }
            // When there is no existing project, the defaults are station 0 and R = Lct = 0, which
            // the prompts describe as no curve and no transition.
            double defStart = existing != null ? existing.StartStation : 0;
            double defR = existing != null ? existing.DefaultR : 0;
            double defL = existing != null ? existing.DefaultL : 0;

            PromptStringOptions so2 = new PromptStringOptions("\nLý trình đầu tuyến <" + Alignment.FormatKm(defStart) + ">: ");
            so2.AllowSpaces = false;
            PromptResult rs = Ed.GetString(so2);
            if (rs.Status != PromptStatus.OK) return;
            double start = defStart;
            // A blank answer keeps defStart. Anything else must parse with TryParseKm, which
            // accepts forms such as Km0+000, 1+250.5 or 1250.5. If parsing fails, the command ends
            // before any project is touched.
            if (!string.IsNullOrWhiteSpace(rs.StringResult)) {
                if (!Alignment.TryParseKm(rs.StringResult, out start)) { W("Lý trình không hợp lệ (vd Km0+000, 1+250.5, 1250.5)."); return; }
            }
            double? rr = AskDouble("Bán kính đường cong R mặc định, m (0 = không cắm cong)", defR);
            if (rr == null) return;
            double? ll = AskDouble("Chiều dài đường cong chuyển tiếp Lct mặc định, m (0 = không có)", defL);
            if (ll == null) return;

            // rr and ll are still nullable here but cannot be null, because both were checked
            // above. r receives the horizontal result that Report prints.
            RoadProject p = TkdService.CreateOrUpdate(Db, id, rr, ll, start, out HorizontalResult r);
            Report(p, r);
            // The message depends on whether the lookup at the start found a project, so it tells
            // creation apart from update.
            W(existing == null ? "Đã tạo " + p.Name + ". Sửa từng đỉnh: TKDDINH; phát sinh cọc: TKDCOC." : "Đã cập nhật " + p.Name + ".");
          } catch (System.Exception ex) { W("TKDTUYEN lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Edits R and the entry and exit transition lengths of the one interior vertex nearest to
        /// a picked point, then rebuilds and reports the project.
        /// </summary>
        [CommandMethod("TKDDINH")]
        public static void Dinh() {
          try {
            if (!TkdLics.Require(Ed)) return;
            RoadProject p = TkdService.Current(Db);
            if (p == null) { W("Chưa có tuyến – chạy TKDTUYEN trước."); return; }
            // The project is rebuilt with rereadSource before the pick, so the vertex values
            // shown as defaults come from the rebuilt project.
            TkdService.Rebuild(Db, p, rereadSource: true);
            PromptPointResult pp = Ed.GetPoint("\nChọn gần đỉnh cần sửa: ");
            if (pp.Status != PromptStatus.OK) return;
            // GetPoint returns UCS coordinates. TransformBy with the current UCS matrix converts
            // them to world X,Y before the nearest-vertex search.
            Point3d w = pp.Value.TransformBy(Ed.CurrentUserCoordinateSystem);
            int idx = p.NearestInteriorVertex(new V2(w.X, w.Y));
            // A negative index means no interior vertex was found, so there is nothing to edit.
            if (idx < 0) { W("Tuyến không có đỉnh trong."); return; }
            RoadVertex v = p.Vertices[idx];
            // The label uses the list index directly, so the vertex at index 2 is shown as Đ2.
            W("Đỉnh Đ" + idx + string.Format(IC, " ({0:0.###}, {1:0.###})", v.X, v.Y));
            double? r = AskDouble("R, m (0 = không cắm cong)", v.R);
            if (r == null) return;
            double? l1 = AskDouble("Lct vào, m", v.L1);
            if (l1 == null) return;
            // A negative stored L2 means the exit length follows the entry length, so in that case
            // the default shown is the L1 just entered.
            double? l2 = AskDouble("Lct ra, m", v.L2 < 0 ? l1.Value : v.L2);
            if (l2 == null) return;

            // An exit length equal to the entry length within 1e-12 is stored as -1, which keeps
            // the "same as entry" marker. For example, L1 = 60 with L2 = 60 stores -1, while L2 =
            // 80 stores 80. Custom marks the vertex as edited on its own.
            v.R = r.Value; v.L1 = l1.Value; v.L2 = Math.Abs(l2.Value - l1.Value) < 1e-12 ? -1 : l2.Value; v.Custom = true;
            // The rebuild uses the values just written to v, without rereading the source entity.
            HorizontalResult res = TkdService.Rebuild(Db, p);
            Report(p, res);
          } catch (System.Exception ex) { W("TKDDINH lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Updates the stake settings on p.Stakes, rebuilds from the source polyline, draws the
        /// stakes and prints their count and summary.
        /// </summary>
        [CommandMethod("TKDCOC")]
        public static void Coc() {
          try {
            if (!TkdLics.Require(Ed)) return;
            RoadProject p = TkdService.Current(Db);
            if (p == null) { W("Chưa có tuyến – chạy TKDTUYEN trước."); return; }
            StakeSettings st = p.Stakes;
            double? sp = AskDouble("Bước cọc chi tiết trên đường thẳng, m (0 = không rải)", st.StraightSpacing);
            if (sp == null) return;
            double? mg = AskDouble("Khoảng cách tối thiểu giữa hai cọc (cọc phụ gần hơn bị bỏ), m", st.MinGap);
            if (mg == null) return;
            // Detail follows from the spacing. A spacing of 20 sets Detail true with 20 m steps,
            // and 0 sets Detail false so no detailed stakes are placed on straights. The fields
            // are only written after both prompts succeed.
            st.StraightSpacing = sp.Value; st.Detail = sp.Value > 0; st.MinGap = mg.Value;
            // The source is reread before drawing, so the stakes follow the polyline as it is now.
            TkdService.Rebuild(Db, p, rereadSource: true);
            List<Stake> stakes = TkdService.DrawStakes(Db, p, out HorizontalResult r);
            W(p.Name + ": " + stakes.Count + " cọc (" + TkdService.Summary(stakes) + "). Danh sách: TKDYEUTO.");
            // Only Error issues are listed here, unlike Report, which also shows warnings.
            foreach (DesignIssue i in r.Issues.Where(x => x.Severity == IssueSeverity.Error)) W("  LỖI: " + i.Message);
          } catch (System.Exception ex) { W("TKDCOC lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Lists the project without changing the drawing: it builds the horizontal result in
        /// memory and prints it. Stakes are generated and listed only when StakesDrawn is set.
        /// Unlike most commands, it does not call TkdLics.Require.
        /// </summary>
        [CommandMethod("TKDYEUTO")]
        public static void YeuTo() {
          try {
            RoadProject p = TkdService.Current(Db);
            if (p == null) { W("Chưa có tuyến – chạy TKDTUYEN trước."); return; }
            HorizontalResult r = p.Build();
            Report(p, r);
            if (!p.StakesDrawn) return;
            List<Stake> stakes = p.GenerateStakes(r);
            W("Cọc (" + stakes.Count + "):");
            foreach (Stake s in stakes) W("  " + RoadReport.StakeLine(s));
          } catch (System.Exception ex) { W("TKDYEUTO lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Returns the current project, or null after printing the hint to run TKDTUYEN first.
        /// </summary>
        private static RoadProject CurrentOrWarn() {
            RoadProject p = TkdService.Current(Db);
            if (p == null) W("Chưa có tuyến – chạy TKDTUYEN trước.");
            return p;
        }

        /// <summary>
        /// Prompts for one of keys and returns def on Enter or null on cancel.
        /// AppendKeywordsToMessage is off because every caller writes the bracketed keyword list
        /// and the default into msg itself.
        /// </summary>
        private static string AskKeyword(string msg, string[] keys, string def) {
            PromptKeywordOptions o = new PromptKeywordOptions("\n" + msg);
            foreach (string k in keys) o.Keywords.Add(k);
            o.Keywords.Default = def; o.AllowNone = true;
            o.AppendKeywordsToMessage = false;
            PromptResult r = Ed.GetKeywords(o);
            if (r.Status == PromptStatus.None) return def;
            if (r.Status != PromptStatus.OK) return null;
            return r.StringResult;
        }

        /// <summary>
        /// Chooses the design standard and speed for horizontal checks, or removes them with the
        /// Khong keyword. It prints the radius criteria and can optionally apply the suggested
        /// default R and Lct.
        /// </summary>
        [CommandMethod("TKDTIEUCHUAN")]
        public static void TieuChuan() {
          try {
            RoadProject p = CurrentOrWarn(); if (p == null) return;
            RoadStandards rs = TkdPlugin.Standards();
            if (rs == null) { W("Không đọc được road-standards.json."); return; }
            List<string> keys = rs.Standards;
            // Each keyword is the part of a standard key before its first '-', so a key such as
            // X-1 gives X. Khong is added last, so opts keeps the same order as keys plus one
            // entry at the end.
            string[] opts = keys.Select(k => k.Split('-')[0]).Concat(new[] { "Khong" }).ToArray();
            // The default shows the current standard in the same shortened form, or Khong when the
            // project has none.
            string cur = string.IsNullOrEmpty(p.Standard) ? "Khong" : p.Standard.Split('-')[0];
            string sel = AskKeyword("Tiêu chuẩn kiểm bình đồ [" + string.Join("/", opts) + "] <" + cur + ">: ", opts, cur);
            if (sel == null) return;
            if (sel == "Khong") {
                // A null standard, a speed of 0 and false clear the standard from the project.
                HorizontalResult r0 = TkdService.SetStandard(Db, p, rs, null, 0, false);
                Report(p, r0); W("Đã bỏ kiểm theo tiêu chuẩn.");
                return;
            }
            // The chosen keyword is mapped back to its full key by its position, which relies on
            // opts listing the keys in order.
            string std = keys[Array.IndexOf(opts, sel)];
            List<double> speeds = rs.Speeds(std);
            string[] sopts = speeds.Select(v => "V" + v.ToString("0", IC)).ToArray();
            // The default speed is the project's Vtk when that speed is in the standard's list,
            // otherwise the last speed listed.
            string sdef = p.Vtk > 0 && speeds.Contains(p.Vtk) ? "V" + p.Vtk.ToString("0", IC) : sopts.Last();
            string ssel = AskKeyword("Tốc độ thiết kế, km/h [" + string.Join("/", sopts) + "] <" + sdef + ">: ", sopts, sdef);
            if (ssel == null) return;
            // Substring(1) removes the V prefix, so V60 is parsed as 60.
            double vtk = double.Parse(ssel.Substring(1), IC);
            HorizontalCriteria c = rs.Criteria(std, vtk);
            W(string.Format(IC, "{0} – Vtk {1:0} km/h: Rmin giới hạn {2:0} m, thông thường {3:0} m, không siêu cao {4:0} m ({5}); {6}",
                rs.TitleOf(std), vtk, c.RMinLimit, c.RMinNormal, c.RNoSuperelevation, c.RadiusRef,
                c.TransitionRequired ? "bắt buộc đường cong chuyển tiếp" : "không bắt buộc đường cong chuyển tiếp"));
            // Suggest gives the suggested R and Lct for this standard and speed. The question
            // shows them rounded to whole metres.
            rs.Suggest(std, vtk, out double sr, out double sl);
            string ask = AskKeyword(string.Format(IC, "Đặt R/Lct mặc định = {0:0}/{1:0} m (đỉnh chưa sửa riêng)? [Co/Khong] <Co>: ", sr, sl),
                                    new[] { "Co", "Khong" }, "Co");
            if (ask == null) return;
            // The last argument is true only when Co is chosen, so on Khong only the standard and
            // speed are stored.
            HorizontalResult r = TkdService.SetStandard(Db, p, rs, std, vtk, ask == "Co");
            Report(p, r);
          } catch (System.Exception ex) { W("TKDTIEUCHUAN lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Builds a TIN from the selected elevation objects and passes it to
        /// TkdService.TerrainFromTin with a vertical threshold. It prints the TIN size, the number
        /// of natural profile points and the terrain stakes that were created.
        /// </summary>
        [CommandMethod("TKDDIAHINH")]
        public static void DiaHinh() {
          try {
            if (!TkdLics.Require(Ed)) return;
            RoadProject p = CurrentOrWarn(); if (p == null) return;
            PromptSelectionOptions so = new PromptSelectionOptions();
            so.MessageForAdding = "\nChọn điểm cao độ / 3DFACE / đường đồng mức để dựng mặt đất: ";
            SelectionFilter f = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT,INSERT,3DFACE,LINE,LWPOLYLINE,POLYLINE") });
            PromptSelectionResult sel = Ed.GetSelection(so, f);
            if (sel.Status != PromptStatus.OK) return;
            // allowZero is false, so the threshold is always positive.
            double? eps = AskDouble("Ngưỡng lệch đứng phát sinh cọc địa hình, m", p.TerrainEps, false);
            if (eps == null) return;

            TinSurface tin;
            int npt;
            using (OpenCloseTransaction tr = Db.TransactionManager.StartOpenCloseTransaction()) {
                // The alignment's own source entity is left out of the elevation points so it
                // cannot feed the surface. The bool result of TryGetSource is not used; src serves
                // only as the id to exclude.
                TkdService.TryGetSource(Db, p, out ObjectId src);
                List<TPoint> pts = TkdGeometry.ElevationPoints(tr, sel.Value.GetObjectIds().Where(id => id != src));
                tr.Commit();
                npt = pts.Count;
                // A TIN needs at least three points, so the command stops before TinSurface.Build.
                // Returning inside the using block still disposes the transaction.
                if (pts.Count < 3) { W("Cần ít nhất 3 điểm cao độ."); return; }
                tin = TinSurface.Build(pts);
            }
            // Build can finish with no triangles, for example when every point lies on one line.
            // The command stops in that case.
            if (tin.TriangleCount == 0) { W("Không dựng được lưới tam giác (điểm thẳng hàng?)."); return; }

            int n = TkdService.TerrainFromTin(Db, p, tin, eps.Value, out int groundCount);
            // groundCount is the number of natural profile points found along the alignment, and
            // p.Ground.Count is the number kept. Zero groundCount means the alignment never crosses the
            // TIN.
            W(string.Format(IC, "TIN: {0} điểm, {1} tam giác. Trắc dọc tự nhiên {2} điểm (lưu {3}). Cọc địa hình: {4} (ε = {5:0.###} m).",
                npt, tin.TriangleCount, groundCount, p.Ground.Count, n, eps.Value));
            if (groundCount == 0) W("Tuyến nằm ngoài vùng TIN.");
            if (!p.StakesDrawn) W("Vẽ cọc: TKDCOC.");
          } catch (System.Exception ex) { W("TKDDIAHINH lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Collects the distinct layers of the selected objects, asks for a stake-name prefix for
        /// each layer, and passes the map to TkdService.SetCrossings, which returns a stake count
        /// per key.
        /// </summary>
        [CommandMethod("TKDGIAOCAT")]
        public static void GiaoCat() {
          try {
            if (!TkdLics.Require(Ed)) return;
            RoadProject p = CurrentOrWarn(); if (p == null) return;
            PromptSelectionOptions so = new PromptSelectionOptions();
            so.MessageForAdding = "\nChọn đối tượng mẫu (mương, kênh, đường hiện trạng…) – lấy theo layer: ";
            PromptSelectionResult sel = Ed.GetSelection(so);
            if (sel.Status != PromptStatus.OK) return;
            List<string> layers = new List<string>();
            using (OpenCloseTransaction tr = Db.TransactionManager.StartOpenCloseTransaction()) {
                foreach (ObjectId id in sel.Value.GetObjectIds()) {
                    Entity e = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    if (e == null) continue;
                    // Entities carrying MIVELIA_TKD xdata are skipped, so the add-in's own
                    // drawing does not add layers.
                    if (e.GetXDataForApplication("MIVELIA_TKD") != null) continue;
                    // Layers are compared without regard to case, so KENH and Kenh count as one
                    // layer and are asked about once.
                    if (!layers.Contains(e.Layer, StringComparer.OrdinalIgnoreCase)) layers.Add(e.Layer);
                }
                tr.Commit();
            }
            if (layers.Count == 0) { W("Không có layer nào."); return; }

            Dictionary<string, string> pf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string l in layers) {
                // The default prefix is the one already stored on a GIAOCAT manual stake of the
                // same layer. Without such a stake, it comes from DefaultPrefix.
                string def = p.Manual.FirstOrDefault(m => m.Origin == "GIAOCAT" && string.Equals(m.Layer, l, StringComparison.OrdinalIgnoreCase))?.Prefix ?? DefaultPrefix(l);
                PromptStringOptions so2 = new PromptStringOptions("\nTiền tố tên cọc giao cắt layer \"" + l + "\" (. = đánh số chung) <" + def + ">: ");
                so2.AllowSpaces = false;
                PromptResult r = Ed.GetString(so2);
                // Cancelling at any layer ends the whole command, so SetCrossings never receives a
                // partial map.
                if (r.Status != PromptStatus.OK) return;
                string t = string.IsNullOrWhiteSpace(r.StringResult) ? def : r.StringResult.Trim();
                // A blank answer keeps the default, and "." is stored as an empty prefix, which
                // the prompt describes as shared numbering.
                pf[l] = t == "." ? "" : t;
            }
            Dictionary<string, int> counts = TkdService.SetCrossings(Db, p, pf);
            W("Cọc giao cắt: " + string.Join(", ", counts.Select(kv => kv.Key + " " + kv.Value)) + (p.StakesDrawn ? "" : ". Vẽ cọc: TKDCOC."));
          } catch (System.Exception ex) { W("TKDGIAOCAT lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Returns the first letter of the layer name after SurveyBook.Plain and upper-casing, so a
        /// plain name MUONG gives M. When there is no letter, such as 123, the char is 0 and GC is
        /// returned.
        /// </summary>
        private static string DefaultPrefix(string layer) {
            string s = SurveyBook.Plain(layer).ToUpperInvariant();
            char c = s.FirstOrDefault(char.IsLetter);
            return c == 0 ? "GC" : c.ToString();
        }

        /// <summary>
        /// The Mau option writes an .xlsx template listing the project's stakes and ground points.
        /// The Nhap option reads a filled book and imports it through TkdService.ImportSurveyBook.
        /// </summary>
        [CommandMethod("TKDSODO")]
        public static void SoDo() {
          try {
            if (!TkdLics.Require(Ed)) return;
            RoadProject p = CurrentOrWarn(); if (p == null) return;
            string sel = AskKeyword("Sổ đo trắc dọc [Nhap/Mau] <Nhap>: ", new[] { "Nhap", "Mau" }, "Nhap");
            if (sel == null) return;
            if (sel == "Mau") {
                var o = new PromptSaveFileOptions("\nGhi sổ đo mẫu");
                o.Filter = "Excel (*.xlsx)|*.xlsx"; o.DialogCaption = "Sổ đo trắc dọc mẫu";
                PromptFileNameResult r = Ed.GetFileNameForSave(o);
                if (r.Status != PromptStatus.OK) return;
                // The template uses stakes generated from a fresh Build, so it matches the current
                // alignment even if the stakes were never drawn.
                List<Stake> stakes = p.GenerateStakes(p.Build());
                SurveyBook.WriteTemplate(r.StringResult, stakes, p.Ground);
                W("Đã ghi " + stakes.Count + " cọc vào " + r.StringResult + ". Điền cột Cao độ tự nhiên rồi chạy TKDSODO → Nhap.");
                return;
            }
            var o2 = new PromptOpenFileOptions("\nChọn sổ đo trắc dọc");
            o2.Filter = "Excel (*.xlsx)|*.xlsx"; o2.DialogCaption = "Sổ đo trắc dọc";
            PromptFileNameResult f = Ed.GetFileNameForOpen(o2);
            if (f.Status != PromptStatus.OK) return;
            var warnings = new List<string>();
            // The sheet is read into rows of cells and handed to ImportSurveyBook. rows receives
            // the number of profile points read, and n the number of stakes from the book.
            List<object[]> sheet = SurveyBook.ReadXlsx(f.StringResult, 20000, 12);
            int n = TkdService.ImportSurveyBook(Db, p, sheet, warnings, out int rows);
            // At most 20 warnings are printed, and the rest are summarised as a count.
            foreach (string w in warnings.Take(20)) W("  " + w);
            if (warnings.Count > 20) W("  … " + (warnings.Count - 20) + " cảnh báo nữa");
            W(rows == 0 ? "Không đọc được hàng nào (cần cột Cao độ)."
                        : string.Format(IC, "Sổ đo: {0} điểm trắc dọc, {1} cọc theo sổ (không tính cọc trùng cọc chủ yếu).", rows, n));
          } catch (System.Exception ex) { W("TKDSODO lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Unlike AskDouble, this accepts negative numbers and zero, and the default may be absent.
        /// If cur is null and Enter is pressed, it returns null, which the manual PVI loop takes as
        /// the end of input. allowNone false makes Enter unavailable.
        /// </summary>
        private static double? AskReal(string msg, double? cur, bool allowNone = true) {
            PromptDoubleOptions o = new PromptDoubleOptions("\n" + msg + (cur != null ? " <" + cur.Value.ToString("0.###", IC) + ">" : "") + ": ");
            o.AllowNone = allowNone; o.AllowNegative = true; o.AllowZero = true;
            PromptDoubleResult r = Ed.GetDouble(o);
            if (r.Status == PromptStatus.None) return cur;
            if (r.Status != PromptStatus.OK) return null;
            return r.Value;
        }
        /// <summary>
        /// Prints one line per PVI with its station and elevation, its vertical curve when a
        /// curve's Index equals the PVI's position, and the grade that leaves it. With 3 PVIs and 2
        /// grades, the last line has no grade.
        /// </summary>
        private static void ReportVertical(RoadProject p, VerticalResult v) {
            if (v.IsEmpty) { W("Đường đỏ: chưa có (cần ≥ 2 PVI)."); return; }
            W(string.Format(IC, "Đường đỏ: {0} PVI, {1} cong đứng, {2} → {3}",
                v.Pvis.Count, v.Curves.Count, Alignment.FormatKm(v.SStart), Alignment.FormatKm(v.SEnd)));
            for (int i = 0; i < v.Pvis.Count; i++) {
                RoadPvi q = v.Pvis[i];
                VerticalCurve c = v.Curves.FirstOrDefault(z => z.Index == i);
                string seg = i < v.Grades.Count ? "  → i = " + DFormat.Pct(v.Grades[i].Grade) : "";
                W("  " + Alignment.FormatKm(q.S) + "  Z = " + q.Z.ToString("0.000", IC)
                    + (c != null ? string.Format(IC, "  {0} R = {1:0} T = {2:0.00} P = {3:0.000}", c.Crest ? "lồi" : "lõm", c.R, c.T, c.P) : "")
                    + seg);
            }
            foreach (DesignIssue i in v.Issues.Where(i => i.Severity != IssueSeverity.Info))
                W((i.Severity == IssueSeverity.Error ? "  LỖI: " : "  Cảnh báo: ") + i.Message);
        }

        /// <summary>
        /// Selects elevation objects, leaves out exclude, and builds a TIN. It returns null after
        /// printing the reason when fewer than 3 points are found or no triangles result. npt is
        /// set to the point count even when null is returned.
        /// </summary>
        private static TinSurface PickTin(string msg, ObjectId exclude, out int npt) {
            npt = 0;
            PromptSelectionOptions so = new PromptSelectionOptions();
            so.MessageForAdding = "\n" + msg;
            SelectionFilter f = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "POINT,INSERT,3DFACE,LINE,LWPOLYLINE,POLYLINE") });
            PromptSelectionResult sel = Ed.GetSelection(so, f);
            if (sel.Status != PromptStatus.OK) return null;
            using (OpenCloseTransaction tr = Db.TransactionManager.StartOpenCloseTransaction()) {
                List<TPoint> pts = TkdGeometry.ElevationPoints(tr, sel.Value.GetObjectIds().Where(id => id != exclude));
                tr.Commit();
                npt = pts.Count;
                if (pts.Count < 3) { W("Cần ít nhất 3 điểm cao độ."); return null; }
                TinSurface t = TinSurface.Build(pts);
                if (t.TriangleCount == 0) { W("Không dựng được lưới tam giác (điểm thẳng hàng?)."); return null; }
                return t;
            }
        }

        /// <summary>
        /// Sets the design grade line as a list of PVIs by one of five keywords: listing it (Liet),
        /// clearing it (Xoa), fitting it to the ground (Tudong), reading a polyline drawn on the
        /// profile (Chon), or typing it in (Nhap, the default). Every path except Liet ends in
        /// TkdService.SetPvis.
        /// </summary>
        [CommandMethod("TKDDUONGDO")]
        public static void DuongDo() {
          try {
            if (!TkdLics.Require(Ed)) return;
            RoadProject p = CurrentOrWarn(); if (p == null) return;
            string sel = AskKeyword("Đường đỏ [Nhap/Chon/Tudong/Xoa/Liet] <Nhap>: ",
                                    new[] { "Nhap", "Chon", "Tudong", "Xoa", "Liet" }, "Nhap");
            if (sel == null) return;
            RoadStandards rs = RoadStandards.Shared;
            // Vertical criteria are used only when shared standards are loaded and the project has
            // both a standard and a speed above 0.
            VerticalCriteria vc = rs != null && !string.IsNullOrEmpty(p.Standard) && p.Vtk > 0 ? rs.Vertical(p.Standard, p.Vtk) : null;
            // The default vertical radius is the larger of the crest and sag normal values, with a
            // missing sag treated as 0. For example, crest 4000 and sag 1500 give 4000. Without
            // criteria, or with a missing crest value, it is 3000.
            double rdef = vc != null && !double.IsNaN(vc.CrestNormal)
                ? Math.Max(vc.CrestNormal, double.IsNaN(vc.SagNormal) ? 0 : vc.SagNormal) : 3000;
            List<RoadPvi> plan = null;
            switch (sel) {
            case "Liet":
                ReportVertical(p, p.BuildVertical());
                return;
            // An empty list passed to SetPvis clears the grade line.
            case "Xoa":
                plan = new List<RoadPvi>();
                break;
            case "Tudong": {
                // Fitting needs at least two natural ground points. A null Ground counts as none.
                if ((p.Ground?.Count ?? 0) < 2) { W("Chưa có trắc dọc tự nhiên – chạy TKDDIAHINH hoặc TKDSODO trước."); return; }
                double? band = AskReal("Ngưỡng bám địa hình, m", 0.5);
                if (band == null) return;
                double? cuts = AskReal("Chiều cao đắp so với tự nhiên, m", 0.5);
                if (cuts == null) return;
                double? rad = AskReal("R cong đứng tại PVI, m", rdef);
                if (rad == null) return;
                // The band is raised to at least 0.01 and the radius to at least 0 before fitting.
                plan = VerticalDesign.FollowGround(p.Ground, Math.Max(0.01, band.Value), cuts.Value, Math.Max(0, rad.Value));
                break;
            }
            case "Chon": {
                // The polyline is read in drawing coordinates, so profile frames must exist for
                // the points to be converted.
                if ((p.ProfileFrames?.Count ?? 0) == 0) { W("Chưa vẽ trắc dọc – chạy TKDTRACDOC trước rồi vẽ polyline đường đỏ trên đó."); return; }
                PromptEntityOptions po = new PromptEntityOptions("\nChọn polyline đường đỏ vẽ trên trắc dọc: ");
                po.SetRejectMessage("\nChỉ chọn polyline."); po.AddAllowedClass(typeof(Polyline), true);
                PromptEntityResult er = Ed.GetEntity(po);
                if (er.Status != PromptStatus.OK) return;
                double? rad = AskReal("R cong đứng tại PVI trong, m", rdef);
                if (rad == null) return;
                var pts = new List<V2>();
                var warns = new List<string>();
                using (OpenCloseTransaction tr = Db.TransactionManager.StartOpenCloseTransaction()) {
                    var pl = (Polyline)tr.GetObject(er.ObjectId, OpenMode.ForRead);
                    // Only the 2D vertex coordinates are copied out. PvisFromDrawing turns them
                    // into PVIs for the project.
                    for (int i = 0; i < pl.NumberOfVertices; i++) { Point2d pt = pl.GetPoint2dAt(i); pts.Add(new V2(pt.X, pt.Y)); }
                    tr.Commit();
                }
                plan = TkdService.PvisFromDrawing(p, pts, Math.Max(0, rad.Value), warns);
                foreach (string w in warns.Take(10)) W("  " + w);
                break;
            }
            // Reads PVIs one by one until Enter or cancel on the station prompt. The result must
            // have at least two PVIs.
            default: {
                plan = new List<RoadPvi>();
                W("Nhập PVI theo thứ tự lý trình (lý trình tuyệt đối, m). Enter để kết thúc.");
                while (true) {
                    double? s = AskReal("Lý trình PVI " + (plan.Count + 1), null);
                    if (s == null) break;
                    // The elevation defaults to the previous PVI's value, but allowNone is false,
                    // so Enter is not accepted. The loop ends here only on cancel.
                    double? cao = AskReal("  Cao độ", plan.Count > 0 ? plan[plan.Count - 1].Z : (double?)null, false);
                    if (cao == null) break;
                    // The first PVI defaults to R = 0. Later ones default to rdef.
                    double? rr = AskReal("  R cong đứng (0 = không)", plan.Count == 0 ? 0 : rdef);
                    if (rr == null) break;
                    plan.Add(new RoadPvi(s.Value, cao.Value, Math.Max(0, rr.Value)));
                }
                // With fewer than two PVIs the command returns before SetPvis, so the stored grade
                // line stays as it was.
                if (plan.Count < 2) { W("Cần ít nhất 2 PVI – giữ đường đỏ cũ."); return; }
                // The first and last PVIs always get R = 0, whatever was typed.
                plan[0].R = 0; plan[plan.Count - 1].R = 0;
                break;
            }
            }
            VerticalResult rres = TkdService.SetPvis(Db, p, plan);
            ReportVertical(p, rres);
            // The hint is shown only when there is a grade line but no profile has been drawn.
            if (!p.Profile.Drawn && !rres.IsEmpty) W("Vẽ trắc dọc: TKDTRACDOC.");
          } catch (System.Exception ex) { W("TKDDUONGDO lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Sets the header band set, scales and sheet length, then draws the longitudinal profile
        /// sheets at a picked point. It prints each sheet's station range and MSS, plus warnings
        /// and grade-line issues.
        /// </summary>
        [CommandMethod("TKDTRACDOC")]
        public static void TracDoc() {
          try {
            if (!TkdLics.Require(Ed)) return;
            RoadProject p = CurrentOrWarn(); if (p == null) return;
            ProfileSettings st = p.Profile;
            // The stored BandSet value full maps to the Daydu keyword. Any other value is shown as
            // Macdinh.
            string cur = st.BandSet == "full" ? "Daydu" : "Macdinh";
            string bs = AskKeyword("Bộ bảng đầu [Macdinh/Daydu] <" + cur + ">: ", new[] { "Macdinh", "Daydu" }, cur);
            if (bs == null) return;
            double? sh = AskDouble("Tỉ lệ ngang 1/", st.ScaleH, false);
            if (sh == null) return;
            double? sv = AskDouble("Tỉ lệ đứng 1/", st.ScaleV, false);
            if (sv == null) return;
            double? len = AskDouble("Chiều dài tối đa một tờ, m (0 = một tờ)", st.SheetLength);
            if (len == null) return;
            PromptPointOptions po = new PromptPointOptions("\nĐiểm chèn trắc dọc (góc trên trái): ");
            // Enter is accepted only when the profile was drawn before. It then reuses the stored
            // insert point.
            po.AllowNone = st.Drawn;
            PromptPointResult pr = Ed.GetPoint(po);
            V2 at;
            if (pr.Status == PromptStatus.OK) at = new V2(pr.Value.X, pr.Value.Y);
            else if (pr.Status == PromptStatus.None && st.Drawn) at = new V2(st.InsertX, st.InsertY);
            else return;
            // The settings are written only after every prompt succeeds, so a cancelled run leaves
            // them as they were.
            st.BandSet = bs == "Daydu" ? "full" : "default";
            st.ScaleH = sh.Value; st.ScaleV = sv.Value; st.SheetLength = len.Value;
            List<ProfileSheet> sheets = TkdService.DrawProfile(Db, p, at);
            // An empty sheet list means nothing was drawn. The message names fewer than two stakes
            // as the cause.
            if (sheets.Count == 0) { W("Không vẽ được trắc dọc (cần ≥ 2 cọc)."); return; }
            W(string.Format(IC, "Trắc dọc {0}: {1} tờ, tỉ lệ 1/{2:0} – 1/{3:0}, bộ băng \"{4}\".",
                p.Name, sheets.Count, st.ScaleH, st.ScaleV, st.Bands().Name));
            foreach (ProfileSheet s in sheets)
                W(string.Format(IC, "  Tờ {0}: {1} → {2}, MSS {3:0.00}", s.Index + 1, Alignment.FormatKm(s.S0), Alignment.FormatKm(s.S1), s.Mss));
            // Warnings from all sheets are merged without duplicates, and at most 10 are printed.
            foreach (string wn in sheets.SelectMany(s => s.Drawing.Warnings).Distinct().Take(10)) W("  " + wn);
            VerticalResult vres = p.BuildVertical();
            if (vres.IsEmpty) W("Chưa có đường đỏ – TKDDUONGDO (Tudong để bám tự nhiên, Chon để nhận polyline vẽ trên trắc dọc).");
            foreach (DesignIssue i in vres.Issues.Where(i => i.Severity != IssueSeverity.Info).Take(10))
                W((i.Severity == IssueSeverity.Error ? "  LỖI: " : "  Cảnh báo: ") + i.Message);
          } catch (System.Exception ex) { W("TKDTRACDOC lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Has three actions. Mau edits the cross-section template and rebuilds. Laymau samples
        /// natural ground sections from a TIN. Ve draws the sections, printing the section count
        /// and the cut and fill totals from CrossSections.Volumes.
        /// </summary>
        [CommandMethod("TKDTRACNGANG")]
        public static void TracNgang() {
          try {
            if (!TkdLics.Require(Ed)) return;
            RoadProject p = CurrentOrWarn(); if (p == null) return;
            string act = AskKeyword("Trắc ngang [Ve/Laymau/Mau] <Ve>: ", new[] { "Ve", "Laymau", "Mau" }, "Ve");
            if (act == null) return;
            CrossSettings cs = p.Cross;
            CrossTemplate ct = p.Template;
            if (act == "Mau") {
                double? hw = AskDouble("Nửa bề rộng mặt đường, m", ct.HalfWidth, false);
                if (hw == null) return;
                // Slopes are entered as percentages and stored as fractions, so typing 2 stores
                // 0.02. Zero is allowed for the crossfall.
                double? cf = AskDouble("Dốc ngang mặt đường, %", ct.Crossfall * 100, true);
                if (cf == null) return;
                double? sw = AskDouble("Bề rộng lề, m", ct.ShoulderWidth);
                if (sw == null) return;
                double? ss = AskDouble("Dốc ngang lề, %", ct.ShoulderSlope * 100);
                if (ss == null) return;
                double? fs = AskDouble("Taluy đắp 1:m, m", ct.FillSlope, false);
                if (fs == null) return;
                double? cs2 = AskDouble("Taluy đào 1:n, n", ct.CutSlope, false);
                if (cs2 == null) return;
                double? dd = AskDouble("Rãnh dọc (phía đào): sâu, m (0 = không rãnh)", ct.DitchDepth);
                if (dd == null) return;
                double? db = AskDouble("  đáy rãnh rộng, m", ct.DitchBottom);
                if (db == null) return;
                double? pv = AskDouble("Kết cấu áo đường dày (khuôn), m (0 = không khuôn)", ct.PavementDepth);
                if (pv == null) return;
                // The template is changed only after all nine prompts succeed.
                ct.HalfWidth = hw.Value; ct.Crossfall = cf.Value / 100; ct.ShoulderWidth = sw.Value;
                ct.ShoulderSlope = ss.Value / 100; ct.FillSlope = fs.Value; ct.CutSlope = cs2.Value;
                ct.DitchDepth = dd.Value; ct.DitchBottom = db.Value; ct.PavementDepth = pv.Value;
                // The rebuild does not reread the source. The message adds a note when cross
                // sections were already drawn.
                TkdService.Rebuild(Db, p, rereadSource: false);
                W(string.Format(IC, "Mẫu mặt cắt: B = 2×{0:0.##} m, i = {1:0.##}%, lề {2:0.##} m {3:0.##}%, taluy đắp 1:{4:0.##}, đào 1:{5:0.##}, rãnh {6:0.##}×{7:0.##} m, khuôn {8:0.##} m.",
                    ct.HalfWidth, ct.Crossfall * 100, ct.ShoulderWidth, ct.ShoulderSlope * 100,
                    ct.FillSlope, ct.CutSlope, ct.DitchDepth, ct.DitchBottom, ct.PavementDepth) + (cs.Drawn ? " Đã vẽ lại trắc ngang." : ""));
                return;
            }
            // Lay mau hoac chua co mat cat tu nhien
            if (act == "Laymau" || (p.CrossGround?.Count ?? 0) == 0) {
                // When Ve runs with no natural sections yet, sampling runs first and the command
                // then goes on to drawing.
                if (act != "Laymau") W("Chưa có mặt cắt tự nhiên – lấy từ TIN trước.");
                TkdService.TryGetSource(Db, p, out ObjectId src);
                TinSurface tin = PickTin("Chọn điểm cao độ / 3DFACE / đường đồng mức để dựng mặt đất: ", src, out int npt);
                if (tin == null) return;
                double? wl = AskDouble("Bề rộng lấy mẫu bên trái tim, m", cs.Left, false);
                if (wl == null) return;
                double? wr = AskDouble("Bề rộng lấy mẫu bên phải tim, m", cs.Right, false);
                if (wr == null) return;
                // The widths are stored on p.Cross before SampleCross, which receives p. If a
                // later prompt is cancelled, they stay changed.
                cs.Left = wl.Value; cs.Right = wr.Value;
                int ns = TkdService.SampleCross(Db, p, tin);
                W(string.Format(IC, "TIN {0} điểm, {1} tam giác: mặt cắt tự nhiên tại {2} cọc.", npt, tin.TriangleCount, ns));
                // Laymau stops after sampling, rebuilding first only if cross sections were
                // already drawn.
                if (act == "Laymau") { if (cs.Drawn) { TkdService.Rebuild(Db, p, rereadSource: false); W("Đã vẽ lại trắc ngang."); } return; }
            }
            double? sc = AskDouble("Tỉ lệ trắc ngang 1/", cs.Scale, false);
            if (sc == null) return;
            cs.Scale = sc.Value;
            PromptPointOptions po = new PromptPointOptions("\nĐiểm chèn trắc ngang (góc trên trái): ");
            // As in TKDTRACDOC, Enter reuses the stored insert point only when sections were drawn
            // before.
            po.AllowNone = cs.Drawn;
            PromptPointResult pr = Ed.GetPoint(po);
            V2 at;
            if (pr.Status == PromptStatus.OK) at = new V2(pr.Value.X, pr.Value.Y);
            else if (pr.Status == PromptStatus.None && cs.Drawn) at = new V2(cs.InsertX, cs.InsertY);
            else return;
            List<CrossSectionResult> results = TkdService.DrawCross(Db, p, at, out TkdDrawing d);
            // No results means no stored section matched a current stake, and the message suggests
            // sampling again.
            if (results.Count == 0) { W("Không có mặt cắt nào khớp cọc hiện tại – chạy TKDTRACNGANG → Laymau."); return; }
            CrossSections.Volumes(results, out double cut, out double fill);
            W(string.Format(IC, "Trắc ngang {0}: {1} mặt cắt ({2} có thiết kế). Khối lượng (TB mặt cắt): đào {3:0.0} m³, đắp {4:0.0} m³.",
                p.Name, results.Count, results.Count(s => s.HasDesign), cut, fill));
            foreach (string wn in d.Warnings.Distinct().Take(10)) W("  " + wn);
            // Up to 10 distinct warnings are printed. The "more" count is based on the full list,
            // duplicates included.
            if (d.Warnings.Count > 10) W("  … " + (d.Warnings.Count - 10) + " cảnh báo nữa");
            if (p.BuildVertical().IsEmpty) W("Chưa có đường đỏ – chỉ vẽ mặt cắt tự nhiên (TKDDUONGDO).");
          } catch (System.Exception ex) { W("TKDTRACNGANG lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Exports the project as LandXML, as an .xlsx workbook, or as CSV files. All three formats
        /// use the same data from TkdService.ExchangeData.
        /// </summary>
        [CommandMethod("TKDXUAT")]
        public static void Xuat() {
          try {
            if (!TkdLics.Require(Ed)) return;
            RoadProject p = CurrentOrWarn(); if (p == null) return;
            string fmt = AskKeyword("Xuất [LandXML/Excel/CSV] <LandXML>: ", new[] { "LandXML", "Excel", "CSV" }, "LandXML");
            if (fmt == null) return;
            List<ProfileRow> rows;
            // The road model and the profile rows are built before the file prompt, so every
            // format writes the same snapshot.
            LandXmlRoad road = TkdService.ExchangeData(p, out rows);
            string filt = fmt == "LandXML" ? "LandXML (*.xml)|*.xml" : fmt == "Excel" ? "Excel (*.xlsx)|*.xlsx" : "CSV (*.csv)|*.csv";
            var o = new PromptSaveFileOptions("\nTệp xuất");
            o.Filter = filt; o.DialogCaption = "Xuất số liệu tuyến " + p.Name;
            PromptFileNameResult f = Ed.GetFileNameForSave(o);
            if (f.Status != PromptStatus.OK) return;
            string path = f.StringResult;
            if (fmt == "LandXML") {
                string ket = AskKeyword("Kèm mặt đất TIN (Surface)? [Co/Khong] <Khong>: ", new[] { "Co", "Khong" }, "Khong");
                if (ket == null) return;
                if (ket == "Co") {
                    TkdService.TryGetSource(Db, p, out ObjectId src);
                    TinSurface tin = PickTin("Chọn điểm cao độ để ghi Surface: ", src, out int npt);
                    // If PickTin fails, the LandXML file is still written, without a Surface.
                    if (tin != null) road.SurfaceXml = PointFile.ToLandXml(tin, p.Name + " - Tu nhien");
                }
                LandXml.Write(road, path);
                W(string.Format(IC, "Đã ghi LandXML 1.2: {0} – {1} phần tử tuyến, {2} cọc, {3} PVI, {4} trắc ngang{5}.",
                    path, road.Horizontal.Path.Segs.Count, road.Stakes.Count, road.Vertical.Pvis.Count, road.Cross.Count,
                    string.IsNullOrEmpty(road.SurfaceXml) ? "" : ", có Surface"));
            } else if (fmt == "Excel") {
                RoadExport.WriteXlsx(path, rows, road.Cross);
                W(string.Format(IC, "Đã ghi {0}: Trac doc {1} cọc{2}, So coc.", path, rows.Count, road.Cross.Count > 0 ? ", Trac ngang " + road.Cross.Count + " mặt cắt" : ""));
            } else {
                // The CSV option drops the chosen extension and writes files named after the base
                // name. For out/T1.csv it writes T1_TD.csv and T1_SoCoc.csv, and T1_TN.csv when
                // cross sections exist. A null directory becomes an empty string, so the path
                // stays relative.
                string baseP = Path.Combine(Path.GetDirectoryName(path) ?? "", Path.GetFileNameWithoutExtension(path));
                RoadExport.WriteText(baseP + "_TD.csv", RoadExport.ProfileCsv(rows));
                RoadExport.WriteText(baseP + "_SoCoc.csv", RoadExport.StakeCsv(rows));
                if (road.Cross.Count > 0) RoadExport.WriteText(baseP + "_TN.csv", RoadExport.CrossCsv(road.Cross));
                W("Đã ghi " + baseP + "_TD.csv, _SoCoc.csv" + (road.Cross.Count > 0 ? ", _TN.csv" : "") + ".");
            }
          } catch (System.Exception ex) { W("TKDXUAT lỗi: " + ex.Message); }
        }

        /// <summary>
        /// Reads a LandXML file into a new project through TkdService.ImportLandXml. It does not
        /// need a current project, and it reports the alignment, PVI count and ground point count.
        /// </summary>
        [CommandMethod("TKDNHAPXML")]
        public static void NhapXml() {
          try {
            if (!TkdLics.Require(Ed)) return;
            var o = new PromptOpenFileOptions("\nChọn tệp LandXML");
            o.Filter = "LandXML (*.xml)|*.xml"; o.DialogCaption = "Nhập tuyến LandXML";
            PromptFileNameResult f = Ed.GetFileNameForOpen(o);
            if (f.Status != PromptStatus.OK) return;
            LandXml.ReadResult data = LandXml.Read(f.StringResult);
            foreach (string wn in data.Warnings.Take(10)) W("  " + wn);
            // Fewer than two PIs cannot form an alignment, so nothing is imported, although up to
            // 10 read warnings have already been printed.
            if (data.PIs.Count < 2) { W("Không đọc được tuyến."); return; }
            RoadProject p = TkdService.ImportLandXml(Db, data, out HorizontalResult r);
            Report(p, r);
            W(string.Format(IC, "Đường đỏ {0} PVI, trắc dọc tự nhiên {1} điểm. Cọc: TKDCOC; trắc dọc: TKDTRACDOC.", p.Pvis.Count, p.Ground.Count));
          } catch (System.Exception ex) { W("TKDNHAPXML lỗi: " + ex.Message); }
        }
    }
}
