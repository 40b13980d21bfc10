/*
 * Copies a drawing's layers and items into the model space of an AutoCAD database inside a
 * transaction the caller already has open. Work runs in a fixed order: RoadDraw.EnsureSymbols,
 * then any missing layers, then the text style, then the entities. Each line, polyline or text
 * item is shifted by offset and becomes one entity. Each entity gets XData holding id and role.
 * Nothing is committed here; the return value counts only the entities actually appended.
 */
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using MIVELIA.Road;
using MIVELIA.TKD.Core;
using System;

namespace MIVELIA.TKD.Cad
{
    /// <summary>Viết một TkdDrawing vào Transaction đang mở.</summary>
    public static class IrWriter
    {
        /// <summary>Trả số thực thể đã viết.</summary>
        public static int Write(Transaction tr, Database db, TkdDrawing d, V2 offset, string id,
                                string role)
        {
            RoadDraw.EnsureSymbols(tr, db);

            // layer
            LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            // Layers that already exist are left untouched, so an existing layer keeps its own
            // colour even if the drawing asks for another.
            foreach (DLayer dl in d.Layers)
            {
                if (lt.Has(dl.Name)) continue;
                // The table was opened for read; it is upgraded to write only when the first
                // missing layer is found.
                if (!lt.IsWriteEnabled) lt.UpgradeOpen();
                LayerTableRecord rec = new LayerTableRecord { Name = dl.Name };
                // The colour is clamped to ACI 1..255, so 0 becomes 1 and 300 becomes 255; a layer
                // never gets a ByBlock or ByLayer value.
                rec.Color = Color.FromColorIndex(ColorMethod.ByAci,
                    (short)Math.Max(1, Math.Min(255, dl.Color)));
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }

            TextStyleTable st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            // If no TKD_Arial style exists, text falls back to the database's current text style.
            ObjectId styleId = st.Has("TKD_Arial") ? st["TKD_Arial"] : db.Textstyle;

            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);

            int n = 0;
            foreach (DItem it in d.Items)
            {
                Entity e = null;
                switch (it)
                {
                    case DLine l:
                    {
                        V2 a = l.A + offset, b = l.B + offset;
                        e = new Line(new Point3d(a.X, a.Y, 0), new Point3d(b.X, b.Y, 0));
                    }
                    break;

                    case DPoly p:
                    {
                        // A polyline with fewer than two points is skipped; continue here moves to
                        // the next item, so it is not counted.
                        if (p.Points.Count < 2) continue;
                        Polyline pl = new Polyline(p.Points.Count);
                        for (int i = 0; i < p.Points.Count; i++)
                        {
                            V2 o = p.Points[i] + offset;
                            pl.AddVertexAt(i, new Point2d(o.X, o.Y), 0, 0, 0);
                        }
                        pl.Closed = p.Closed;
                        e = pl;
                    }
                    break;

                    case DText t:
                    {
                        // Null or empty text is skipped the same way and adds nothing to the
                        // count.
                        if (string.IsNullOrEmpty(t.Text)) continue;
                        V2 o = t.At + offset;
                        DBText txt = new DBText
                        {
                            TextString = t.Text, Height = t.Height,
                            Rotation = t.RotationDeg * Math.PI / 180.0,
                            TextStyleId = styleId,
                            HorizontalMode = t.H == DHAlign.Left
                                ? TextHorizontalMode.TextLeft
                                : t.H == DHAlign.Right
                                    ? TextHorizontalMode.TextRight
                                    : TextHorizontalMode.TextCenter,
                            VerticalMode = t.V == DVAlign.Bottom
                                ? TextVerticalMode.TextBottom
                                : t.V == DVAlign.Top
                                    ? TextVerticalMode.TextTop
                                    : TextVerticalMode.TextVerticalMid
                        };
                        // Position and AlignmentPoint get the same point because centred, right,
                        // top or middle modes place text by AlignmentPoint rather than Position.
                        Point3d p = new Point3d(o.X, o.Y, 0);
                        txt.Position = p;
                        txt.AlignmentPoint = p;
                        e = txt;
                    }
                    break;
                }
                // Item types other than line, polyline and text leave e null and are skipped.
                if (e == null) continue;

                e.Layer = it.Layer;
                // 256 is the ACI ByLayer value, so such items get no explicit colour index.
                if (it.Color != 256) e.ColorIndex = it.Color;
                // Group code 1001 (the application name) must come first; the two 1000 strings
                // carry id and role.
                e.XData = new ResultBuffer(
                    new TypedValue(1001, "MIVELIA_TKD"),
                    new TypedValue(1000, id),
                    new TypedValue(1000, role));

                ms.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                // AdjustAlignment runs only after the text is in the database; any failure is
                // swallowed, so the text keeps its set position and is still counted.
                if (e is DBText tt) { try { tt.AdjustAlignment(db); } catch { } }
                n++;
            }
            return n;
        }
    }
}
