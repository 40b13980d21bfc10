using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Geometries;
using NetTopologySuite.Triangulate;

namespace MIVELIA.Tin
{
    /// <summary>
    /// Mặt TIN (TIN surface): lưới tam giác có chỉ số tra cứu không gian.
    /// Toạ độ nội bộ lưu dưới dạng toạ độ thế giới - OX/OY để triangulator làm việc với
    /// độ chính xác dấu phẩy động 64 bit trên giá trị nhỏ, tránh sai số do hệ toạ độ lớn (UTM).
    /// </summary>
    public sealed class TinSurface
    {
        /// <summary>Gốc dời trục X (toạ độ thế giới X − OX = toạ độ nội bộ). Bằng tọa độ X nhỏ nhất của đầu vào.</summary>
        public double OX;

        /// <summary>Gốc dời trục Y (toạ độ thế giới Y − OY = toạ độ nội bộ). Bằng tọa độ Y nhỏ nhất của đầu vào.</summary>
        public double OY;

        /// <summary>
        /// Coordinates are internal, meaning world minus OX/OY; Z is not shifted.
        /// </summary>
        private double[] vx;
        private double[] vy;
        private double[] vz;
        /// <summary>
        /// Three vertex indices per triangle, in CCW order after OrientCcw.
        /// </summary>
        private int[] tri;
        /// <summary>
        /// The neighbour across edge k of triangle t, or -1 on the boundary.
        /// </summary>
        private int[] nb;

        // Cạnh duy nhất + danh sách cạnh biên (boundary), xây dựng sau khi tam giác hoá.
        private int[] edgeA, edgeB;
        private List<int> boundaryEdges = new List<int>();

        // Chỉ số không gian dạng lưới đồng đều: cellStart/cellItems.
        private double gx0, gy0, cell;
        private int gnx, gny;
        private int[] cellStart;
        private int[] cellItems;

        /// <summary>Số đỉnh mặt TIN.</summary>
        public int VertexCount => vx?.Length ?? 0;

        /// <summary>Số tam giác.</summary>
        public int TriangleCount => tri == null ? 0 : tri.Length / 3;

        /// <summary>Chỉ số đỉnh ứng với từng điểm đầu vào (-1 nếu điểm bị loại).</summary>
        public int[] InputToVertex { get; private set; } = new int[0];

        /// <summary>Trùng lặp có Z xung đột (cần người dùng xem xét).</summary>
        public List<DupConflict> Conflicts { get; } = new List<DupConflict>();

        /// <summary>
        /// Holds the forced-point count and triangulation errors, in the language chosen by
        /// CoreText.English.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>Cao độ Z nhỏ nhất.</summary>
        public double MinZ { get; private set; }

        /// <summary>Cao độ Z lớn nhất.</summary>
        public double MaxZ { get; private set; }

        /// <summary>
        /// Dựng mặt TIN: điểm trùng lặp/NaN bị loại, các trùng lặp có Z khác nhau được ghi nhận vào Conflicts.
        /// </summary>
        public static TinSurface Build(IList<TPoint> input, TinBuildOptions opt = null)
        {
            opt = opt ?? new TinBuildOptions();
            var s = new TinSurface();
            s.BuildCore(input, opt);
            return s;
        }

