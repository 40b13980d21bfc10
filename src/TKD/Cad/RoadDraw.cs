using Autodesk.AutoCAD.DatabaseServices;
using MIVELIA.Road;
using MIVELIA.TKD.Core;
using System;
using System.Collections.Generic;

namespace MIVELIA.TKD.Cad
{
    /// <summary>
    /// Vẽ tuyến và cọc của một tuyến qua IrWriter. Mọi thực thể mang xdata "MIVELIA_TKD" (Id tuyến,
    /// vai trò) nên lần vẽ sau xoá đúng phần của mình.
    /// </summary>
    public static class RoadDraw
    {
        public const string App = "MIVELIA_TKD";
        public const string RoleAlignment = "TUYEN";
        public const string RoleStakes = "COC";
        public const string LayerAlignment = "TKD_TUYEN";
        public const string LayerStakes = "TKD_COC";

        // Đăng ký ứng dụng xdata và kiểu chữ Arial (hiện được tiếng Việt) nếu chưa có.
        public static void EnsureSymbols(Transaction tr, Database db)
        {
            AddIfMissing(tr, db.RegAppTableId, new RegAppTableRecord { Name = App });
            AddIfMissing(tr, db.TextStyleTableId, new TextStyleTableRecord { Name = "TKD_Arial", FileName = "arial.ttf" });
        }

        // Thêm bản ghi vào bảng ký hiệu nếu bảng chưa có tên đó.
        static void AddIfMissing(Transaction tr, ObjectId tableId, SymbolTableRecord rec)
        {
            var table = (SymbolTable)tr.GetObject(tableId, OpenMode.ForRead);
            if (table.Has(rec.Name)) return;
            table.UpgradeOpen();
            table.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }

        // Xoá các thực thể trong model space mang đúng Id tuyến và vai trò.
        public static void Erase(Transaction tr, Database db, string id, string role)
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId eid in ms)
            {
                if (eid.IsErased) continue;
                var e = tr.GetObject(eid, OpenMode.ForRead) as Entity;
                var rb = e?.GetXDataForApplication(App);
                if (rb == null) continue;
                TypedValue[] v = rb.AsArray();
                if (v.Length < 3 || (string)v[1].Value != id || (string)v[2].Value != role) continue;
                e.UpgradeOpen();
                e.Erase();
            }
        }

        public static void DrawAlignment(Transaction tr, Database db, RoadProject p, HorizontalResult r)
        {
            Erase(tr, db, p.Id, RoleAlignment);
            if (r.Path == null || r.Path.IsEmpty) return;
            var d = new TkdDrawing();
            d.Layer(LayerAlignment, 1);
            // Straights stay lines; arcs and spirals are densified into polylines.
            foreach (Seg s in r.Path.Segs)
            {
                if (s.IsLine) d.Line(LayerAlignment, s.A, s.B);
                else d.Poly(LayerAlignment, new Path2(new[] { s }).Sample(0.01));
            }
            foreach (DesignPI pi in p.ToPIs())
                if (pi.Name != null) d.Text(LayerAlignment, pi.Name, pi.Point, p.TextHeight, 0, DHAlign.Left, DVAlign.Bottom);
            IrWriter.Write(tr, db, d, new V2(0, 0), p.Id, RoleAlignment);
        }

        public static void DrawStakes(Transaction tr, Database db, RoadProject p, List<Stake> stakes)
        {
            Erase(tr, db, p.Id, RoleStakes);
            var d = new TkdDrawing();
            d.Layer(LayerStakes, 3);
            double h = p.TextHeight;
            foreach (Stake s in stakes)
            {
                // The tick is square to the centreline; the name reads outward from its left end.
                V2 n = V2.Polar(s.Direction).Perp;
                d.Line(LayerStakes, s.Point - n * h, s.Point + n * h);
                d.Text(LayerStakes, s.Name, s.Point + n * (1.5 * h), h, s.Direction * 180.0 / Math.PI + 90, DHAlign.Left, DVAlign.Middle);
            }
            IrWriter.Write(tr, db, d, new V2(0, 0), p.Id, RoleStakes);
        }
    }
}
