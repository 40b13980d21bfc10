using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Linemerge;
using NetTopologySuite.Operation.Union;
using NetTopologySuite.Precision;

namespace MIVELIA.Tin {
    /// <summary>Một mảnh đa giác (hệ cục bộ) nằm dưới một mặt phẳng trên và một mặt phẳng dưới.</summary>
    public sealed class Piece {
        public List<TPoint> Poly;
        public double[] Top, Bottom; // bộ ba phẳng z = a + bx + cy
        public double F(TPoint p) => TinVolume.Eval(Top, p) - TinVolume.Eval(Bottom, p);
    }

    public sealed class CutFillMap {
        public List<List<List<TPoint>>> Cut = new List<List<List<TPoint>>>();
        public List<List<List<TPoint>>> Fill = new List<List<List<TPoint>>>();
        public List<List<TPoint>> ZeroLines = new List<List<TPoint>>();
    }

    public static class TinAnalysis {
        /// <summary>
        /// Shoelace area, positive for counter-clockwise order. The modulo wrap closes the ring,
        /// and a repeated closing point adds a zero term. Example: the unit square taken
        /// counter-clockwise gives 1.
        /// </summary>
        public static double SignedArea(IList<TPoint> p) {
            double a = 0;
            for (int i = 0; i < p.Count; i++) { TPoint u = p[i], v = p[(i + 1) % p.Count]; a += u.X * v.Y - v.X * u.Y; }
            return a / 2;
        }

        // Tách một đa giác phẳng bất kỳ (lồi hoặc lõm) thành danh sách tam giác bằng cắt góc (ear clipping),
        // không thêm điểm mới. Đỉnh suy biến không cắt được tai thì bị bỏ.
        public static List<List<TPoint>> TriangulatePolygon(IList<TPoint> polygon) {
            List<List<TPoint>> tris = new List<List<TPoint>>();
            List<TPoint> pts = polygon.ToList();
            // bỏ đỉnh lặp (kể cả điểm đóng vòng)
            if (pts.Count > 1 && pts[0].Dist2d(pts[pts.Count - 1]) < 1e-9) pts.RemoveAt(pts.Count - 1);
            // Backward loop, so removing index i leaves the lower indices still to be checked
            // unchanged.
            for (int i = pts.Count - 1; i > 0; i--) if (pts[i].Dist2d(pts[i - 1]) < 1e-9) pts.RemoveAt(i);
            if (pts.Count < 3) return tris;
            double ox = pts[0].X, oy = pts[0].Y;
            // Cross products are taken relative to the first vertex to limit cancellation with
            // large world coordinates. Emitted triangles still use the unshifted points from pts.
            List<TPoint> p = pts.Select(t => new TPoint(t.X - ox, t.Y - oy, t.Z)).ToList();
            double s = Math.Sign(SignedArea(p));
            // Multiplying by the winding sign makes O > 0 mean a convex corner for either
            // orientation. A zero-area ring yields no triangles.
            if (s == 0) return tris;
            // eps scales with extent squared because cross products are areas. Example: an extent
            // of 1000 gives eps = 1e-6.
            double scale = p.Max(t => Math.Abs(t.X) + Math.Abs(t.Y)), eps = 1e-12 * Math.Max(1.0, scale * scale);
            double O(TPoint a, TPoint b, TPoint c) => s * TinVolume.Cross(a, b, c);
            List<int> idx = Enumerable.Range(0, p.Count).ToList();
            // The counter bounds the loop at 100000 passes even if no progress is made.
            for (int g = 0; idx.Count > 3 && g++ < 100000; ) {
                int clip = -1;
                for (int i = 0; i < idx.Count && clip < 0; i++) {
                    TPoint a = p[idx[(i + idx.Count - 1) % idx.Count]], b = p[idx[i]], c = p[idx[(i + 1) % idx.Count]];
                    // Reflex and near-collinear corners cannot be ears.
                    if (O(a, b, c) <= eps) continue;
                    bool tai = true;
                    foreach (int vi in idx) {
                        TPoint q = p[vi];
                        if (vi == idx[(i + idx.Count - 1) % idx.Count] || vi == idx[i] || vi == idx[(i + 1) % idx.Count]) continue;
                        // Any other vertex inside or on the candidate triangle, within eps,
                        // rejects it.
                        if (O(a, b, q) >= -eps && O(b, c, q) >= -eps && O(c, a, q) >= -eps) { tai = false; break; }
                    }
                    if (tai) clip = i;
                }
                // When no ear exists, the most degenerate corner (smallest |cross|) is dropped
                // without emitting a triangle, so its sliver of area is lost.
                if (clip < 0) {
                    clip = Enumerable.Range(0, idx.Count).OrderBy(i => Math.Abs(TinVolume.Cross(p[idx[(i + idx.Count - 1) % idx.Count]], p[idx[i]], p[idx[(i + 1) % idx.Count]]))).First();
                    idx.RemoveAt(clip);
                    continue;
                }
                int k = idx[(clip + idx.Count - 1) % idx.Count], l = idx[clip], m = idx[(clip + 1) % idx.Count];
                tris.Add(new List<TPoint> { pts[k], pts[l], pts[m] });
                idx.RemoveAt(clip);
            }
            // The last three vertices are emitted only if they are not collinear.
            if (idx.Count == 3 && Math.Abs(TinVolume.Cross(p[idx[0]], p[idx[1]], p[idx[2]])) > eps) tris.Add(new List<TPoint> { pts[idx[0]], pts[idx[1]], pts[idx[2]] });
            return tris;
        }