        void BuildCore(IList<TPoint> input, TinBuildOptions opt)
        {

            var clean = new List<TPoint>(input.Count);
            InputToVertex = new int[input.Count];
            // The same tolerance drives deduplication, breakline segment skipping and the midpoint
            // stop length.
            double tol = Math.Max(1e-9, opt.DedupTol);
            var hash = new PointHash(tol);
            for (int i = 0; i < input.Count; i++)
            {
                var p = input[i];
                if (double.IsNaN(p.X) || double.IsNaN(p.Y) || double.IsNaN(p.Z)) { InputToVertex[i] = -1; continue; }
                int found = hash.Find(p.X, p.Y);
                // A duplicate within tol maps to the vertex kept first. Its Z is counted as a
                // conflict only when it differs by more than 1e-6; smaller differences merge
                // silently. KeptIndex is the first input position that maps to the vertex, which
                // is the input that created it.
                if (found >= 0)
                {
                    InputToVertex[i] = found; // cùng đỉnh
                    // Ghi nhận xung đột Z. Đỉnh gặp trước được giữ lại (first-wins).
                    if (Math.Abs(clean[found].Z - p.Z) > 1e-6)
                        Conflicts.Add(new DupConflict { KeptIndex = Array.IndexOf(InputToVertex, found), DroppedIndex = i, Kept = clean[found], Dropped = p });
                    continue;
                }
                // The index is taken before Add, so the vertex index equals the point's position
                // in clean, which SetVertices preserves.
                InputToVertex[i] = clean.Count;
                hash.Add(p.X, p.Y, clean.Count);
                clean.Add(p);
            }
            if (clean.Count > 0) { OX = clean.Min(p => p.X); OY = clean.Min(p => p.Y); }

            // Breakline: điểm thiếu Z được nội suy từ mặt thô, các điểm được thêm vào tập đỉnh,
            // sau đó các đoạn breakline được ép thành cạnh bằng cách chèn trung điểm.
            var localBreak = new List<List<TPoint>>();
            // The list is copied, so appending boundary rings never changes the caller's
            // opt.Breaklines.
            var breakAll = new List<List<TPoint>>(opt.Breaklines ?? new List<List<TPoint>>());
            // Đa giác biên/lỗ hợp lệ (từ 3 đỉnh) nằm trọn trên mặt thô được dùng làm breakline khép kín.
            TinSurface plain = null;
            var bndPolys = (opt.Boundaries ?? new List<List<TPoint>>())
                .Concat(opt.Holes ?? new List<List<TPoint>>())
                .Where(r => r != null && r.Count >= 3).ToList();
            if (bndPolys.Count > 0 && clean.Count >= 3)
            {
                // This surface has no breaklines or boundaries, so the recursive Build cannot
                // recurse again. It is used only to supply Z values and the on-surface test.
                plain = Build(clean, new TinBuildOptions { DedupTol = tol });
                foreach (var ring in bndPolys)
                {
                    // A ring is forced as edges only if every vertex lies on the unconstrained
                    // surface. Rings partly outside are still used for clipping below.
                    if (ring.All(p => plain.GetZ(p.X, p.Y).HasValue))
                    {
                        // Z is set to NaN so ring vertices take their elevation from the surface
                        // rather than from the ring's own Z.
                        var closed = ring.Select(p => new TPoint(p.X, p.Y, double.NaN)).ToList();
                        if (closed[0].Dist2d(closed[closed.Count - 1]) > tol) closed.Add(closed[0]);
                        breakAll.Add(closed);
                    }
                }
            }
            if (breakAll.Count > 0)
            {
                foreach (var b in breakAll)
                {
                    if (b == null || b.Count < 2) continue;
                    var nb2 = new List<TPoint>(b.Count);
                    foreach (var q in b)
                    {
                        double z = q.Z;
                        if (double.IsNaN(z))
                        {
                            if (plain == null) plain = Build(clean, new TinBuildOptions { DedupTol = tol });
                            // Points outside the hull take Z from the nearest boundary edge,
                            // clamped to that edge. Z stays NaN only when there are no edges and
                            // more than one vertex.
                            z = plain.GetZ(q.X, q.Y) ?? plain.GetZNearestEdge(q.X, q.Y, false, true) ?? double.NaN;
                        }
                        // Points without a usable Z are dropped, so the breakline then joins its
                        // neighbours directly across the gap.
                        if (!double.IsNaN(z)) nb2.Add(new TPoint(q.X, q.Y, z));
                    }
                    if (nb2.Count >= 2) localBreak.Add(nb2);
                }
                // Thêm các điểm breakline vào tập đỉnh (không đổi toạ độ)
                foreach (var staged in localBreak)
                    foreach (var p in staged)
                        if (hash.Find(p.X, p.Y) < 0)
                        {
                            // A breakline point within tol of an existing vertex is not added;
                            // that vertex keeps its own Z.
                            hash.Add(p.X, p.Y, clean.Count);
                            clean.Add(p);
                        }
            }
            // Tách breakline thành các đoạn hai điểm.
            var pieces = new List<List<TPoint>>();
            // Segments no longer than tol are not forced as edges.
            foreach (var b in localBreak)
                for (int i = 0; i + 1 < b.Count; i++)
                    if (b[i].Dist2d(b[i + 1]) > tol) pieces.Add(new List<TPoint> { b[i], b[i + 1] });

            // Tam giác hoá có ép cạnh: mỗi vòng chèn trung điểm vào các đoạn chưa thành cạnh,
            // tối đa 12 vòng chèn.
            var tris = new List<int>();
            int forced = 0;
            // Each pass rebuilds vertices and retriangulates from scratch, then checks which
            // breakline pieces are still missing as edges.
            for (int pass = 0; ; pass++)
            {
                SetVertices(clean);
                tris.Clear();
                var byKey = clean.Count >= 3 ? Triangulate(tris) : null;
                // A null map means fewer than 3 vertices. Then the constraint pass has nothing to
                // work on.
                if (pieces.Count == 0 || byKey == null) break;
                var haveEdge = new HashSet<long>();
                for (int i = 0; i < tris.Count; i += 3)
                {
                    haveEdge.Add(EKey(tris[i], tris[i + 1]));
                    haveEdge.Add(EKey(tris[i + 1], tris[i + 2]));
                    haveEdge.Add(EKey(tris[i + 2], tris[i]));
                }
                bool changed = false;
                foreach (var piece in pieces)
                {
                    for (int j = 0; j + 1 < piece.Count; j++)
                    {
                        var a0 = piece[j]; var b0 = piece[j + 1];
                        // Keys are built with the same world−origin subtraction as SetVertices, so
                        // they match vertex coordinates bit for bit. A piece is skipped when
                        // either endpoint has no exact vertex or the edge already exists.
                        if (!byKey.TryGetValue(new XYKey(a0.X - OX, a0.Y - OY), out int ia) || !byKey.TryGetValue(new XYKey(b0.X - OX, b0.Y - OY), out int ib) || haveEdge.Contains(EKey(ia, ib))) continue;
                        const int PassLimit = 12;
                        // Subdivision stops after 12 passes or once a segment is shorter than
                        // 4·tol. With tol = 0.001, a 0.004 segment would get a midpoint 0.002 from
                        // each end, still beyond tol, so new midpoints never merge into their own
                        // endpoints. Once the pass limit is reached no point is added, so the loop
                        // ends.
                        if (pass >= PassLimit || a0.Dist2d(b0) < 4 * tol) continue;
                        // Midpoint Z is the linear average of the segment ends, not a value read
                        // from the surface.
                        var m = new TPoint((a0.X + b0.X) / 2.0, (a0.Y + b0.Y) / 2.0, (a0.Z + b0.Z) / 2.0);
                        // The piece list is split in place. The index skips the new midpoint, and
                        // both halves are checked against the next triangulation.
                        piece.Insert(j + 1, m); j++; // bỏ qua trung điểm vừa chèn, hai đoạn mới được xét ở vòng sau
                        if (hash.Find(m.X, m.Y) < 0) { hash.Add(m.X, m.Y, clean.Count); clean.Add(m); forced++; changed = true; }
                    }
                }
                if (!changed) break;
            }

            if (forced > 0) Warnings.Add(CoreText.English
                ? $"Breaklines: inserted {forced} extra points to force edges."
                : $"Đường gãy: đã chèn {forced} điểm phụ để ép cạnh.");

            tri = tris.ToArray();
            // Triangles must be CCW before adjacency and pocket filling, because FillHullPockets
            // reads boundary edges as CCW successor links. Locate's walk and Area2d's sign also
            // depend on this orientation.
            OrientCcw();
            BuildAdjacency();
            // Filler triangles are appended with arbitrary winding and make nb stale, so
            // orientation and adjacency are both redone.
            if (FillHullPockets()) { OrientCcw(); BuildAdjacency(); } // lấp các hốc lõm trên biên

            bool clipped = false;
            // Clipping uses the caller's rings in world coordinates, whether or not they were
            // forced as edges.
            if ((opt.Boundaries?.Count ?? 0) > 0 || (opt.Holes?.Count ?? 0) > 0)
                clipped |= ClipByBoundaries(opt.Boundaries, opt.Holes);
            // Removing triangles renumbers them, so nb must be rebuilt before PeelLongEdges reads
            // it.
            if (clipped) BuildAdjacency();
            // Peeling runs after clipping, so long edges exposed by clipping are peeled too.
            if (opt.MaxEdge > 0 && PeelLongEdges(opt.MaxEdge)) BuildAdjacency();

            // Edges and the grid are built last, from the final triangle set; every query below
            // depends on them.
            BuildEdges();
            BuildGrid();
        }

        void SetVertices(List<TPoint> pts)
        {
            int n = pts.Count;
            vx = new double[n]; vy = new double[n]; vz = new double[n];
            for (int i = 0; i < n; i++) { vx[i] = pts[i].X - OX; vy[i] = pts[i].Y - OY; vz[i] = pts[i].Z; }
            // Min and max Z are taken over all vertices, including any later left without
            // triangles by clipping or peeling.
            MinZ = n > 0 ? vz.Min() : 0;
            MaxZ = n > 0 ? vz.Max() : 0;
        }

        /// <summary>Khoá tra cứu đỉnh theo toạ độ nội bộ X,Y.</summary>
        readonly struct XYKey : IEquatable<XYKey>
        {
            private readonly double x, y;
            public XYKey(double x, double y) { this.x = x; this.y = y; }

            public override int GetHashCode()
            {
                unchecked { return x.GetHashCode() * 397 ^ y.GetHashCode(); }
            }
            public bool Equals(XYKey o) => x == o.x && y == o.y;
            public override bool Equals(object obj) => obj is XYKey o && Equals(o);
        }

