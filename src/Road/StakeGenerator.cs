/*
 * Builds the list of survey stakes for an alignment. Generate first collects candidates from
 * several optional sources: start and end, round 100 m marks, curve key points, detail stakes at a
 * set spacing, and stakes supplied by the caller. Curve stations are offsets from the alignment
 * start, so sta0 is added to them. Merge then collapses duplicate or crowded stakes by priority
 * and keeps the absorbed names as aliases. Number then counts sequence stakes in station order.
 * Last, each surviving stake gets its plan point, direction and curve radius from the path.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIVELIA.Road
{
    /// <summary>Sinh cọc phục vụ thi công/khảo sát theo tùy chọn.</summary>
    public static class StakeGenerator
    {
        /// <param name="curves">Phần tử đường cong đường tim. SND/STD/SP/STC/SNC tính từ đầu tuyến.</param>
        public static List<Stake> Generate(Alignment al, IList<CurveElements> curves, StakeOptions o = null, IEnumerable<Stake> extra = null)
        {
            // A null options object falls back to defaults. The naming set does the same on the
            // next line.
            o = o ?? new StakeOptions();
            var nm = o.Naming ?? new StakeNaming();
            var all = new List<Stake>();
            // A null alignment or an empty path yields an empty list before any option is read.
            if (al == null || al.Path.IsEmpty) return all;
            double sta0 = al.StartStation, sta1 = al.EndStation;
            // Null and invalid curves are dropped. Sorting by SND lets AddDetail walk the spans in
            // order, and lets the radius lookup below find the first span that contains a station.
            var cv = (curves ?? new CurveElements[0]).Where(c => c != null && c.Valid).OrderBy(c => c.SND).ToList();

            if (o.StartEnd)
            {
                all.Add(new Stake { Station = sta0, Kind = StakeKind.Start, Name = StakeNaming.Format(nm.Start, 0, 0, 0, 0, "") });
                all.Add(new Stake { Station = sta1, Kind = StakeKind.End, Name = StakeNaming.Format(nm.End, 0, 0, 0, 0, "") });
            }
            if (o.Km || o.H)
            {
                // mốc chẵn 100 m trên toàn đoạn
                for (var idx = (long)Math.Ceiling((sta0 - 1e-6) / 100.0); idx * 100.0 <= sta1 + 1e-6; idx++)
                {
                    // idx counts 100 m steps, and every tenth one is a km mark. For idx 23 the H
                    // name gets 2 and 3. For idx -3, FloorDiv gives -1 and Mod gives 7, so the
                    // name still reads as km plus hundreds.
                    bool km = idx % 10 == 0;
                    if (km && o.Km) all.Add(new Stake { Station = idx * 100.0, Kind = StakeKind.Km, Name = StakeNaming.Format(nm.Km, idx / 10, 0, 0, 0, "") });
                    else if (!km && o.H) all.Add(new Stake { Station = idx * 100.0, Kind = StakeKind.H, Name = StakeNaming.Format(nm.H, FloorDiv(idx, 10), Mod(idx, 10), 0, 0, "") });
                }
            }
            if (o.CurvePoints)
            {
                foreach (var c in cv)
                {
                    // Each call stamps the current curve's vertex and radius, and turns its
                    // curve-relative station into an absolute one.
                    Action<double, StakeKind> add = (s, k) => all.Add(new Stake
                    {
                        Station = sta0 + s, Kind = k, Vertex = c.Vertex, Radius = c.R,
                        Name = StakeNaming.Format(nm.TemplateOf(k), 0, 0, c.Vertex, 0, ""),
                    });
                    // ND and NC exist only when the matching transition length is positive. TD, P
                    // and TC are always added.
                    if (c.L1 > 0) add(c.SND, StakeKind.ND);
                    add(c.STD, StakeKind.TD);
                    add(c.SP, StakeKind.P);
                    add(c.STC, StakeKind.TC);
                    if (c.L2 > 0) add(c.SNC, StakeKind.NC);
                }
            }
            if (o.Detail) AddDetail(al, cv, o, all);
            // Null extras are skipped. So are extras outside the alignment's station range, with a
            // 1e-6 tolerance.
            if (extra != null)
                foreach (var st in extra) if (st != null && st.Station >= sta0 - 1e-6 && st.Station <= sta1 + 1e-6) all.Add(st);

            // Merge runs before Number, so sequence numbers follow only the surviving stakes, in
            // station order.
            var kept = Merge(all, o.MinGap, o.SameTol);
            Number(kept, o, nm);
            foreach (var st in kept)
            {
                var s = st.Station - sta0;
                st.Point = al.Path.PointAt(s);
                st.Direction = al.Path.TangentAt(s).Angle;
                // The radius is filled only for stakes without a vertex or with an infinite
                // radius. It comes from the first curve whose SND..SNC span holds the distance.
                if (st.Vertex == 0 || double.IsInfinity(st.Radius))
                {
                    var c = cv.FirstOrDefault(q => s >= q.SND - 1e-6 && s <= q.SNC + 1e-6);
                    if (c != null) st.Radius = c.R;
                }
            }
            return kept;
        }

        /// <summary>
        /// This rounds toward negative infinity, where integer division truncates: FloorDiv(-3, 10)
        /// is -1, but -3 / 10 is 0.
        /// </summary>
        static long FloorDiv(long a, long b) { return (long)Math.Floor(a / (double)b); }
        /// <summary>
        /// For positive b the result always lies in [0, b): Mod(-3, 10) is 7.
        /// </summary>
        static long Mod(long a, long b) { return ((a % b) + b) % b; }

        /// <summary>
        /// Cuts the alignment into straight gaps and curve spans (SND to SNC), each with its own
        /// spacing. Detail stakes go strictly inside each span, never on its ends.
        /// </summary>
        static void AddDetail(Alignment al, List<CurveElements> cv, StakeOptions o, List<Stake> all)
        {
            double sta0 = al.StartStation;
            var segs = new List<Tuple<double, double, double>>(); // [station từ, station đến, khoảng]
            double cursor = sta0;
            foreach (var c in cv)
            {
                double a = sta0 + c.SND, b = sta0 + c.SNC;
                // A straight gap is added only when the curve begins past the cursor, so touching
                // or overlapping curves leave no gap.
                if (a > cursor) segs.Add(Tuple.Create(cursor, a, o.StraightSpacing));
                segs.Add(Tuple.Create(a, b, o.SpacingFor(c.R)));
                cursor = b;
            }
            if (al.EndStation > cursor) segs.Add(Tuple.Create(cursor, al.EndStation, o.StraightSpacing));

            foreach (var sg in segs)
            {
                double spc = sg.Item3;
                // A spacing of zero or less skips the span.
                if (spc <= 1e-6) continue;
                if (o.DetailEvenStation)
                {
                    // The first stake falls on the next multiple of the spacing past the span
                    // start. For a span from 1234 to 1300 with spacing 20, this gives 1240, 1260
                    // and 1280. Rounding to 9 decimals keeps the repeated additions from drifting.
                    double s = Math.Floor((sg.Item1 + 1e-6) / spc) * spc + spc;
                    while (s < sg.Item2 - 1e-6) { all.Add(new Stake { Station = s, Kind = StakeKind.Detail }); s = Math.Round(s + spc, 9); }
                }
                else for (int i = 1; sg.Item1 + i * spc < sg.Item2 - 1e-6; i++)
                    all.Add(new Stake { Station = sg.Item1 + i * spc, Kind = StakeKind.Detail });
            }
        }

        /// <summary>Hợp nhất mốc trùng/quá gần: mốc ưu tiên nổi lên, mốc bị 'ăn' vẫn giữ làm tên bí danh —
        /// greedy theo độ ưu tiên. Mốc tim (IsMain) không bao giờ bị ăn vì khoảng cách.</summary>
        public static List<Stake> Merge(List<Stake> stakes, double minGap, double sameTol = 0.001)
        {
            // A stable sort with lower Priority values first, and ties kept in input order. Since
            // an earlier kept stake absorbs later ones, the lower value wins.
            var sorted = stakes.Select((st, i) => new { st, i }).OrderBy(x => x.st.Priority).ThenBy(x => x.i)
                .Select(x => x.st).ToList();
            var kept = new List<Stake>();
            var kd = new SortedList<double, Stake>(); // sta -> mốc giữ
            foreach (var st in sorted)
            {
                var near = Nearest(kd, st.Station);
                double d = near == null ? double.MaxValue : Math.Abs(near.Station - st.Station);
                // A stake within sameTol of a kept one is absorbed. Its name becomes an alias
                // unless it is empty, a detail stake, or already present.
                if (near != null && d <= sameTol)
                {
                    // trùng: bị ưu tiên cao hơn nuốt, vẫn lưu tên (bí danh)
                    if (!string.IsNullOrEmpty(st.Name) && st.Kind != StakeKind.Detail
                        && !near.Aliases.Contains(st.Name) && near.Name != st.Name) near.Aliases.Add(st.Name);
                    continue;
                }
                // Main stakes are kept even when crowded; the others need a gap of at least
                // minGap. With minGap 5 and a stake kept at 100, a candidate at 103 is dropped and
                // one at 105 is kept.
                if (st.IsMain || near == null || d >= minGap - 1e-9) { kept.Add(st); kd[st.Station] = st; }
            }
            // The output is sorted by station, with Priority breaking ties.
            return kept.OrderBy(x => x.Station).ThenBy(x => x.Priority).ToList();
        }

        /// <summary>
        /// A binary search finds the first key at or above s, then compares it with the key before
        /// it. On an equal distance the key at or above s is returned.
        /// </summary>
        static Stake Nearest(SortedList<double, Stake> list, double s)
        {
            if (list.Count == 0) return null;
            var ks = list.Keys;
            int lo = 0, hi = ks.Count - 1;
            while (lo < hi) { int mid = (lo + hi) / 2; if (ks[mid] < s) lo = mid + 1; else hi = mid; }
            Stake best = list.Values[lo];
            if (lo > 0 && Math.Abs(ks[lo - 1] - s) < Math.Abs(best.Station - s)) best = list.Values[lo - 1];
            return best;
        }

        static void Number(List<Stake> kept, StakeOptions o, StakeNaming nm)
        {
            int seq = 0;
            foreach (var st in kept)
            {
                // The reset depends on the station order Merge produced.
                if (o.RestartSeqPerKm && st.Kind == StakeKind.Km) seq = 0;
                if (st.Kind == StakeKind.Detail || st.Kind == StakeKind.Terrain || st.Kind == StakeKind.Crossing)
                {
                    seq++; st.Seq = seq;
                    // Unnamed stakes get a generated name. The counter still advances for stakes
                    // that already have a name.
                    if (string.IsNullOrEmpty(st.Name)) st.Name = StakeNaming.Format(nm.Seq, 0, 0, 0, seq, st.Prefix ?? nm.SeqPrefix);
                }
            }
        }
    }
}