        /// <summary>Điểm trong đa giác (<see cref="Geo.InPolygon"/>).</summary>
        public static bool InPolygon(double x, double y, IList<TPoint> poly) => Geo.InPolygon(x, y, poly);

        /// <summary>Giao đa giác với đường thẳng ngang (<paramref name="horizontal"/> = true: y = c) hoặc thẳng đứng (x = c), trả về các đoạn trong xếp theo tham số.</summary>
        public static List<(double, double)> ScanInside(IList<TPoint> poly, double c, bool horizontal) {
            List<double> xs = new List<double>();
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++) {
                double pv = horizontal ? poly[i].Y : poly[i].X, qv = horizontal ? poly[j].Y : poly[j].X;
                double pu = horizontal ? poly[i].X : poly[i].Y, qu = horizontal ? poly[j].X : poly[j].Y;
                // The half-open test counts a vertex lying exactly on the line once. It never
                // matches an edge parallel to the line, so qv − pv is never zero here.
                if ((pv > c) != (qv > c)) xs.Add(pu + (c - pv) / (qv - pv) * (qu - pu));
            }
            xs.Sort();
            var segs = new List<(double, double)>();
            // Sorted crossings pair up as inside intervals under the even-odd rule. Zero-length
            // intervals are dropped.
            for (int i = 0; i + 1 < xs.Count; i += 2) if (xs[i + 1] - xs[i] > 1e-9) segs.Add((xs[i], xs[i + 1]));
            return segs;
        }

        /// <summary>Chuyển mặt phẳng z = z0 + gx(x − xc) + gy(y − yc) về bộ ba z = a + bx + cy trong hệ cục bộ gốc (ox, oy).</summary>
        static double[] PlaneLocal(SurfaceRef s, double ox, double oy) =>
            new[] { s.Z0 + s.Gx * (ox - s.Xc) + s.Gy * (oy - s.Yc), s.Gx, s.Gy };

        /// <summary>Chia vùng cục bộ theo vế: với TIN, cắt vùng theo từng tam giác giao; với mặt phẳng, giữ nguyên vùng.</summary>
        static IEnumerable<(List<TPoint> loc, double[] abc)> Split(List<TPoint> local, SurfaceRef s, double ox, double oy) {
            if (s.IsPlane) { yield return (local, PlaneLocal(s, ox, oy)); yield break; }
            // The box is converted back to world coordinates because the TIN is queried in world
            // coordinates.
            double bx0 = local.Min(p => p.X) + ox, bx1 = local.Max(p => p.X) + ox, by0 = local.Min(p => p.Y) + oy, by1 = local.Max(p => p.Y) + oy;
            foreach (int t in s.Tin.TrianglesInBox(bx0, by0, bx1, by1)) {
                TPoint[] tri = s.Tin.TriangleWorld(t).Select(p => new TPoint(p.X - ox, p.Y - oy, p.Z)).ToArray();
                // Each cell is the part of the region inside one TIN triangle, so the surface is a
                // single plane over it.
                List<TPoint> cell = TinVolume.ClipConvex(local, tri.ToList());
                if (cell.Count >= 3 && !(Math.Abs(SignedArea(cell)) < 1e-10)) yield return (cell, TinVolume.Plane(tri, 0, 0));
            }
        }