        /// <summary>Tam giác hoá Delaunay. Trả về bảng tra chỉ số đỉnh theo toạ độ nội bộ để xử lý breakline.</summary>
        Dictionary<XYKey, int> Triangulate(List<int> tris)
        {
            int n = vx.Length;
            var byKey = new Dictionary<XYKey, int>(n);
            var coords = new Coordinate[n];
            for (int i = 0; i < n; i++)
            {
                coords[i] = new CoordinateZ(vx[i], vy[i], vz[i]);
                // Vertices were deduplicated within tol, so keys are unique and later indices
                // never overwrite earlier ones.
                byKey[new XYKey(vx[i], vy[i])] = i;
            }

            var factory = new GeometryFactory();
            GeometryCollection tri;
            try
            {
                var b = new DelaunayTriangulationBuilder();
                b.SetSites(factory.CreateMultiPointFromCoords(coords));
                // Each triangle is a closed polygon ring, so its first three coordinates are the
                // corners.
                tri = (GeometryCollection)b.GetTriangles(factory);
            }
            catch (Exception ex) { Warnings.Add(CoreText.English ? $"Triangulation error: {ex.Message}" : $"Lỗi tam giác hóa: {ex.Message}"); return byKey; }

            for (int g = 0; g < tri.NumGeometries; g++)
            {
                var c = tri.GetGeometryN(g).Coordinates;
                if (c.Length < 3) continue;
                // NTS triangles are matched back to vertex indices by exact internal XY. Any
                // triangle with an unmatched corner is dropped.
                if (!byKey.TryGetValue(new XYKey(c[0].X, c[0].Y), out int a) || !byKey.TryGetValue(new XYKey(c[1].X, c[1].Y), out int b) || !byKey.TryGetValue(new XYKey(c[2].X, c[2].Y), out int cc)) continue;
                if (a == b || b == cc || a == cc) continue; // bỏ tam giác suy biến
                tris.Add(a); tris.Add(b); tris.Add(cc);
            }
            return byKey;
        }

        /// <summary>Lấp các hốc lõm giữa biên TIN và bao lồi bằng ear clipping.</summary>
        bool FillHullPockets()
        {
            int n = TriangleCount;
            if (n == 0) return false;
            // Maps each boundary vertex to the next boundary vertex. With CCW triangles, this
            // walks the boundary with the mesh on the left.
            var succ = new Dictionary<int, int>();
            for (int t = 0; t < n; t++)
                for (int k = 0; k < 3; k++)
                    if (nb[3 * t + k] < 0)
                        succ[tri[3 * t + k]] = tri[3 * t + (k + 1) % 3]; // đỉnh biên kế tiếp theo chiều ngược kim đồng hồ

            // Mỗi cạnh bao lồi không trùng cạnh biên là miệng một hốc lõm.
            var hull = ConvexHull(succ.Keys.ToList());
            // A hull edge that is not itself a boundary edge spans a pocket. Walking succ from a
            // to b gives the pocket outline, and the hull edge b→a closes it.
            var filler = new List<int>();
            for (int i = 0; i < hull.Count; i++)
            {
                int a = hull[i], b = hull[(i + 1) % hull.Count];
                if (succ.TryGetValue(a, out int nxt) && nxt == b) continue; // cạnh biên trùng bao lồi
                var poly = new List<int> { a };
                int cur = a; bool closed = false;
                // The guard limits the walk to the number of boundary vertices, so a broken or
                // looping chain cannot run forever.
                for (int guard = 0; guard < succ.Count; guard++)
                {
                    if (!succ.TryGetValue(cur, out cur)) break;
                    poly.Add(cur);
                    if (cur == b) { closed = true; break; }
                }
                if (closed && poly.Count >= 3) EarClip(poly, filler);
            }
            if (filler.Count == 0) return false;
            // The new triangles are appended after the existing ones; nb is not updated here.
            tri = tri.Concat(filler).ToArray();
            return true;
        }

        /// <summary>Bao lồi của danh sách đỉnh theo thuật toán Andrew's monotone chain.</summary>
        List<int> ConvexHull(List<int> ids)
        {
            // Monotone chain. Pass 0 builds the lower hull; pass 1 uses the reversed order to
            // build the upper hull.
            var pts = ids.OrderBy(i => vx[i]).ThenBy(i => vy[i]).ToList();
            if (pts.Count < 3) return pts;
            var h = new List<int>();
            for (int pass = 0; pass < 2; pass++)
            {
                // The pop condition uses start, so the upper chain never pops points of the lower
                // chain.
                int start = h.Count;
                foreach (int p in pts)
                {
                    while (h.Count >= start + 2 && Orient(vx[h[h.Count - 2]], vy[h[h.Count - 2]], vx[h[h.Count - 1]], vy[h[h.Count - 1]], vx[p], vy[p]) <= 0) h.RemoveAt(h.Count - 1);
                    // A turn that is not strictly left (<= 0) pops the last point, so collinear
                    // points are never kept as hull vertices.
                    h.Add(p);
                }
                // The last point of each chain is the first point of the next and is removed to
                // avoid duplicates. The result is CCW.
                h.RemoveAt(h.Count - 1); pts.Reverse();
            }
            return h;
        }

        /// <summary>Ear clipping đơn giản cho hốc nhỏ. Nếu đa giác không hợp lệ/không phải đơn giản thì giữ nguyên phần đã cắt đến thời điểm đó.</summary>
        void EarClip(List<int> poly, List<int> output)
        {
            var p = new List<int>(poly);
            double area = 0;
            for (int i = 0; i < p.Count; i++)
            {
                int a = p[i], b = p[(i + 1) % p.Count];
                area += vx[a] * vy[b] - vx[b] * vy[a];
            }
            // The sign normalises winding, so convex corners give a positive cross product for
            // either orientation of the outline.
            int sign = Math.Sign(area);
            double maxAbs = 0;
            foreach (var idx in p) maxAbs = Math.Max(maxAbs, Math.Abs(vx[idx] - vx[p[0]]) + Math.Abs(vy[idx] - vy[p[0]]));
            // The tolerance scales with the squared extent; maxAbs is the Manhattan distance from
            // the first vertex. For an extent of 100 it is 1e-8.
            double areaTol = 1e-12 * Math.Max(1.0, maxAbs * maxAbs);
            // A polygon with near-zero signed area is left unfilled.
            if (Math.Abs(area) < areaTol) return;
            int guard = 0;
            while (p.Count > 3 && guard++ < 10000)
            {
                int best = -1, collinear = -1;
                for (int i = 0; i < p.Count && best < 0; i++)
                {
                    int iprev = p[(i + p.Count - 1) % p.Count], ia = p[i], inext = p[(i + 1) % p.Count];
                    double cross = sign * Orient(vx[iprev], vy[iprev], vx[ia], vy[ia], vx[inext], vy[inext]);
                    if (cross <= areaTol)
                    {
                        // The first collinear corner is kept as a fallback. Removing it emits no
                        // triangle but still shrinks the polygon.
                        if (Math.Abs(cross) <= areaTol && collinear < 0) collinear = i;
                        continue;
                    }
                    bool empty = true;
                    for (int j = 0; j < p.Count; j++)
                    {
                        int iw = p[j];
                        if (iw == iprev || iw == ia || iw == inext) continue;
                        // The test includes points on the ear's edges, so a vertex touching the
                        // ear rejects it.
                        if (sign * Orient(vx[iprev], vy[iprev], vx[ia], vy[ia], vx[iw], vy[iw]) >= -areaTol &&
                            sign * Orient(vx[ia], vy[ia], vx[inext], vy[inext], vx[iw], vy[iw]) >= -areaTol &&
                            sign * Orient(vx[inext], vy[inext], vx[iprev], vy[iprev], vx[iw], vy[iw]) >= -areaTol) { empty = false; break; }
                    }
                    if (empty) best = i;
                }
                if (best < 0) best = collinear;
                if (best < 0) break; // đa giác không phải đơn giản / lỗi số
                int ip = p[(best + p.Count - 1) % p.Count], ia2 = p[best], inx = p[(best + 1) % p.Count];
                // Degenerate ears are not emitted, but their vertex is still removed.
                if (Math.Abs(Orient(vx[ip], vy[ip], vx[ia2], vy[ia2], vx[inx], vy[inx])) > areaTol) { output.Add(ip); output.Add(ia2); output.Add(inx); }
                p.RemoveAt(best);
            }
            if (p.Count == 3 && Math.Abs(Orient(vx[p[0]], vy[p[0]], vx[p[1]], vy[p[1]], vx[p[2]], vy[p[2]])) > areaTol) { output.Add(p[0]); output.Add(p[1]); output.Add(p[2]); }
        }

