using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.ExcelTable {
    /// <summary>
    /// A simple 2D point with a closeness test, so the chaining step does not depend on
    /// AutoCAD geometry types (the caller extracts these from drawn paths).
    /// </summary>
    public struct P2 {
        public double X;
        public double Y;
        public P2(double x, double y) { X = x; Y = y; }

        /// <summary>
        /// This is a per-axis box test, not a distance: each coordinate may differ by up to tol.
        /// </summary>
        public bool Near(P2 o, double tol) =>
            Math.Abs(X - o.X) <= tol && Math.Abs(Y - o.Y) <= tol;
    }

    /// <summary>
    /// Joins path polylines into whole lines by end-point adjacency.
    /// </summary>
    public static class PolylineChainer {
        /// <summary>
        /// Greedily stitches a set of 2D paths into maximal chains: starting from one path,
        /// repeatedly attach any remaining path with an end matching either end of the
        /// current chain (reversing as needed), until none attach. Returns one point list per
        /// resulting chain. A path that never attaches becomes its own chain.
        /// </summary>
        public static List<List<P2>> Chain(IEnumerable<List<P2>> paths, double tol) {
            // Each path is copied, so the caller's lists are never changed. Paths with fewer than
            // two points are dropped.
            var remaining = paths.Where(p => p != null && p.Count >= 2).Select(p => p.ToList()).ToList();
            var chains = new List<List<P2>>();
            while (remaining.Count > 0) {
                var cur = remaining[0];
                remaining.RemoveAt(0);
                bool attached = true;
                while (attached && remaining.Count > 0) {
                    attached = false;
                    for (int i = 0; i < remaining.Count; i++) {
                        var cand = remaining[i];
                        // The ends are re-read for each candidate because the chain grows.
                        var curHead = cur[0];
                        var curTail = cur[cur.Count - 1];
                        // The shared end point is skipped so it appears only once. A path matched
                        // at its far end is reversed first.
                        if (curTail.Near(cand[0], tol)) cur.AddRange(cand.Skip(1));
                        else if (curTail.Near(cand[cand.Count - 1], tol)) cur.AddRange(cand.AsEnumerable().Reverse().Skip(1));
                        else if (curHead.Near(cand[cand.Count - 1], tol)) cur.InsertRange(0, cand.Take(cand.Count - 1));
                        else if (curHead.Near(cand[0], tol)) cur.InsertRange(0, cand.AsEnumerable().Reverse().Take(cand.Count - 1));
                        else continue;
                        // After an attach, the scan restarts from the first remaining path, so
                        // input order decides which of several matches joins first.
                        remaining.RemoveAt(i);
                        attached = true;
                        break;
                    }
                }
                chains.Add(cur);
            }
            return chains;
        }

        /// <summary>True when the chain is closed: its two endpoints coincide within tol.</summary>
        public static bool IsClosed(List<P2> chain, double tol) =>
            chain.Count > 2 && chain[0].Near(chain[chain.Count - 1], tol);
    }
}
