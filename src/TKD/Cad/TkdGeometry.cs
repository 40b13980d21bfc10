/*
 * Reads AutoCAD entities through a caller's transaction and turns them into plain geometry.
 * ElevationPoints gathers 3D sample points from point-like and linear entities. CurvePoints
 * flattens one curve into XY vertices and reports whether it is closed. CurvesOnLayers finds
 * model-space curves on chosen layers and groups them by layer name. All three open objects
 * read-only and skip entities carrying MIVELIA_TKD xdata, so the caller's transaction must stay
 * open across the calls.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using MIVELIA.Tin;

namespace MIVELIA.TKD.Cad
{
    public static class TkdGeometry
    {
        /// <summary>
        /// Extracts XYZ sample points from points, block references, faces, lines,
        /// 3D polylines and polylines/2D polylines (at their elevation).
        /// </summary>
        public static List<TPoint> ElevationPoints(
            Transaction tr,
            IEnumerable<ObjectId> ids)
        {
            List<TPoint> result = new List<TPoint>();

            // Entities of any type not matched below add nothing to the result.
            foreach (ObjectId id in ids)
            {
                Entity ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
                // Non-entities and entities tagged with MIVELIA_TKD xdata are skipped, so tagged
                // objects never feed back into the samples.
                if (ent == null || ent.GetXDataForApplication("MIVELIA_TKD") != null)
                    continue;

                Action<Point3d> add = delegate(Point3d q) { result.Add(new TPoint(q.X, q.Y, q.Z)); };

                DBPoint dp = ent as DBPoint;
                if (dp != null) { add(dp.Position); continue; }

                BlockReference br = ent as BlockReference;
                // A block reference contributes only its insertion point, not its contents.
                if (br != null) { add(br.Position); continue; }

                Face face = ent as Face;
                if (face != null)
                {
                    // All four corners are added even when two coincide, so duplicate points can
                    // reach the result.
                    for (short i = 0; i < 4; i++) add(face.GetVertexAt(i));
                    continue;
                }

                Line line = ent as Line;
                if (line != null) { add(line.StartPoint); add(line.EndPoint); continue; }

                Polyline3d p3 = ent as Polyline3d;
                if (p3 != null)
                {
                    foreach (ObjectId vid in p3)
                        add(((PolylineVertex3d)tr.GetObject(vid, OpenMode.ForRead)).Position);
                    continue;
                }

                Polyline pl = ent as Polyline;
                if (pl != null)
                {
                    // Lightweight polyline vertices are 2D, so each takes Z from the polyline's
                    // elevation; arc bulges are ignored here.
                    for (int i = 0; i < pl.NumberOfVertices; i++)
                    {
                        var q2 = pl.GetPoint2dAt(i);
                        result.Add(new TPoint(q2.X, q2.Y, pl.Elevation));
                    }
                    continue;
                }

                Polyline2d p2d = ent as Polyline2d;
                if (p2d != null)
                {
                    foreach (ObjectId vid in p2d)
                    {
                        var v = (Vertex2d)tr.GetObject(vid, OpenMode.ForRead);
                        Point3d q3 = v.Position;
                        // The vertex's own Z is replaced by the polyline's elevation.
                        result.Add(new TPoint(q3.X, q3.Y, p2d.Elevation));
                    }
                    continue;
                }
            }

            return result;
        }

        /// <summary>
        /// Sample a curve entity into XY vertices. For Line uses the two endpoints;
        /// for Polyline samples the bulged path, for Polyline3d uses its vertices,
        /// and other curves are sampled by distance along the curve.
        /// </summary>
        public static List<Road.V2> CurvePoints(Transaction tr, Curve c, out bool closed)
        {
            // closed stays false for lines and for every early return before a shape's closed flag
            // is read.
            closed = false;
            var pts = new List<Road.V2>();

            Line ln = c as Line;
            if (ln != null)
            {
                pts.Add(new Road.V2(ln.StartPoint.X, ln.StartPoint.Y));
                pts.Add(new Road.V2(ln.EndPoint.X, ln.EndPoint.Y));
                return pts;
            }

            Polyline lwp = c as Polyline;
            if (lwp != null)
            {
                var raw = new List<Road.V2>();
                var bulges = new List<double>();
                for (int i = 0; i < lwp.NumberOfVertices; i++)
                {
                    var q2 = lwp.GetPoint2dAt(i);
                    raw.Add(new Road.V2(q2.X, q2.Y));
                    bulges.Add(lwp.GetBulgeAt(i));
                }
                closed = lwp.Closed;
                // With fewer than two vertices the raw list is returned unsampled, though closed
                // already reflects the polyline.
                if (raw.Count < 2)
                    return raw;
                /* bulges must not be dropped — they carry the road shape between vertices */
                List<Road.V2> smooth = Road.Path2.FromVertices(raw, bulges, lwp.Closed)
                    .Sample(0.02);
                // Sampling a closed path can end on its start point; that duplicate is dropped so
                // the closing edge is implied, matching the other branches.
                if (closed && smooth.Count > 1 && smooth[0].DistTo(smooth[smooth.Count - 1]) < 1e-9)
                    smooth.RemoveAt(smooth.Count - 1);
                return smooth;
            }

            Polyline3d p3 = c as Polyline3d;
            if (p3 != null)
            {
                foreach (ObjectId vid in p3)
                {
                    Point3d q = ((PolylineVertex3d)tr.GetObject(vid, OpenMode.ForRead)).Position;
                    pts.Add(new Road.V2(q.X, q.Y));
                }
                // Only vertex positions are used; any Z is discarded.
                closed = p3.Closed;
                return pts;
            }

            /* other curves (Arc, Circle, Ellipse, Spline, ...): sample by distance */
            double len;
            // If the length query throws, an empty list is returned and closed stays false.
            try { len = c.GetDistanceAtParameter(c.EndParam) - c.GetDistanceAtParameter(c.StartParam); }
            catch { return pts; }
            if (!(len > 1e-9)) return pts;
            // Segment count is about one per 0.5 units, clamped to 16..5000: a length of 10 gives
            // 20 segments (21 points), a length of 2 gives 4 and is raised to 16.
            int n = Math.Max(16, Math.Min(5000, (int)Math.Ceiling(len / 0.5)));
            for (int i = 0; i <= n; i++)
            {
                Point3d q;
                // Points that fail are skipped, so spacing can be uneven and fewer than n+1 points
                // may result.
                try { q = c.GetPointAtDist(len * i / n); }
                catch { continue; }
                pts.Add(new Road.V2(q.X, q.Y));
            }
            closed = c.Closed;
            if (closed && pts.Count > 1 && pts[0].DistTo(pts[pts.Count - 1]) < 1e-9)
                pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        /// <summary>
        /// All non-erased, non-TKD curves on the given layers, grouped by layer.
        /// </summary>
        public static Dictionary<string, List<ObjectId>> CurvesOnLayers(
            Transaction tr, Database db, ICollection<string> layers)
        {
            // Keys ignore case, so layers differing only in case share one list keyed by the first
            // spelling seen.
            var by = new Dictionary<string, List<ObjectId>>(StringComparer.OrdinalIgnoreCase);
            BlockTableRecord ms = (BlockTableRecord)tr.GetObject(
                SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Erased objects are skipped before being opened.
                if (id.IsErased) continue;
                Curve c = tr.GetObject(id, OpenMode.ForRead) as Curve;
                if (c == null) continue;
                // The comparison ignores case whatever comparer the layers collection itself uses.
                if (!layers.Contains(c.Layer, StringComparer.OrdinalIgnoreCase)) continue;
                if (c.GetXDataForApplication("MIVELIA_TKD") != null) continue;

                List<ObjectId> lst;
                if (!by.TryGetValue(c.Layer, out lst))
                    by[c.Layer] = lst = new List<ObjectId>();
                lst.Add(id);
            }
            // Layers with no matching curves get no key.
            return by;
        }
    }
}