        /// <summary>Orient: positive cho CCW.</summary>
        static double Orient(double ax, double ay, double bx, double by, double cx, double cy)
            => (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);

        /// <summary>Đổi thứ tự đỉnh tam giác khi Orient < 0 (chiều kim đồng hồ) — luôn về CCW (counter-clockwise).</summary>
        void OrientCcw()
        {
            for (int i = 0; i < tri.Length; i += 3)
            {
                int a = tri[i], b = tri[i + 1], c = tri[i + 2];
                if (Orient(vx[a], vy[a], vx[b], vy[b], vx[c], vy[c]) < 0)
                {
                    // Swapping the last two corners flips the winding. Collinear triangles (Orient
                    // = 0) are left as they are.
                    tri[i + 1] = c; tri[i + 2] = b;
                }
            }
        }

        /// <summary>Mã hoá 2 chỉ số đỉnh của một cạnh (chỉ số nhỏ ở 32 bit cao), dùng làm khoá hashmap.</summary>
        static long EKey(int a, int b) => a < b ? ((long)a << 32 | (uint)b) : ((long)b << 32 | (uint)a);

        /// <summary>
        /// nb[t*3 + k] là tam giác hàng xóm tại cạnh (k, k+1); nếu là -1 thì là cạnh biên.
        /// </summary>
        void BuildAdjacency()
        {
            int n = TriangleCount;
            nb = new int[tri.Length];
            for (int i = 0; i < nb.Length; i++) nb[i] = -1;
            var open = new Dictionary<long, int>(tri.Length);
            for (int t = 0; t < n; t++)
                for (int k = 0; k < 3; k++)
                {
                    long key = EKey(tri[3 * t + k], tri[3 * t + (k + 1) % 3]);
                    // open maps an edge key to the slot 3t+k of the first triangle seen. The
                    // second triangle sharing that edge links both slots, and the entry is
                    // removed.
                    if (open.TryGetValue(key, out int other)) { nb[3 * t + k] = other / 3; nb[other] = t; open.Remove(key); }
                    else open[key] = 3 * t + k;
                }
        }

        /// <summary>Loại các tam giác có remove[t] = true.</summary>
        void RemoveTriangles(bool[] remove)
        {
            // Surviving triangles are renumbered, which invalidates nb; callers rebuild it.
            var keep = new List<int>(tri.Length);
            for (int t = 0; t < TriangleCount; t++)
                if (!remove[t]) { keep.Add(tri[3 * t]); keep.Add(tri[3 * t + 1]); keep.Add(tri[3 * t + 2]); }
            tri = keep.ToArray();
        }

        /// <summary>Loại tam giác có trọng tâm nằm ngoài mọi biên ngoài hoặc nằm trong một lỗ.</summary>
        bool ClipByBoundaries(List<List<TPoint>> outer, List<List<TPoint>> holes)
        {
            var polys = (outer ?? new List<List<TPoint>>()).Where(p => p.Count >= 3).Select(p => p.Select(q => new TPoint(q.X - OX, q.Y - OY, 0)).ToList()).ToList();
            var holesW = (holes ?? new List<List<TPoint>>()).Where(p => p.Count >= 3).Select(p => p.Select(q => new TPoint(q.X - OX, q.Y - OY, 0)).ToList()).ToList();
            var remove = new bool[TriangleCount];
            bool any = false;
            for (int t = 0; t < TriangleCount; t++)
            {
                int a = tri[3 * t], b = tri[3 * t + 1], c = tri[3 * t + 2];
                double cx = (vx[a] + vx[b] + vx[c]) / 3, cy = (vy[a] + vy[b] + vy[c]) / 3;
                // With no outer rings, every triangle counts as inside unless its centroid lies in
                // a hole.
                bool inside = polys.Count == 0 || polys.Any(p => Geo.InPolygon(cx, cy, p));
                if (inside && holesW.Any(p => Geo.InPolygon(cx, cy, p))) inside = false;
                if (!inside) { remove[t] = true; any = true; }
            }
            if (any) RemoveTriangles(remove);
            return any;
        }

        /// <summary>Bóc dần từ biên vào các tam giác có cạnh biên dài hơn maxEdge.</summary>
        bool PeelLongEdges(double maxEdge)
        {
            int n = TriangleCount;
            var remove = new bool[n];
            var q = new Queue<int>();
            // Only triangles touching the current boundary are seeded. Long interior edges are
            // never removed unless peeling reaches them.
            for (int t = 0; t < n; t++)
                for (int k = 0; k < 3; k++)
                    if (nb[3 * t + k] < 0) { q.Enqueue(t); break; }

            double m2 = maxEdge * maxEdge;
            bool any = false;
            while (q.Count > 0)
            {
                int t = q.Dequeue();
                if (remove[t]) continue;
                bool bad = false;
                for (int k = 0; k < 3 && !bad; k++)
                {
                    int o = nb[3 * t + k];
                    // An edge is exposed if it has no neighbour or its neighbour is already
                    // removed, so removal spreads inward.
                    if (o >= 0 && !remove[o]) continue;
                    int i1 = tri[3 * t + k], i2 = tri[3 * t + (k + 1) % 3];
                    if ((vx[i1] - vx[i2]) * (vx[i1] - vx[i2]) + (vy[i1] - vy[i2]) * (vy[i1] - vy[i2]) > m2) bad = true;
                }
                if (!bad) continue;
                remove[t] = true; any = true;
                for (int k = 0; k < 3; k++)
                {
                    int o = nb[3 * t + k];
                    // Remaining neighbours are requeued because removing t may expose one of their
                    // long edges. Duplicate queue entries are skipped at the top of the loop.
                    if (o >= 0 && !remove[o]) q.Enqueue(o);
                }
            }
            if (any) RemoveTriangles(remove);
            return any;
        }

        /// <summary>Tạo edgeA/edgeB và danh sách cạnh biên từ tam giác. Khi không có tam giác, nối các đỉnh theo trục trải rộng nhất.</summary>
        void BuildEdges()
        {
            var a = new List<int>();
            var b = new List<int>();
            boundaryEdges = new List<int>();
            for (int t = 0; t < TriangleCount; t++)
                for (int k = 0; k < 3; k++)
                {
                    int other = nb[3 * t + k];
                    // Each interior edge is emitted once, by the lower-numbered of its two
                    // triangles. Edges are stored with the smaller vertex first.
                    if (other >= 0 && other < t) continue; // mỗi cạnh trong xuất hiện 2 lần
                    int i1 = tri[3 * t + k], i2 = tri[3 * t + (k + 1) % 3];
                    // boundaryEdges holds positions in edgeA/edgeB, not vertex indices.
                    if (other < 0) boundaryEdges.Add(a.Count);
                    a.Add(Math.Min(i1, i2));
                    b.Add(Math.Max(i1, i2));
                }
            if (TriangleCount == 0 && VertexCount >= 2)
            {
                double spanX = vx.Max() - vx.Min(), spanY = vy.Max() - vy.Min();
                // With no triangles, vertices are chained along the wider axis and all links are
                // marked as boundary. This lets edge-based Z lookups still work on collinear or
                // two-point data.
                var order = Enumerable.Range(0, VertexCount).OrderBy(i => spanX >= spanY ? vx[i] : vy[i]).ToArray();
                for (int i = 0; i + 1 < order.Length; i++) { boundaryEdges.Add(a.Count); a.Add(order[i]); b.Add(order[i + 1]); }
            }
            edgeA = a.ToArray(); edgeB = b.ToArray();
        }