        /// <summary>Chồng hai mặt trên các vùng lồi: mỗi mảnh nhận mặt trên và mặt dưới dạng phẳng.</summary>
        public static List<Piece> Overlay(SurfaceRef top, SurfaceRef bottom, IEnumerable<IList<TPoint>> convexRegion, double ox, double oy) {
            var pieces = new List<Piece>();
            foreach (IList<TPoint> poly in convexRegion) {
                // Z is discarded; heights come only from the plane triples.
                var local = poly.Select(p => new TPoint(p.X - ox, p.Y - oy, 0)).ToList();
                if (local.Count < 3) continue;
                // Top cells are split again by the bottom surface. Every piece then lies in one
                // triangle of each surface, so both surfaces are planar over it.
                foreach (var tp in Split(local, top, ox, oy))
                    foreach (var bp in Split(tp.loc, bottom, ox, oy))
                        pieces.Add(new Piece { Poly = bp.loc, Top = tp.abc, Bottom = bp.abc });
            }
            return pieces;
        }

        /// <summary>Các tam giác của một mặt (TIN) — mỗi tam giác là một đa giác convex để xếp chồng.</summary>
        public static IEnumerable<IList<TPoint>> RegionOf(TinSurface t) { for (int i = 0; i < t.TriangleCount; i++) yield return t.TriangleWorld(i); }

        /// <summary>Một đa giác (lồi hoặc lõm) được tách thành tam giác để xếp chồng.</summary>
        public static List<List<TPoint>> RegionOf(IList<TPoint> polygon) => TriangulatePolygon(polygon);

        /// <summary>Cắt từng miếng lồi của vùng theo hình chữ nhật, giữ phần bên trong.</summary>
        public static List<List<TPoint>> ClipRegionToBox(IEnumerable<IList<TPoint>> region, double x0, double y0, double x1, double y1) {
            var box = new List<TPoint> { new TPoint(x0, y0), new TPoint(x1, y0), new TPoint(x1, y1), new TPoint(x0, y1) };
            var result = new List<List<TPoint>>();
            foreach (IList<TPoint> r in region) {
                var local = r.Select(p => new TPoint(p.X - x0, p.Y - y0)).ToList();
                var bx = box.Select(p => new TPoint(p.X - x0, p.Y - y0)).ToList();
                var clipped = TinVolume.ClipConvex(local, bx);
                if (clipped.Count >= 3 && Math.Abs(SignedArea(clipped)) > 1e-10) result.Add(clipped.Select(p => new TPoint(p.X + x0, p.Y + y0)).ToList());
            }
            return result;
        }

        /// <summary>
        /// topShift raises the top plane uniformly. Fan triangulation from p[0] assumes each piece
        /// is convex, as clip results are. Area also counts triangles where F is zero.
        /// </summary>
        public static VolumeResult Volume(IEnumerable<Piece> pieces, double topShift = 0) {
            var acc = new VolumeResult();
            foreach (Piece pc in pieces) {
                var p = pc.Poly;
                for (int i = 1; i + 1 < p.Count; i++) {
                    double area = Math.Abs(TinVolume.Cross(p[0], p[i], p[i + 1])) * 0.5;
                    if (area < 1e-12) continue;
                    // A positive difference (top above bottom) contributes to fill, a negative one
                    // to cut.
                    TinVolume.PosNeg(area, pc.F(p[0]) + topShift, pc.F(p[i]) + topShift, pc.F(p[i + 1]) + topShift, out double fill, out double cut);
                    acc.Fill += fill; acc.Cut += cut; acc.Area += area;
                }
            }
            return acc;
        }

        /// <summary>Tìm cao độ z0 của mặt thiết kế z = z0 + gx(x − xc) + gy(y − yc) sao cho trong biên đào = k × đắp (chia đôi 80 lần);
        /// <paramref name="uncoveredArea"/> là phần diện tích biên không nằm trên mặt đất hiện trạng.</summary>
        public static double BalanceLevel(TinSurface existing, IList<TPoint> boundary, double gx, double gy,
                                          double xc, double yc, double k, out VolumeResult result, out double uncoveredArea) {
            double ox = boundary[0].X, oy = boundary[0].Y;
            var fullArea = RegionOf(boundary).Sum(t => Math.Abs(SignedArea(t)));
            // The plane is built with z0 = 0 so that the level enters only as topShift. The
            // overlay is computed once and reused by all 80 iterations.
            var overlap = Overlay(SurfaceRef.Plane(0, gx, gy, xc, yc), SurfaceRef.Of(existing), RegionOf(boundary), ox, oy);
            double coveredArea = overlap.Sum(p => Math.Abs(SignedArea(p.Poly)));
            // Clamped at zero because the two area sums come from different clipping and can
            // differ by rounding.
            uncoveredArea = Math.Max(0, fullArea - coveredArea);
            double spanX = boundary.Max(p => p.X) - boundary.Min(p => p.X), spanY = boundary.Max(p => p.Y) - boundary.Min(p => p.Y);
            // The bracket is widened by slope × boundary extent plus one unit beyond the ground
            // height range.
            double lo = existing.MinZ - Math.Abs(gx) * spanX - Math.Abs(gy) * spanY - 1.0, hi = existing.MaxZ + Math.Abs(gx) * spanX + Math.Abs(gy) * spanY + 1.0;
            // A k of zero or less would make the test ignore fill, so k is kept at least 1e-6.
            k = Math.Max(1e-6, k);
            // Raising the level reduces cut and increases fill. Cut above k × fill therefore means
            // the level is too low. Eighty halvings shrink the bracket below double resolution.
            for (int it = 0; it < 80; it++) { double z0 = 0.5 * (lo + hi); var v = Volume(overlap, z0); if (v.Cut - k * v.Fill > 0) lo = z0; else hi = z0; }
            double zStar = 0.5 * (lo + hi);
            result = Volume(overlap, zStar);
            return zStar;
        }

