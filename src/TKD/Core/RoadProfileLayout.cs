using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    /// <summary>
    /// Trắc dọc thiết kế: mỗi tờ gồm đường tự nhiên, đường đỏ, nhãn PVI, lưới đứng tại cọc,
    /// nhãn chênh cao đào/đắp và bảng các dải theo cấu hình, có bảng tiêu đề bên trái.
    /// Tỉ lệ đứng lấy theo ProfileSettings.Exaggeration.
    /// </summary>
    public static class RoadProfileLayout
    {
        public const string LayerGround = "PLINETDTN";      // đa tuyến tự nhiên
        public const string LayerDesign = "PLINEDUONGDO0";   // đường đỏ
        public const string LayerGrid = "LINEDONGTD";        // lưới đứng tại cọc
        public const string LayerFrame = "ENTTDTUNHIEN";     // khung/lưới bảng
        public const string LayerHeader = "TEXTHEADERTD";    // tiêu đề + chữ bảng
        public const string LayerCutFill = "TEXTCHENHCAO";   // nhãn chênh cao đào/đắp
        public const string LayerPvi = "TEXTPVI";            // nhãn PVI

        /// <summary>Dải theo cấu hình; null = st.Bands().</summary>
        public static List<ProfileSheet> Build(ProfileInput inp, ProfileSettings st, RoadBandSet set = null)
        {
            st = st ?? new ProfileSettings();
            set = set ?? st.Bands();
            List<Stake> all = (inp.Stakes ?? new List<Stake>()).OrderBy(s => s.Station).ToList();
            var sheets = new List<ProfileSheet>();
            // With fewer than two stakes there is no span to draw, so no sheets are returned, not
            // even a bands-only one.
            if (all.Count < 2) return sheets;

            // Phân nhóm cọc: cắt tờ theo SheetLength.
            var groups = new List<KeyValuePair<int, int>>();
            int start = 0;
            for (int i = 1; i < all.Count; i++)
            {
                bool last = i == all.Count - 1;
                // A group is closed at stake i when the next stake would push the span past
                // SheetLength from the group's first stake. A SheetLength of zero or less never
                // splits, so all stakes land on one sheet.
                bool over = !last && st.SheetLength > 0 && all[i + 1].Station - all[start].Station > st.SheetLength + 1e-6;
                // The closing stake also starts the next group, so neighbouring sheets share their
                // boundary stake.
                if (last || over) { groups.Add(new KeyValuePair<int, int>(start, i)); start = i; }
            }
            // Xếp chồng các tờ: mỗi tờ nằm ngay dưới tờ trước, cách nhau SheetGapMm.
            double u = st.Unit, cursor = 0;
            foreach (var g in groups)
            {
                // sFirst is the first station of the whole alignment, so the "station" node band
                // counts from the alignment start and not from the sheet start.
                ProfileSheet sh = BuildSheet(inp, st, set, all, g.Key, g.Value, all[0].Station);
                sh.Index = sheets.Count;
                // This equals the sheet's Above value (yTop), the part of the drawing above the
                // MSS line.
                double tall = sh.Height - set.TotalHeightMm * u;   // chiều cao phần trên MSS
                // Shifting right by the title width puts the title block's left edge (-gx) at x =
                // 0. Shifting down by tall puts the sheet's top at cursor, e.g. cursor 0 and tall
                // 80 put MSS at y = -80.
                var d = new V2(set.TitleWidthMm * u, cursor - tall);
                sh.Drawing.Move(d); sh.Origin = sh.Origin + d;
                // The next sheet starts below this sheet's band table plus the gap, e.g. -80 - 60
                // - 10 = -150.
                cursor = d.Y - set.TotalHeightMm * u - st.SheetGapMm * u;
                sheets.Add(sh);
            }
            return sheets;
        }

        private static ProfileSheet BuildSheet(ProfileInput inp, ProfileSettings st, RoadBandSet set,
                                               List<Stake> all, int i0, int i1, double sFirst)
        {
            var d = new TkdDrawing();
            double u = st.Unit, k = st.Exaggeration, th = set.TextMm * u;
            List<Stake> grp = all.GetRange(i0, i1 - i0 + 1);
            double s0 = grp[0].Station, s1 = grp[grp.Count - 1].Station;
            VerticalResult vr = inp.Vertical;
            var zs = new List<double>();
            foreach (GroundPoint g in inp.Ground ?? new List<GroundPoint>())
                if (g.S >= s0 - 1e-6 && g.S <= s1 + 1e-6) zs.Add(g.Z);
            if (vr != null)
                foreach (var kv in vr.Sample(s0, s1, 2.0))
                    if (!double.IsNaN(kv.Value)) zs.Add(kv.Value);
            foreach (Stake s in grp)
            { double z = GroundZAt(s.Station); if (!double.IsNaN(z)) zs.Add(z); }
            // With no elevations the range defaults to 0..1, so mss becomes -1 and the bands are
            // still laid out.
            double zMin = zs.Count > 0 ? zs.Min() : 0, zMax = zs.Count > 0 ? zs.Max() : 1;
            if (zs.Count == 0) d.Warnings.Add("Chưa có cao độ tự nhiên / đường đỏ – trắc dọc chỉ có bảng.");
            // Flooring after subtracting 1 gives a whole-metre datum, e.g. zMin 12.3 gives 11 and
            // zMin 12.0 also gives 11.
            double mss = Math.Floor(zMin - 1.0);                 // mốc so sánh thấp hơn cao độ nhỏ nhất ít nhất 1 m
            double gap = st.GapMm * u;
            double gx = set.TitleWidthMm * u;                    // bề rộng bảng tiêu đề
            double x1 = XAt(s1) + gap;
            double yTop = YAt(zMax) + st.TopMm * u;              // đỉnh vùng vẽ phía trên MSS

            var sheet = new ProfileSheet { S0 = s0, S1 = s1, Mss = mss, ZTop = zMax, Drawing = d, Origin = new V2(gap, 0) };

            // 7 lớp chung cho mọi tờ trắc dọc
            d.Layer(LayerGround, 6); d.Layer(LayerDesign, 1); d.Layer(LayerGrid, 8);
            d.Layer(LayerFrame, 3); d.Layer(LayerHeader, 4); d.Layer(LayerCutFill, 2); d.Layer(LayerPvi, 1);

            // ===== 1) ĐA TUYẾN TỰ NHIÊN + nhãn PVI + đường đỏ
            var gpts = new List<V2>();
            foreach (GroundPoint g in inp.Ground ?? new List<GroundPoint>())
                if (g.S >= s0 - 1e-6 && g.S <= s1 + 1e-6) gpts.Add(new V2(XAt(g.S), YAt(g.Z)));
            foreach (double se in new[] { s0, s1 })
            {
                double z = GroundZAt(se);
                // Interpolated ground at both sheet ends is added only where no surveyed point
                // already has that X, so the line spans the full sheet without duplicate vertices.
                if (!double.IsNaN(z) && !gpts.Any(p => Math.Abs(p.X - XAt(se)) < 1e-6)) gpts.Add(new V2(XAt(se), YAt(z)));
            }
            // Sorting is needed because the end points were appended after the surveyed points.
            gpts = gpts.OrderBy(p => p.X).ToList();
            if (gpts.Count >= 2) d.Poly(LayerGround, gpts, "TD.GROUND");

            if (vr != null && !vr.IsEmpty)
            {
                var dpts = vr.Sample(s0, s1, 2.0).Where(p => !double.IsNaN(p.Value)).Select(ToPoint).ToList();
                if (dpts.Count >= 2) d.Poly(LayerDesign, dpts, "TD.DESIGN");
                // PVIs strictly inside the sheet are labelled; one lying on a shared boundary stake
                // is labelled on the sheet that it opens.
                foreach (RoadPvi p in vr.Pvis.Where(p => (p.S > s0 + 1e-6 || i0 > 0 && p.S > s0 - 1e-6) && p.S < s1 - 1e-6))
                {
                    V2 a = new V2(XAt(p.S), YAt(p.Z));
                    d.Line(LayerPvi, a, a + new V2(0, 6 * th), "TD.PVI");
                    d.Text(LayerPvi, DFormat.Km(p.S) + " H:" + DFormat.F2(p.Z), a + new V2(-0.6 * th, 6.5 * th), th, 90,
                           DHAlign.Left, DVAlign.Middle, "TD.PVI");
                }
            }

            // ===== 2) LƯỚI ĐỨNG của cọc + nhãn chênh cao đào/đắp
            foreach (Stake s in grp)
            {
                double zg = GroundZAt(s.Station), zd = DesignZAt(s.Station);
                // MinValue marks a missing elevation. The grid line runs from MSS (y = 0) up to
                // the higher of the ground and design points.
                double ref0 = Math.Max(double.IsNaN(zg) ? double.MinValue : YAt(zg),
                                       double.IsNaN(zd) ? double.MinValue : YAt(zd));
                // Both elevations missing: the stake gets no grid line and no label.
                if (ref0 == double.MinValue) continue;
                d.Line(LayerGrid, new V2(XAt(s.Station), 0), new V2(XAt(s.Station), ref0), "TD.GRID");
                // The label is design minus ground, so it is positive where the design line lies
                // above the ground.
                if (st.CutFillLabels && !double.IsNaN(zg) && !double.IsNaN(zd))
                    d.Text(LayerCutFill, DFormat.F2(zd - zg), new V2(XAt(s.Station) - 0.6 * th, ref0 + 0.5 * th),
                           th * 0.9, 90, DHAlign.Left, DVAlign.Middle, "TD.CUTFILL");
            }

            // ===== 3) KHUNG BẢNG + TIÊU ĐỀ + DẢI THEO CẤU HÌNH
            double total = set.TotalHeightMm * u;
            d.Line(LayerFrame, new V2(-gx, 0), new V2(x1, 0), "HEADER");                 // MSS trên
            d.Line(LayerFrame, new V2(-gx, 0), new V2(-gx, -total), "HEADER");           // biên trái
            d.Line(LayerFrame, new V2(0, 0), new V2(0, -total), "HEADER");               // sau bảng tiêu đề
            d.Line(LayerFrame, new V2(x1, 0), new V2(x1, -total), "HEADER");             // biên phải
            d.Text(LayerHeader, "MSS: " + DFormat.F2(mss), new V2(-gx, 0.8 * th), th, 0, DHAlign.Left, DVAlign.Bottom, "TD.MSS");

            // Bands stack downward from the MSS line, and each band's bottom becomes the next
            // band's top.
            double y0 = 0;                                       // mép trên của dải (ở MSS)
            foreach (RoadBandDef b in set.VisibleBands)
            {
                double hb = b.HeightMm * u, top = y0, yBot = y0 - hb, mid = y0 - hb / 2;
                string ln = string.IsNullOrEmpty(b.Layer) ? LayerFrame : b.Layer;
                // Registers the band's layer with its default colour before anything is drawn on
                // it.
                d.Layer(ln, LayerColor(ln));
                d.Line(LayerFrame, new V2(-gx, yBot), new V2(x1, yBot), "HEADER");
                d.Text(LayerHeader, b.Title, new V2(-gx / 2, mid), th, 0, DHAlign.Center, DVAlign.Middle, "HEADER.TITLE");
                // Wraps XAt as a delegate so the band helpers use the same station-to-X mapping.
                double X(double s) => XAt(s);
                var c = new BandCtx { D = d, B = b, Layer = ln, Top = top, Bot = yBot, Mid = mid, H = hb, Th = th,
                                      X = X, S0 = s0, S1 = s1, SFirst = sFirst };
                switch (b.Kind)
                {
                    case "node":         NodeBand(c, grp, GroundZAt, DesignZAt); break;
                    case "segment":      SegmentBand(c, grp); break;
                    case "name":         NameBand(c, grp); break;
                    case "chainage":     ChainageBand(c, grp); break;
                    case "slope":        SlopeBand(c, vr); break;
                    case "alignment":    PlanBand(c, inp); break;
                    case "vcurve":       VCurveBand(c, vr); break;
                    case "superelev":    SuperelevBand(c, inp); break;
                    // kiểu khác: dải chỉ có viền và tiêu đề.
                }
                y0 = yBot;
            }

            sheet.Height = yTop + total;                          // chiều cao cả tờ
            sheet.Above = yTop;                                   // phần trên MSS
            sheet.K = k; sheet.Width = x1 + gx;
            return sheet;

            // These local functions capture gap, mss, k and s0. The compiler allows a call only
            // once the captured variables are assigned, so XAt and YAt can only run after mss and
            // gap are set.
            double GroundZAt(double s) => GroundProfile.ZAt(inp.Ground, s);
            double DesignZAt(double s) => vr != null ? vr.ZAt(s) : double.NaN;
            // Horizontal scale is one drawing unit per metre, with neither Unit nor Exaggeration
            // applied.
            double XAt(double s) => gap + (s - s0);
            // Only the vertical axis is multiplied by the exaggeration factor k, measured up from
            // MSS.
            double YAt(double z) => (z - mss) * k;
            V2 ToPoint(KeyValuePair<double, double> p) => new V2(XAt(p.Key), YAt(p.Value));
        }

        /// <summary>Màu mặc định theo tên lớp; tên lạ dùng màu trắng.</summary>
        internal static int LayerColor(string layer)
        {
            // Matching ignores case, and a null name is treated like an unknown one, giving colour
            // 7.
            switch ((layer ?? "").ToUpperInvariant())
            {
                case "ENTTDTHIETKE": case "ENTTNTHIETKE": case "DIENDIENTICH": return 2;   // vàng
                case "ENTTDTUNHIEN": case "ENTTNTUNHIEN": case "ENTKHIEULT": case "ENTDAUCO": return 3; // xanh lá
                case "TEXTTENCOC": case "PLINETHANGCONG": return 5;                        // xanh dương
                default: return 7;                                                         // trắng
            }
        }

        // ----- Các hệ vẽ theo dải -----

        private sealed class BandCtx
        {
            public TkdDrawing D;
            public RoadBandDef B;
            public string Layer;
            public double Top, Bot, Mid, H, Th;
            public double S0, S1, SFirst;
            public Func<double, double> X;
            public void Tick(double s) => D.Line(Layer, new V2(X(s), Top), new V2(X(s), Bot), "BAND.TICK");
            /// <summary>
            /// Without an explicit role the text is tagged "BAND." plus the band Id and drawn in
            /// the band's colour.
            /// </summary>
            public DText T(string text, V2 at, double rot = 0, DHAlign ha = DHAlign.Center,
                           DVAlign va = DVAlign.Middle, string role = null)
                => D.Text(Layer, text, at, Th, rot, ha, va, role ?? ("BAND." + B.Id), B.Color);
        }

        /// <summary>Giá trị tại từng cọc: cao độ thiết kế, tự nhiên, chênh cao hoặc lý trình;
        /// bỏ qua khi không có giá trị.</summary>
        private static void NodeBand(BandCtx c, List<Stake> stakes, Func<double, double> zg, Func<double, double> zd)
        {
            foreach (Stake s in stakes)
            {
                // The tick is drawn even when the value below turns out to be missing.
                c.Tick(s.Station);
                double v;
                switch (c.B.Value)
                {
                    case "design":  v = zd(s.Station); break;
                    case "ground":  v = zg(s.Station); break;
                    case "cut":     v = zd(s.Station) - zg(s.Station); break;
                    case "station": v = s.Station - c.SFirst; break;
                    // An unrecognised Value leaves the band with ticks only.
                    default:        continue;
                }
                if (double.IsNaN(v)) continue;
                c.T(DFormat.F2(v), new V2(c.X(s.Station) - 0.75 * c.Th, c.Mid), 90);
            }
        }

        /// <summary>Khoảng cách giữa hai cọc liền kề, ghi giữa đoạn.</summary>
        private static void SegmentBand(BandCtx c, List<Stake> stakes)
        {
            for (int i = 0; i < stakes.Count; i++)
            {
                c.Tick(stakes[i].Station);
                if (i == 0) continue;
                double a = stakes[i - 1].Station, b = stakes[i].Station, L = b - a;
                string txt = DFormat.F2(L);
                // X is one unit per metre, so text width and segment length compare directly; text
                // wider than 90% of the segment is turned vertical.
                bool vert = TkdDrawing.TextWidth(txt, c.Th) > 0.9 * L;   // chữ không vừa đoạn thì xoay đứng
                c.T(txt, new V2(c.X((a + b) / 2), c.Mid), vert ? 90 : 0);
            }
        }

        /// <summary>Tên cọc: xếp ngang trên 2 hàng so le; không đủ chỗ thì xoay đứng.</summary>
        private static void NameBand(BandCtx c, List<Stake> stakes)
        {
            var end = new[] { double.MinValue, double.MinValue };   // mút phải nhãn của 2 hàng
            foreach (Stake s in stakes)
            {
                c.Tick(s.Station);
                string nm = s.Name ?? "";
                double x = c.X(s.Station), w = TkdDrawing.TextWidth(nm, c.Th);
                // Row 0 is used if the label's left edge clears row 0's last right end by 0.3 Th,
                // then row 1, otherwise -1. E.g. end[0] = 10, Th = 2, x = 15, w = 6 gives left 12
                // > 10.6, so row 0.
                int row = x - w / 2 > end[0] + 0.3 * c.Th ? 0 : (x - w / 2 > end[1] + 0.3 * c.Th ? 1 : -1);
                // Vertical labels do not update either row's end, so they never block later
                // horizontal labels.
                if (row < 0) { c.T(nm, new V2(x + 0.75 * c.Th, c.Mid), 90); continue; }
                double yr = row == 0 ? c.Mid + c.H * 0.2 : c.Mid - c.H * 0.2;
                c.T(nm, new V2(x, yr), 0);
                end[row] = x + w / 2;
            }
        }

        /// <summary>Lý trình: cọc Km/H ghi tên cọc, cọc D/End ghi lý trình, cọc khác lấy bí danh
        /// bắt đầu bằng "Km" hoặc "H" nếu có; còn lại để trống.</summary>
        private static void ChainageBand(BandCtx c, List<Stake> stakes)
        {
            foreach (Stake s in stakes)
            {
                string txt = null;
                if (s.Kind == StakeKind.Km || s.Kind == StakeKind.H)
                    txt = s.Name;
                else if (s.Kind == StakeKind.Start || s.Kind == StakeKind.End)
                    txt = DFormat.Km(s.Station);
                else if (s.Aliases.Count > 0)
                    txt = s.Aliases.FirstOrDefault(n => n.StartsWith("Km", StringComparison.Ordinal)
                                                     || n.StartsWith("H", StringComparison.Ordinal));
                if (string.IsNullOrEmpty(txt)) continue;
                // Unlike the other bands, a tick appears only at stakes that get a label.
                c.Tick(s.Station);
                c.T(txt, new V2(c.X(s.Station) + 0.4 * c.Th, c.Mid), 0, DHAlign.Left);
            }
        }

        /// <summary>Mỗi đoạn dốc: vạch ở 2 đầu, đường chéo đi lên khi dốc ≥ 0, đi xuống khi
        /// dốc &lt; 0; ghi độ dốc % và chiều dài ở giữa đoạn.</summary>
        private static void SlopeBand(BandCtx c, VerticalResult vr)
        {
            if (vr == null || vr.IsEmpty) return;
            foreach (GradeSegment g in vr.Grades)
            {
                double a = Math.Max(g.S0, c.S0), b = Math.Min(g.S1, c.S1);
                // Grade segments are clipped to the sheet, and pieces that vanish after clipping
                // are skipped.
                if (b - a < 1e-6) continue;
                double xa = c.X(a), xb = c.X(b);
                c.D.Line(c.Layer, new V2(xa, c.Top), new V2(xa, c.Bot), "BAND.TICK");
                c.D.Line(c.Layer, new V2(xb, c.Top), new V2(xb, c.Bot), "BAND.TICK");
                // A zero grade is drawn as a rising diagonal.
                if (g.Grade >= 0) c.D.Line(c.Layer, new V2(xa, c.Bot), new V2(xb, c.Top), "BAND.SLOPE");
                else c.D.Line(c.Layer, new V2(xa, c.Top), new V2(xb, c.Bot), "BAND.SLOPE");
                double xm = (xa + xb) / 2;
                c.T(DFormat.Pct(g.Grade), new V2(xm, c.Mid + c.H * 0.25), 0, DHAlign.Center, DVAlign.Middle, "BAND.grade.I");
                c.T(DFormat.F2(g.Length), new V2(xm, c.Mid - c.H * 0.25), 0, DHAlign.Center, DVAlign.Middle, "BAND.grade.L");
            }
        }

        /// <summary>Nhịp đường cong theo lý trình.</summary>
        private struct Span { public double A, B, A2, B2; public CurveElements C; }

        private static List<Span> CurveSpans(ProfileInput inp)
        {
            var res = new List<Span>();
            if (inp.Horizontal == null) return res;
            foreach (CurveElements e in inp.Horizontal.Curves.Where(q => q.Valid))
            {
                double st0 = inp.StartStation;
                // The outer span starts and ends at SND/SNC when the curve has transitions,
                // otherwise at STD/STC. Element stations are offsets added to StartStation.
                double A = st0 + (e.HasTransition ? e.SND : e.STD);
                double B = st0 + (e.HasTransition ? e.SNC : e.STC);
                // A2/B2 always use STD/STC, so without transitions they coincide with A/B.
                res.Add(new Span { A = A, B = B, A2 = st0 + e.STD, B2 = st0 + e.STC, C = e });
            }
            return res;
        }

        /// <summary>Dải bình đồ: đường cong nhô lên/lõm xuống theo hướng rẽ, đoạn thẳng nằm giữa
        /// dải; ghi chiều dài đoạn thẳng và các yếu tố cong (α, R, L, T, K, P).</summary>
        private static void PlanBand(BandCtx c, ProfileInput inp)
        {
            var sps = CurveSpans(inp).Where(sp => sp.B > c.S0 && sp.A < c.S1).OrderBy(sp => sp.A).ToList();
            double ht = c.H * 0.3;                              // độ nhô của đường cong
            var path = new List<V2> { new V2(c.X(c.S0), c.Mid) };
            double cur = c.S0;
            void Seg(double from, double to)
            {
                if (to - from < 1e-6) return;
                c.T(DFormat.F2(to - from), new V2(c.X((from + to) / 2), c.Mid + 0.9 * c.Th), 0, DHAlign.Center, DVAlign.Middle, "BAND.plan.L");
            }
            foreach (Span sp in sps)
            {
                // Turn > 0 raises the curve symbol; any other Turn, zero included, lowers it.
                double sg = sp.C.Turn > 0 ? 1 : -1, yo = c.Mid + sg * ht;
                double ca = Math.Max(sp.A, c.S0), cb = Math.Min(sp.B, c.S1);
                Seg(cur, ca);
                path.Add(new V2(c.X(ca), c.Mid));
                // Inner points are clamped into the sheet so curves cut by a sheet boundary still
                // draw inside it.
                double xa = Math.Min(Math.Max(sp.A2, c.S0), c.S1), xb = Math.Max(Math.Min(sp.B2, c.S1), c.S0);
                path.Add(new V2(c.X(xa), yo));
                path.Add(new V2(c.X(xb), yo));
                path.Add(new V2(c.X(cb), c.Mid));
                cur = cb;
                CurveElements q = sp.C;
                double sp2 = inp.StartStation + q.SP;
                if (c.S0 <= sp2 && sp2 <= c.S1)
                {
                    // Curve labels sit on the side opposite the symbol's bulge, so they do not
                    // overlap it.
                    double yt = c.Mid - sg * (ht + 0.2 * c.H);
                    // Invariant culture keeps a decimal point whatever the machine locale. A
                    // single L is printed when L1 and L2 are equal within 1e-9.
                    string l1 = q.Name + " α=" + RoadReport.Deg(q.Alpha) + String.Format(CultureInfo.InvariantCulture, " R={0:0.##}", q.R)
                        + (q.HasTransition ? (Math.Abs(q.L1 - q.L2) < 1e-9 ? String.Format(CultureInfo.InvariantCulture, " L={0:0.##}", q.L1)
                                                                                : String.Format(CultureInfo.InvariantCulture, " L1={0:0.##} L2={1:0.##}", q.L1, q.L2)) : "");
                    // T shows the larger of the two tangent lengths.
                    string l2 = String.Format(CultureInfo.InvariantCulture, "T={0:0.00} K={1:0.00} P={2:0.00}", Math.Max(q.T1, q.T2), q.K, q.P);
                    c.T(l1, new V2(c.X(sp2), yt + sg * 0), 0, DHAlign.Center, sg > 0 ? DVAlign.Top : DVAlign.Bottom, "BAND.plan.C");
                    c.T(l2, new V2(c.X(sp2), yt - sg * 1.4 * c.Th), 0, DHAlign.Center, sg > 0 ? DVAlign.Top : DVAlign.Bottom, "BAND.plan.C");
                }
            }
            Seg(cur, c.S1);
            path.Add(new V2(c.X(c.S1), c.Mid));
            var clean = new List<V2>();
            // Consecutive coincident points are dropped, e.g. when a curve starts exactly at S0
            // and repeats the path's first point.
            foreach (V2 p in path) if (clean.Count == 0 || clean[clean.Count - 1].DistTo(p) > 1e-9) clean.Add(p);
            c.D.Poly(c.Layer, clean, "BAND.plan.LINE", false, c.B.Color);
        }

        /// <summary>Dải đường cong đứng: khung lồi/lõm theo phạm vi cong, ghi R, T, P tại đỉnh.</summary>
        private static void VCurveBand(BandCtx c, VerticalResult vr)
        {
            if (vr == null) return;
            foreach (VerticalCurve e in vr.Curves)
            {
                double a = Math.Max(e.SBegin, c.S0), b = Math.Min(e.SEnd, c.S1);
                if (b - a < 1e-6) continue;
                // For a crest the bracket legs point down from Mid, for a sag they point up, and
                // the label goes on the opposite side.
                double sg = e.Crest ? 1 : -1, yo = c.Mid - sg * c.H * 0.25;
                var path = new[] { new V2(c.X(a), yo), new V2(c.X(a), c.Mid), new V2(c.X(b), c.Mid), new V2(c.X(b), yo) };
                c.D.Poly(c.Layer, path, "BAND.vcurve.LINE", false, c.B.Color);
                // Curves cut by the sheet edge are drawn but labelled only on the sheet containing
                // their vertex station.
                if (e.S >= c.S0 && e.S <= c.S1)
                    c.T((e.Crest ? "Lồi " : "Lõm ") + String.Format(CultureInfo.InvariantCulture, "R={0:0} T={1:0.00} P={2:0.00}", e.R, e.T, e.P),
                        new V2(c.X(e.S), c.Mid + sg * 0.6 * c.Th), 0, DHAlign.Center, sg > 0 ? DVAlign.Bottom : DVAlign.Top, "BAND.vcurve.T");
            }
        }

        /// <summary>Dải siêu cao: hình thang theo đoạn nối và đường cong tròn, ghi isc tại giữa
        /// đường cong.</summary>
        private static void SuperelevBand(BandCtx c, ProfileInput inp)
        {
            if (inp.Superelevation == null) return;
            foreach (Span sp in CurveSpans(inp))
            {
                // A null superelevation for a radius means that curve gets no trapezoid.
                double? isc = inp.Superelevation(sp.C.R);
                if (!isc.HasValue) continue;
                double a = Math.Max(sp.A, c.S0), b = Math.Min(sp.B, c.S1);
                if (b - a < 1e-6) continue;
                // The trapezoid rises from 0.2 H above the bottom at the span ends to 0.2 H below
                // the top over the A2..B2 part.
                double yo = c.Bot + c.H * 0.2, yi = c.Top - c.H * 0.2;
                double xa = Math.Min(Math.Max(sp.A2, c.S0), c.S1), xb = Math.Max(Math.Min(sp.B2, c.S1), c.S0);
                var path = new[]
                {
                    new V2(c.X(a), yo), new V2(c.X(xa), yi), new V2(c.X(xb), yi), new V2(c.X(b), yo)
                };
                c.D.Poly(c.Layer, path, "BAND.superelev.LINE", false, c.B.Color);
                double sc = inp.StartStation + sp.C.SP;
                if (c.S0 <= sc && sc <= c.S1)
                    c.T("isc=" + DFormat.Pct(isc.Value), new V2(c.X(sc), c.Mid), 0, DHAlign.Center, DVAlign.Middle, "BAND.superelev.T");
            }
        }
    }
}