        /// <summary>Dựng lưới chỉ số không gian: mỗi ô giữ danh sách tam giác có hộp bao chạm ô đó.</summary>
        void BuildGrid()
        {
            int n = TriangleCount;
            if (n == 0) { gnx = gny = 0; return; }
            double minX = vx.Min(), minY = vy.Min(), maxX = vx.Max(), maxY = vy.Max();
            // The 1e-6 floor keeps the division finite when all vertices share one X or one Y.
            double w = Math.Max(maxX - minX, 1e-6), h = Math.Max(maxY - minY, 1e-6);
            // A cell holds roughly 1.5² triangles' worth of area. For a 100×100 extent with 2000
            // triangles, cell ≈ 3.35 and the grid is 30×30.
            cell = Math.Sqrt(w * h / n) * 1.5;
            if (cell <= 0 || double.IsNaN(cell)) cell = Math.Max(w, h);
            while ((w / cell + 1) * (h / cell + 1) > 4e6) cell *= 1.5;
            gx0 = minX; gy0 = minY;
            gnx = (int)(w / cell) + 1;
            gny = (int)(h / cell) + 1;
            // This is a counting-sort layout. After the prefix sum, cell c's items lie in
            // cellItems from counts[c] up to counts[c+1].
            var counts = new int[gnx * gny + 1];
            for (int t = 0; t < n; t++) ForEachCell(t, c => counts[c + 1]++);
            for (int k = 1; k < counts.Length; k++) counts[k] += counts[k - 1];
            cellStart = counts;
            cellItems = new int[counts[counts.Length - 1]];
            // A working copy of the start offsets serves as write cursors, so cellStart stays
            // intact.
            var fill = (int[])counts.Clone();
            for (int t = 0; t < n; t++) { int tt = t; ForEachCell(t, c => cellItems[fill[c]++] = tt); }
        }

        /// <summary>Gọi act cho từng ô lưới mà hộp bao của tam giác t chạm tới.</summary>
        void ForEachCell(int t, Action<int> act)
        {
            int a = tri[3 * t], b = tri[3 * t + 1], c = tri[3 * t + 2];
            int i0 = CellX(Math.Min(vx[a], Math.Min(vx[b], vx[c])));
            int i1 = CellX(Math.Max(vx[a], Math.Max(vx[b], vx[c])));
            int j0 = CellY(Math.Min(vy[a], Math.Min(vy[b], vy[c])));
            int j1 = CellY(Math.Max(vy[a], Math.Max(vy[b], vy[c])));
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                    act(j * gnx + i);
        }

        /// <summary>
        /// Clamps to the grid, so out-of-range coordinates fall into edge cells.
        /// </summary>
        int CellX(double x) => Math.Max(0, Math.Min(gnx - 1, (int)((x - gx0) / cell)));
        int CellY(double y) => Math.Max(0, Math.Min(gny - 1, (int)((y - gy0) / cell)));

        // ------------------------------------------------------------------ truy cập toạ độ

        /// <summary>Toạ độ thế giới của đỉnh i.</summary>
        public TPoint Vertex(int i) => new TPoint(vx[i] + OX, vy[i] + OY, vz[i]);
        public int TriVertex(int t, int k) => tri[3 * t + k];
        public int Neighbor(int t, int k) => nb[3 * t + k];
        /// <summary>Toạ độ đỉnh tam giác t theo thế giới.</summary>
        public TPoint[] TriangleWorld(int t)
            => new[] { Vertex(tri[3 * t]), Vertex(tri[3 * t + 1]), Vertex(tri[3 * t + 2]) };

        /// <summary>Số cạnh.</summary>
        public int EdgeCount => edgeA?.Length ?? 0;

        /// <summary>Cạnh e: chỉ số hai đỉnh.</summary>
        public (int A, int B) Edge(int e) => (edgeA[e], edgeB[e]);

        /// <summary>Chỉ số các cạnh biên.</summary>
        public IEnumerable<int> BoundaryEdgeIds => boundaryEdges;

        // ------------------------------------------------------------------ chỉ mục không gian

        /// <summary>Tìm tam giác chứa điểm (toạ độ thế giới); trả -1 nếu ngoài mặt TIN. hint là tam giác khởi đầu dự đoán.</summary>
        public int Locate(double wx, double wy, ref int hint)
        {
            int n = TriangleCount;
            if (n == 0) return -1;
            double x = wx - OX, y = wy - OY;
            // The tolerance scales with cell², so it stays proportional to typical triangle size.
            double eps = 1e-9 * Math.Max(1.0, cell * cell);

            // On success, hint is set to the containing triangle, so the next nearby query starts
            // its walk there.
            if (hint >= 0 && hint < n)
            {
                int t = hint;
                // Walks toward the edge with the most negative orientation, which needs CCW
                // triangles. It stops after 64 steps or at the mesh boundary, then falls back to
                // the grid.
                for (int guard = 0; guard < 64; guard++)
                {
                    int i0 = tri[3 * t], i1 = tri[3 * t + 1], i2 = tri[3 * t + 2];
                    double d0 = Orient(vx[i0], vy[i0], vx[i1], vy[i1], x, y);
                    double d1 = Orient(vx[i1], vy[i1], vx[i2], vy[i2], x, y);
                    double d2 = Orient(vx[i2], vy[i2], vx[i0], vy[i0], x, y);
                    if (d0 >= -eps && d1 >= -eps && d2 >= -eps) { hint = t; return t; }
                    int k = d0 <= d1 && d0 <= d2 ? 0 : (d1 <= d2 ? 1 : 2);
                    int next = nb[3 * t + k];
                    if (next < 0) break;
                    t = next;
                }
            }

            // A quick reject for points far outside the grid. The exact cell range is checked
            // next.
            if (x < gx0 - cell || y < gy0 - cell || x > gx0 + (gnx + 1) * cell || y > gy0 + (gny + 1) * cell) return -1;
            int cx = (int)Math.Floor((x - gx0) / cell), cy = (int)Math.Floor((y - gy0) / cell);
            if (cx < 0 || cy < 0 || cx >= gnx || cy >= gny) return -1;
            int c = cy * gnx + cx;
            // Only triangles listed in the point's own cell are tested.
            for (int q = cellStart[c]; q < cellStart[c + 1]; q++)
            {
                int t = cellItems[q];
                if (InTri(t, x, y, eps)) { hint = t; return t; }
            }
            return -1;
        }

        /// <summary>Tra tam giác chứa điểm, không có tam giác khởi đầu.</summary>
        public int Locate(double wx, double wy)
        {
            int hint = -1;
            return Locate(wx, wy, ref hint);
        }

        bool InTri(int t, double x, double y, double eps)
        {
            int i0 = tri[3 * t], i1 = tri[3 * t + 1], i2 = tri[3 * t + 2];
            return Orient(vx[i0], vy[i0], vx[i1], vy[i1], x, y) >= -eps
                && Orient(vx[i1], vy[i1], vx[i2], vy[i2], x, y) >= -eps
                && Orient(vx[i2], vy[i2], vx[i0], vy[i0], x, y) >= -eps;
        }