        // ==================== BẢN ĐỒ ĐÀO ĐẮP (cut/fill map) ====================
        //  Mỗi mảnh được tách theo dấu chênh cao f = trên − dưới (f ≥ 0: đắp, f ≤ 0: đào); các miền cùng loại
        //  được gộp lại. Đường f = 0 trong mỗi mảnh là một đoạn thẳng; các đoạn được nối thành ranh đào/đắp.

        /// <summary>Lập bản đồ đào đắp từ các mảnh (hệ cục bộ gốc (ox, oy)): miền đào, miền đắp và đường ranh f = 0; bỏ miền nhỏ hơn <paramref name="minArea"/>.</summary>
        public static CutFillMap BuildCutFillMap(IList<Piece> pieces, double ox, double oy, double minArea = 1e-4) {
            var cf = new CutFillMap();
            // A scale of 1e4 snaps local coordinates to a 0.0001 grid. Edges shared by
            // neighbouring pieces then match exactly for the union and the line merge.
            var factory = new GeometryFactory(new PrecisionModel(1e4));
            var gpr = new GeometryPrecisionReducer(new PrecisionModel(1e4));
            var cutGeoms = new List<Geometry>(); var fillGeoms = new List<Geometry>(); var contour = new List<Geometry>();
            var zeroSeen = new HashSet<string>();
            foreach (Piece pc in pieces) {
                var f = pc.Poly.Select(p => pc.F(p)).ToList();
                var halves = SplitBySign(pc.Poly, f);
                // A vertex with f = 0 goes into both halves, so cut and fill regions touch along
                // the zero line.
                AddPoly(fillGeoms, halves.pos, factory, gpr); AddPoly(cutGeoms, halves.neg, factory, gpr);
                var zero = ZeroSegment(pc.Poly, f);
                if (zero.HasValue) {
                    var line = gpr.Reduce(factory.CreateLineString(new[] { new Coordinate(zero.Value.a.X, zero.Value.a.Y), new Coordinate(zero.Value.b.X, zero.Value.b.Y) }));
                    if (!line.IsEmpty && line.Length >= 1e-6) {
                        // Mỗi đoạn ranh chỉ ghi một lần, khoá không phụ thuộc chiều đoạn.
                        var coords = line.Coordinates;
                        string p0 = coords[0].X.ToString("R") + "," + coords[0].Y.ToString("R");
                        string p1 = coords[coords.Length - 1].X.ToString("R") + "," + coords[coords.Length - 1].Y.ToString("R");
                        // Ordering the two endpoint strings makes the key the same for either
                        // direction. "R" keeps the snapped values exact.
                        var key = string.CompareOrdinal(p0, p1) < 0 ? p0 + "|" + p1 : p1 + "|" + p0;
                        if (zeroSeen.Add(key)) contour.Add(line);
                    }
                }
            }
            cf.Fill = ToRings(Union(fillGeoms), ox, oy, minArea); cf.Cut = ToRings(Union(cutGeoms), ox, oy, minArea);
            // The merger joins segments that share snapped endpoints into longer polylines.
            var lm = new LineMerger(); foreach (Geometry g in contour) if (!g.IsEmpty && g.Length > 1e-6) lm.Add(g);
            foreach (LineString ls in lm.GetMergedLineStrings()) cf.ZeroLines.Add(ls.Coordinates.Select(c => new TPoint(c.X + ox, c.Y + oy)).ToList());
            return cf;
        }

        static Geometry Union(List<Geometry> gs) {
            if (gs.Count == 0) return null;
            try { return UnaryUnionOp.Union(gs); }
            catch (Exception) { return CascadedPolygonUnion.Union(gs.Select(g => g.Buffer(0)).ToList()); }
        }

        static void AddPoly(List<Geometry> list, List<TPoint> poly, GeometryFactory gf, GeometryPrecisionReducer reducer) {
            if (poly == null || poly.Count < 3 || Math.Abs(SignedArea(poly)) < 1e-10) return;
            var cs = poly.Select(p => new Coordinate(p.X, p.Y)).ToList(); cs.Add(cs[0]);
            // Làm tròn theo lưới chính xác và chỉ giữ đa giác có diện tích dương.
            var g = reducer.Reduce(gf.CreatePolygon(cs.ToArray())); if (!g.IsEmpty && g.Area > 0) list.Add(g);
        }

        static List<List<List<TPoint>>> ToRings(Geometry g, double ox, double oy, double minArea) {
            var result = new List<List<List<TPoint>>>(); if (g == null) return result;
            // Only Polygon members are kept. minArea is in squared local units.
            for (int i = 0; i < g.NumGeometries; i++) if (g.GetGeometryN(i) is Polygon pg && pg.Area >= minArea) {
                var rings = new List<List<TPoint>> { Ring(pg.ExteriorRing, ox, oy) };
                foreach (LineString h in pg.InteriorRings) rings.Add(Ring(h, ox, oy));
                result.Add(rings);
            }
            return result;
        }

        static List<TPoint> Ring(LineString r, double ox, double oy) {
            var pts = r.Coordinates.Select(c => new TPoint(c.X + ox, c.Y + oy)).ToList();
            // NTS rings repeat their first point at the end; callers get open rings.
            if (pts.Count > 1 && pts[0].Dist2d(pts[pts.Count - 1]) < 1e-9) pts.RemoveAt(pts.Count - 1);
            return pts;
        }

        /// <summary>Tách đa giác theo dấu của f tại các đỉnh: phần f ≥ 0 và phần f ≤ 0, cắt đúng tại f = 0 trên các cạnh đổi dấu.</summary>
        public static (List<TPoint> pos, List<TPoint> neg) SplitBySign(IList<TPoint> poly, IList<double> f) {
            var pos = new List<TPoint>(); var neg = new List<TPoint>();
            for (int i = 0; i < poly.Count; i++) {
                int j = (i + 1) % poly.Count; var p = poly[i]; var q = poly[j]; double a = f[i], b = f[j];
                if (a >= 0) pos.Add(p);
                if (a <= 0) neg.Add(p);
                // t is where linear f reaches zero. Example: a = 2, b = −1 gives t = 2/3. Strict
                // signs keep a zero vertex from adding a second point.
                if ((a > 0 && b < 0) || (a < 0 && b > 0)) { double t = a / (a - b); var c = new TPoint(p.X + t * (q.X - p.X), p.Y + t * (q.Y - p.Y)); pos.Add(c); neg.Add(c); }
            }
            return (pos, neg);
        }

        /// <summary>
        /// The difference of two planes is linear, so within a convex piece f = 0 is at most one
        /// segment. A segment is returned only for exactly two distinct points and some vertex
        /// clearly nonzero, so a piece with f ≈ 0 everywhere yields none.
        /// </summary>
        static (TPoint a, TPoint b)? ZeroSegment(IList<TPoint> poly, IList<double> f) { var pts = new List<TPoint>(); bool hasPos = f.Any(v => v > 1e-9), hasNeg = f.Any(v => v < -1e-9); for (int i = 0; i < poly.Count; i++) { int j = (i + 1) % poly.Count; double a = f[i], b = f[j]; if (Math.Abs(a) <= 1e-9) AddUnique(poly[i], ref pts); else if (a > 1e-9 && b < -1e-9) { double t = a / (a - b); AddUnique(new TPoint(poly[i].X + t * (poly[j].X - poly[i].X), poly[i].Y + t * (poly[j].Y - poly[i].Y)), ref pts); } else if (a < -1e-9 && b > 1e-9) { double t = a / (a - b); AddUnique(new TPoint(poly[i].X + t * (poly[j].X - poly[i].X), poly[i].Y + t * (poly[j].Y - poly[i].Y)), ref pts); } } return pts.Count == 2 && pts[0].Dist2d(pts[1]) > 1e-9 && (hasPos || hasNeg) ? (pts[0], pts[1]) : ((TPoint, TPoint)?)null; }

        static void AddUnique(TPoint p, ref List<TPoint> a) { if (!a.Any(q => q.Dist2d(p) < 1e-9)) a.Add(p); }
    }
}