        // ------------------------------------------------------------------ nội suy & Z

        /// <summary>Độ dốc Z (dZ/dx, dZ/dy) trên tam giác t.</summary>
        public void Gradient(int t, out double gx, out double gy)
        {
            int i0 = tri[3 * t], i1 = tri[3 * t + 1], i2 = tri[3 * t + 2];
            double ax = vx[i1] - vx[i0], ay = vy[i1] - vy[i0];
            double bx = vx[i2] - vx[i0], by = vy[i2] - vy[i0];
            double det = ax * by - bx * ay;
            // A degenerate triangle reports zero slope.
            if (Math.Abs(det) < 1e-18) { gx = gy = 0; return; }
            double az = vz[i1] - vz[i0], bz = vz[i2] - vz[i0];
            gx = (az * by - bz * ay) / det;
            gy = (ax * bz - bx * az) / det;
        }

        /// <summary>Nội suy Z tuyến tính trên tam giác t tại toạ độ thế giới; tam giác suy biến trả Z trung bình.</summary>
        public double InterpolateZ(int t, double wx, double wy)
        {
            double x = wx - OX, y = wy - OY;
            int i0 = tri[3 * t], i1 = tri[3 * t + 1], i2 = tri[3 * t + 2];
            double det = (vx[i1] - vx[i0]) * (vy[i2] - vy[i0]) - (vx[i2] - vx[i0]) * (vy[i1] - vy[i0]);
            // A degenerate triangle has no plane, so the average corner Z is returned.
            if (Math.Abs(det) < 1e-18) return (vz[i0] + vz[i1] + vz[i2]) / 3;
            // These are barycentric weights of corners 1 and 2. A point outside the triangle gets
            // the extended plane value.
            double l1 = ((x - vx[i0]) * (vy[i2] - vy[i0]) - (vx[i2] - vx[i0]) * (y - vy[i0])) / det;
            double l2 = ((vx[i1] - vx[i0]) * (y - vy[i0]) - (x - vx[i0]) * (vy[i1] - vy[i0])) / det;
            return vz[i0] + l1 * (vz[i1] - vz[i0]) + l2 * (vz[i2] - vz[i0]);
        }

        /// <summary>Giá trị Z tại toạ độ thế giới — null nếu ngoài mặt TIN.</summary>
        public double? GetZ(double wx, double wy) { int h = -1; return GetZ(wx, wy, ref h); }
        public double? GetZ(double wx, double wy, ref int hint)
        {
            int t = Locate(wx, wy, ref hint);
            return t < 0 ? (double?)null : InterpolateZ(t, wx, wy);
        }

        /// <summary>Cạnh gần điểm nhất (chỉ cạnh biên nếu boundaryOnly). t là tham số chiếu trên cạnh (chưa giới hạn về [0,1]), dist là khoảng cách.</summary>
        public int NearestEdge(double wx, double wy, bool boundaryOnly, out double t, out double dist)
        {
            double x = wx - OX, y = wy - OY;
            t = 0;
            dist = double.MaxValue;
            int best = -1;
            var edgeRange = boundaryOnly ? boundaryEdges : Enumerable.Range(0, EdgeCount);
            foreach (int e in edgeRange)
            {
                int a = edgeA[e], b = edgeB[e];
                double dx = vx[b] - vx[a], dy = vy[b] - vy[a];
                double len2 = dx * dx + dy * dy;
                // t is left unclamped so callers may extrapolate. The distance uses the projection
                // clamped to the edge, and a zero-length edge projects to its first vertex.
                double u = len2 < 1e-24 ? 0 : ((x - vx[a]) * dx + (y - vy[a]) * dy) / len2;
                double u1 = Math.Max(0, Math.Min(1, u));
                double ex = vx[a] + u1 * dx - x;
                double ey = vy[a] + u1 * dy - y;
                double d = ex * ex + ey * ey;
                if (d < dist) { dist = d; best = e; t = u; }
            }
            dist = Math.Sqrt(dist);
            return best;
        }

        /// <summary>Giá trị Z nội suy (hoặc ngoại suy nếu extend) theo cạnh gần nhất.</summary>
        public double? GetZNearestEdge(double wx, double wy, bool extend, bool boundaryOnly = true)
        {
            int e = NearestEdge(wx, wy, boundaryOnly, out double t, out double dist);
            // With no edges, a surface of exactly one vertex still returns that vertex's Z.
            if (e < 0) return VertexCount == 1 ? vz[0] : (double?)null;
            if (!extend) t = Math.Max(0, Math.Min(1, t));
            return vz[edgeA[e]] + t * (vz[edgeB[e]] - vz[edgeA[e]]);
        }

        /// <summary>Đỉnh gần nhất trong bán kính r (toạ độ thế giới); -1 nếu không có.</summary>
        public int NearestVertex(double wx, double wy, double r)
        {
            double x = wx - OX, y = wy - OY, r2 = r * r;
            int best = -1;
            double bd = double.MaxValue;
            if (TriangleCount == 0)
            {
                for (int i = 0; i < VertexCount; i++)
                {
                    double d = (vx[i] - x) * (vx[i] - x) + (vy[i] - y) * (vy[i] - y);
                    if (d < bd && d <= r2) { bd = d; best = i; }
                }
                return best;
            }
            // Only vertices of triangles listed in cells overlapping the search square are
            // considered. With triangles present, a vertex used by no triangle is never found.
            int i0 = (int)Math.Floor((x - r - gx0) / cell), i1 = (int)Math.Floor((x + r - gx0) / cell);
            int j0 = (int)Math.Floor((y - r - gy0) / cell), j1 = (int)Math.Floor((y + r - gy0) / cell);
            for (int j = Math.Max(0, j0); j <= Math.Min(gny - 1, j1); j++)
                for (int i = Math.Max(0, i0); i <= Math.Min(gnx - 1, i1); i++)
                {
                    int c = j * gnx + i;
                    for (int q = cellStart[c]; q < cellStart[c + 1]; q++)
                    {
                        int t = cellItems[q];
                        for (int k = 0; k < 3; k++)
                        {
                            int v = tri[3 * t + k];
                            double d = (vx[v] - x) * (vx[v] - x) + (vy[v] - y) * (vy[v] - y);
                            if (d < bd && d <= r2) { bd = d; best = v; }
                        }
                    }
                }
            return best;
        }

        /// <summary>Chỉ số các tam giác nằm trong các ô lưới chạm hộp bao (toạ độ thế giới), mỗi tam giác một lần.</summary>
        public IEnumerable<int> TrianglesInBox(double wminx, double wminy, double wmaxx, double wmaxy)
        {
            if (TriangleCount == 0) yield break;
            double minx = wminx - OX, miny = wminy - OY, maxx = wmaxx - OX, maxy = wmaxy - OY;
            // Results are candidates from overlapping cells, not exact box intersections.
            if (maxx < gx0 || maxy < gy0 || minx > gx0 + gnx * cell || miny > gy0 + gny * cell) yield break;
            int i0 = CellX(minx), i1 = CellX(maxx), j0 = CellY(miny), j1 = CellY(maxy);
            var seen = new HashSet<int>();
            for (int j = j0; j <= j1; j++)
                for (int i = i0; i <= i1; i++)
                {
                    int c = j * gnx + i;
                    for (int q = cellStart[c]; q < cellStart[c + 1]; q++)
                        if (seen.Add(cellItems[q])) yield return cellItems[q];
                }
        }

        // ------------------------------------------------------------------------ dọc trên mặt TIN

        /// <summary>Giao điểm của đoạn p0-p1 với các cạnh tam giác: tham số S trong [0,1] từ p0 và toạ độ thế giới (có Z), sắp tăng theo S.</summary>
        public List<(double S, TPoint Point)> SegmentCrossings(TPoint p0, TPoint p1)
        {
            var res = new List<(double S, TPoint Point)>();
            if (TriangleCount == 0) return res;
            double x0 = p0.X - OX, y0 = p0.Y - OY, x1 = p1.X - OX, y1 = p1.Y - OY;
            double ux = x1 - x0, uy = y1 - y0;
            var seen = new HashSet<long>();
            foreach (int t in TrianglesInBox(Math.Min(p0.X, p1.X), Math.Min(p0.Y, p1.Y), Math.Max(p0.X, p1.X), Math.Max(p0.Y, p1.Y)))
            {
                for (int k = 0; k < 3; k++)
                {
                    int i1 = tri[3 * t + k], i2 = tri[3 * t + (k + 1) % 3];
                    long key = EKey(i1, i2);
                    if (seen.Contains(key)) continue;
                    int a = Math.Min(i1, i2), b = Math.Max(i1, i2);
                    double bx = vx[b] - vx[a], by = vy[b] - vy[a];
                    double den = ux * by - uy * bx;
                    // Edges parallel to the segment are skipped, so collinear overlaps give no
                    // crossing points.
                    if (Math.Abs(den) < 1e-18) continue;
                    double wx0 = vx[a] - x0, wy0 = vy[a] - y0;
                    double sParam = (wx0 * by - wy0 * bx) / den; // trên đoạn đang xét, 0 = p0
                    double u = (wx0 * uy - wy0 * ux) / den;      // trên cạnh tam giác
                    // The 1e-12 margins keep crossings exactly at segment ends or at triangle
                    // corners.
                    if (sParam < -1e-12 || sParam > 1.0 + 1e-12 || u < -1e-12 || u > 1.0 + 1e-12) continue;
                    // The edge is marked only when it crosses, so a missed edge may be retested
                    // from another triangle without adding duplicates.
                    seen.Add(key);
                    res.Add((Math.Max(0, Math.Min(1, sParam)), new TPoint(vx[a] + u * bx + OX, vy[a] + u * by + OY, vz[a] + u * (vz[b] - vz[a]))));
                }
            }
            res.Sort((m, n) => m.S.CompareTo(n.S));
            var dedup = new List<(double S, TPoint Point)>(res.Count);
            foreach (var h in res)
            {
                // A crossing through a shared vertex is reported by several edges; consecutive
                // points within 1e-6 are collapsed.
                if (dedup.Count > 0 && dedup[dedup.Count - 1].Point.Dist2d(h.Point) <= 1e-6) continue;
                dedup.Add(h);
            }
            return dedup;
        }

        /// <summary>
        /// Lấy mẫu trắc dọc theo polyline: các giao điểm với cạnh tam giác và các điểm cách đều step (nếu step > 0).
        /// Điểm ngoài mặt TIN có Z = NaN.
        /// </summary>
        public List<TPoint> SampleProfile(IList<TPoint> polyline, double step = 0)
        {
            var res = new List<TPoint>();
            int hint = -1;
            // All samples share one hint, so each lookup starts its walk near the previous point.
            TPoint Wrap(double x, double y) => new TPoint(x, y, GetZ(x, y, ref hint) ?? double.NaN);
            for (int s = 0; s + 1 < polyline.Count; s++)
            {
                var p0 = polyline[s]; var p1 = polyline[s + 1];
                double len = p0.Dist2d(p1);
                var crossings = new List<(double, TPoint)>();
                foreach (var c in SegmentCrossings(p0, p1)) crossings.Add(c);
                // Spacing restarts at each vertex. For a 25 m segment with step 10, samples fall
                // at 10 and 20, and 25 itself is excluded by the −1e-6 bound.
                if (step > 1e-6 && len > step)
                    for (double d = step; d < len - 1e-6; d += step)
                    {
                        double f = d / len;
                        crossings.Add((f, Wrap(p0.X + f * (p1.X - p0.X), p0.Y + f * (p1.Y - p0.Y))));
                    }
                crossings.Sort((a, b) => a.Item1.CompareTo(b.Item1));
                void Add(TPoint p) { if (res.Count == 0 || res[res.Count - 1].Dist2d(p) > 1e-6) res.Add(p); }
                // Each segment adds only its start point. The end is added only for the last
                // segment, so shared vertices are not doubled.
                Add(Wrap(p0.X, p0.Y));
                foreach (var c in crossings) Add(c.Item2);
                if (s + 2 == polyline.Count) Add(Wrap(p1.X, p1.Y));
            }
            // A single-point polyline gives one sample; an empty one gives none.
            if (polyline.Count == 1) res.Add(Wrap(polyline[0].X, polyline[0].Y));
            return res;
        }

        // ------------------------------------------------------------------------ đường đẳng cao

        /// <summary>Danh sách cao độ đường đồng mức trong khoảng [MinZ, MaxZ] với bước step, tính từ baseLevel.</summary>
        public List<double> Levels(double step, double baseLevel = 0)
        {
            var lv = new List<double>();
            if (step <= 0 || VertexCount == 0) return lv;
            // Example: MinZ 12.3, MaxZ 17.8, step 2, base 1 gives i from 6 to 8, so levels 13, 15,
            // 17. The 1e-9 keeps a level equal to MinZ or MaxZ despite rounding.
            long from = (long)Math.Ceiling((MinZ - baseLevel) / step - 1e-9);
            long to = (long)Math.Floor((MaxZ - baseLevel) / step + 1e-9);
            // Rounding to 6 decimals removes accumulated error such as 0.30000000000000004.
            for (long i = from; i <= to; i++) lv.Add(Math.Round(baseLevel + i * step, 6));
            return lv;
        }

        /// <summary>Dựng đường đồng mức cho các cao độ cho trước: đường hở bắt đầu từ biên, còn lại là đường khép kín.</summary>
        public List<ContourLine> Contours(IList<double> levels)
        {
            var result = new List<ContourLine>();
            if (TriangleCount == 0 || levels == null || levels.Count == 0) return result;
            // Với mỗi cao độ, mỗi tam giác bị cắt cho một đoạn nối hai cạnh (khoá cạnh).
            var sorted = levels.OrderBy(x => x).ToArray();
            var perLevel = new List<(long E0, long E1)>[sorted.Length];
            for (int t = 0; t < TriangleCount; t++)
            {
                int i0 = tri[3 * t], i1 = tri[3 * t + 1], i2 = tri[3 * t + 2];
                double lo = Math.Min(vz[i0], Math.Min(vz[i1], vz[i2]));
                double hi = Math.Max(vz[i0], Math.Max(vz[i1], vz[i2]));
                // Flat triangles produce no contour segments.
                if (hi <= lo) continue;
                int first = LowerBound(sorted, lo);
                for (int k = first; k < sorted.Length && sorted[k] <= hi; k++)
                {
                    double L = sorted[k];
                    // Counting Z == L as above avoids double segments when a level passes exactly
                    // through a vertex.
                    bool b0 = vz[i0] >= L, b1 = vz[i1] >= L, b2 = vz[i2] >= L;
                    if (b0 == b1 && b1 == b2) continue;
                    long e1 = 0, e2 = 0;
                    int found = 0;
                    if (b0 != b1) { e1 = EKey(i0, i1); found++; }
                    if (b1 != b2) { if (found == 0) e1 = EKey(i1, i2); else e2 = EKey(i1, i2); found++; }
                    if (b2 != b0) { if (found == 0) e1 = EKey(i2, i0); else e2 = EKey(i2, i0); found++; }
                    // Three flags that are not all equal always differ on exactly two edges.
                    if (found != 2) continue;
                    (perLevel[k] ?? (perLevel[k] = new List<(long, long)>())).Add((e1, e2));
                }
            }
            for (int k = 0; k < sorted.Length; k++)
            {
                var list = perLevel[k];
                if (list == null) continue;
                double L = sorted[k];
                var byEdge = new Dictionary<long, List<int>>(list.Count * 2);
                for (int i = 0; i < list.Count; i++)
                {
                    AddTo(byEdge, list[i].E0, i);
                    AddTo(byEdge, list[i].E1, i);
                }
                var usedSeg = new bool[list.Count];
                // An edge key with one segment lies on the surface boundary, so open lines are
                // traced from there first. Everything left afterwards forms loops.
                foreach (var kv in byEdge)
                {
                    if (kv.Value.Count != 1 || usedSeg[kv.Value[0]]) continue;
                    result.Add(Trace(list, byEdge, usedSeg, kv.Value[0], kv.Key, L, false));
                }
                for (int i = 0; i < list.Count; i++)
                {
                    if (usedSeg[i]) continue;
                    result.Add(Trace(list, byEdge, usedSeg, i, list[i].E0, L, true));
                }
            }
            return result;
        }

        /// <summary>Thêm chỉ số đoạn i vào danh sách của khoá cạnh k.</summary>
        static void AddTo(Dictionary<long, List<int>> d, long k, int i)
        {
            if (!d.TryGetValue(k, out var l)) d[k] = l = new List<int>(2);
            l.Add(i);
        }

        /// <summary>Chỉ số phần tử đầu tiên của mảng <paramref name="a"/> (đã sắp tăng) có giá trị ≥ <paramref name="v"/> (lower_bound).</summary>
        static int LowerBound(double[] a, double v)
        {
            int lo = 0, hi = a.Length;
            while (lo < hi) { int m = (lo + hi) / 2; if (a[m] < v) lo = m + 1; else hi = m; }
            return lo;
        }

        /// <summary>Dò một đường đồng mức bắt đầu từ đoạn start tại cạnh startEdge.</summary>
        ContourLine Trace(List<(long E0, long E1)> list, Dictionary<long, List<int>> byEdge, bool[] used, int start, long startEdge, double L, bool closed)
        {
            var line = new ContourLine { Level = L };
            long curEdge = startEdge;
            int seg = start;
            line.Points.Add(CrossPoint(curEdge, L));
            while (seg >= 0 && !used[seg])
            {
                used[seg] = true;
                // The next edge is the segment's other edge; tracing continues through the unused
                // segment that shares it.
                long nextEdge = list[seg].E0 == curEdge ? list[seg].E1 : list[seg].E0;
                var p = CrossPoint(nextEdge, L);
                if (p.Dist2d(line.Points[line.Points.Count - 1]) > 1e-9) line.Points.Add(p);
                curEdge = nextEdge;
                seg = -1;
                foreach (int s in byEdge[curEdge])
                    if (!used[s]) { seg = s; break; }
            }
            // A line counts as closed only if it was started as a loop and returned to its start
            // edge.
            line.Closed = closed && line.Points.Count > 2 && curEdge == startEdge;
            return line;
        }

        /// <summary>Điểm có cao độ L trên cạnh mang khoá key (toạ độ thế giới).</summary>
        TPoint CrossPoint(long key, double L)
        {
            // The smaller vertex index sits in the high 32 bits, so a is always the lower index.
            int a = (int)(key >> 32), b = (int)(key & 0xFFFFFFFF);
            double dz = vz[b] - vz[a];
            // A flat edge crossing the level uses the edge midpoint.
            double t = Math.Abs(dz) < 1e-15 ? 0.5 : (L - vz[a]) / dz;
            t = Math.Max(0, Math.Min(1, t));
            return new TPoint(vx[a] + t * (vx[b] - vx[a]) + OX, vy[a] + t * (vy[b] - vy[a]) + OY, L);
        }

        // ------------------------------------------------------------------ lọc outlier


        /// <summary>Danh sách đỉnh kề của từng đỉnh (theo cạnh).</summary>
        public List<int>[] VertexNeighbors()
        {
            var nbv = new List<int>[VertexCount];
            for (int i = 0; i < nbv.Length; i++) nbv[i] = new List<int>();
            // Neighbours come from edges, so in the no-triangle case they follow the axis chain.
            for (int e = 0; e < EdgeCount; e++) { nbv[edgeA[e]].Add(edgeB[e]); nbv[edgeB[e]].Add(edgeA[e]); }
            return nbv;
        }

        /// <summary>Tìm đỉnh có Z lệch khỏi trung vị Z các đỉnh kề quá max(k·1.4826·MAD, minDelta).</summary>
        /// <returns>Danh sách <c>(chỉ mục đỉnh, delta)</c>.</returns>
        public List<(int Index, double Delta)> FindOutliers(double k = 3, double minDelta = 0.5)
        {
            var result = new List<(int, double)>();
            var nbv = VertexNeighbors();
            for (int i = 0; i < VertexCount; i++)
            {
                var nbz = nbv[i].Select(j => vz[j]).OrderBy(z => z).ToList();
                // Vertices with fewer than 3 neighbours are not tested.
                if (nbz.Count < 3) continue;
                double med = Median(nbz);
                var dev = Median(nbz.Select(z => Math.Abs(z - med)).OrderBy(z => z).ToList());
                double delta = vz[i] - med;
                // 1.4826·MAD estimates the standard deviation for normally distributed data.
                // Example: neighbours 10, 10.2, 10.4 and vertex Z 12 give median 10.2 and MAD 0.2.
                // The threshold is max(0.89, 0.5), and a delta of 1.8 is flagged.
                if (Math.Abs(delta) > Math.Max(k * 1.4826 * dev, minDelta)) result.Add((i, delta));
            }
            return result;
        }

        /// <summary>
        /// The list must be sorted and non-empty.
        /// </summary>
        private static double Median(List<double> s)
            => s.Count % 2 == 1 ? s[s.Count / 2] : 0.5 * (s[s.Count / 2 - 1] + s[s.Count / 2]);

        // ------------------------------------------------------------------------ diện tích

        /// <summary>Diện tích mặt bằng (2D) của mặt TIN.</summary>
        public double Area2d()
        {
            double a = 0;
            for (int t = 0; t < TriangleCount; t++)
            {
                int i0 = tri[3 * t], i1 = tri[3 * t + 1], i2 = tri[3 * t + 2];
                // Triangles are CCW, so each term is non-negative. Internal coordinates do not
                // change the area.
                a += 0.5 * Orient(vx[i0], vy[i0], vx[i1], vy[i1], vx[i2], vy[i2]);
            }
            return a;
        }
    }
}
