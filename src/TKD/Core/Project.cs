/*
 * Holds a road project's saved state and turns it into inputs for the horizontal design, vertical
 * design and stake generation. The saved state covers vertices, stake settings, manual stakes,
 * design standard and speed, ground points, profile data and cross-section data, stored as
 * DataContract JSON. SetVertices fills Vertices, ToPIs turns them into design PIs, and Build runs
 * the horizontal design. GenerateStakes passes the resulting alignment, curves, stake options and
 * manual stakes to the stake generator, and ProfileInput bundles those with ground points and the
 * vertical design. Standards are applied only when a RoadStandards instance exists, Standard is
 * non-empty and Vtk > 0. RoadReport formats angles, curve labels, curve station tables and stake
 * lines in invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    [DataContract]
    public sealed class StakeSettings
    {
        [DataMember(Order = 1)] public bool   StartEnd = true;
        [DataMember(Order = 2)] public bool   Km = true;
        [DataMember(Order = 3)] public bool   H = true;
        [DataMember(Order = 4)] public bool   CurvePoints = true;
        [DataMember(Order = 5)] public bool   Detail = true;

        // Quy tắc thưa cũ.
        [DataMember(Order = 6)] public double StraightSpacing = 20;
        [DataMember(Order = 7)] public List<SpacingRow> CurveSpacing = new List<SpacingRow>
        { new SpacingRow { RMax = 500, Inclusive = true, Spacing = 10 } };

        [DataMember(Order = 8)]  public bool   DetailEvenStation = true;   // cọc chi tiết bám cọc lẻ cơ sở?
        [DataMember(Order = 9)]  public double MinGap = 2;                 // khoảng cách chi tiết↔cọc cơ sở
        [DataMember(Order = 10)] public bool   RestartSeqPerKm;            // cuối km mới A0/B0... không?
        [DataMember(Order = 11)] public string SeqPrefix = "";             // mã tuyến

        /// <summary>
        /// The DataContract serializer runs no field initializers, so this restores every default
        /// before the JSON members are read; a JSON without CurveSpacing gets the single rule R ≤
        /// 500 → spacing 10. RestartSeqPerKm is not reset, so it stays false when absent.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext c)
        {
            DetailEvenStation = true;
            MinGap = 2;
            StartEnd = Km = H = CurvePoints = Detail = true;
            StraightSpacing = 20;
            CurveSpacing = new List<SpacingRow>
            { new SpacingRow { RMax = 500, Inclusive = true, Spacing = 10 } };
            SeqPrefix = "";
        }

        /// <summary>
        /// A null CurveSpacing becomes an empty rule list and a null SeqPrefix becomes an empty
        /// string; each SpacingRow maps to a SpacingRule in the same order.
        /// </summary>
        public StakeOptions ToOptions()
        {
            return new StakeOptions
            {
                StartEnd = StartEnd, Km = Km, H = H, CurvePoints = CurvePoints, Detail = Detail,
                StraightSpacing = StraightSpacing,
                CurveSpacing = (CurveSpacing ?? new List<SpacingRow>())
                    .Select(r => new SpacingRule(r.RMax, r.Inclusive, r.Spacing)).ToList(),
                DetailEvenStation = DetailEvenStation, MinGap = MinGap,
                RestartSeqPerKm = RestartSeqPerKm,
                Naming = new StakeNaming { SeqPrefix = SeqPrefix ?? "" }
            };
        }
    }

    /// <summary>Cọc thêm tay (giao cắt, khơi…). <see cref="Origin"/> cho biết nguồn
    /// sinh cọc, dùng khi thay lại cọc cùng nguồn.</summary>
    [DataContract]
    public sealed class ManualStake
    {
        [DataMember(Order = 1)] public double Station;
        [DataMember(Order = 2)] public string Kind = "Structure";
        [DataMember(Order = 3)] public string Name;
        [DataMember(Order = 4, EmitDefaultValue = false)] public string Prefix;

        /// <summary>
        /// Tags for Origin; ReplaceManual removes stakes by matching this exact string.
        /// </summary>
        public const string OriginTin  = "TIN";
        public const string OriginBook = "SODO";
        public const string OriginCrossing = "GIAOCAT";
        [DataMember(Order = 5, EmitDefaultValue = false)] public string Origin;
        [DataMember(Order = 6, EmitDefaultValue = false)] public string Layer;   // lớp nguồn
        /// <summary>
        /// Without this, a JSON lacking Kind would leave it null, because field initializers do not
        /// run on deserialization.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext c) { Kind = "Structure"; }

        /// <summary>
        /// Kind is parsed case-insensitively, and anything unparseable or outside Structure,
        /// Crossing and Terrain falls back to Structure. For example, "crossing" gives Crossing,
        /// while "Km" gives Structure. An empty Name becomes null.
        /// </summary>
        public Stake ToStake()
        {
            StakeKind k;
            if (!Enum.TryParse(Kind ?? "", true, out k) ||
                (k != StakeKind.Structure && k != StakeKind.Crossing && k != StakeKind.Terrain))
                k = StakeKind.Structure;
            return new Stake { Station = Station, Kind = k, Name = string.IsNullOrEmpty(Name) ? null : Name, Prefix = Prefix };
        }
    }

    [DataContract]
    public sealed class RoadProject
    {
        /// <summary>
        /// The Defaults hook sets Version to this before reading, so an older file without a
        /// Version member loads as the current version.
        /// </summary>
        public const int CurrentVersion = 3;

        [DataMember(Order = 1)] public int    Version = CurrentVersion;
        /// <summary>
        /// Only new projects get a fresh 32-hex-digit GUID; on deserialization the initializer does
        /// not run and Defaults does not set Id, so it stays null unless the JSON holds it.
        /// </summary>
        [DataMember(Order = 2)] public string Id = Guid.NewGuid().ToString("N");
        [DataMember(Order = 3)] public string Name = "Tuyến 1";

        [DataMember(Order = 4)] public double StartStation;
        [DataMember(Order = 5)] public double DefaultR;
        [DataMember(Order = 6)] public double DefaultL;
        /// <summary>
        /// ToPIs and SetVertices treat the first and last entries as endpoints without a curve.
        /// </summary>
        [DataMember(Order = 7)] public List<RoadVertex> Vertices = new List<RoadVertex>();

        [DataMember(Order = 8)]  public StakeSettings Stakes = new StakeSettings();
        [DataMember(Order = 9)]  public List<ManualStake> Manual = new List<ManualStake>();
        [DataMember(Order = 10)] public string SourceHandle;
        [DataMember(Order = 11)] public bool StakesDrawn;
        [DataMember(Order = 12)] public double TextHeight = 2.0;

        // Tiêu chuẩn
        [DataMember(Order = 13, EmitDefaultValue = false)] public string Standard;   // null = không theo tiêu chuẩn
        /// <summary>
        /// A value of 0 or below disables every standards lookup, just as a null or empty Standard
        /// does.
        /// </summary>
        [DataMember(Order = 14)] public double Vtk;
        // TKTC
        [DataMember(Order = 15)] public double TerrainEps = 0.1;
        [DataMember(Order = 16)] public List<GroundPoint> Ground = new List<GroundPoint>();
        [DataMember(Order = 17, EmitDefaultValue = false)] public string GroundSource;

        // TKTC dọc
        [DataMember(Order = 18)] public List<RoadPvi> Pvis = new List<RoadPvi>();
        [DataMember(Order = 19)] public ProfileSettings Profile = new ProfileSettings();

        // TKTC ngang
        [DataMember(Order = 20)] public CrossTemplate Template   = new CrossTemplate();
        [DataMember(Order = 21)] public CrossSettings Cross      = new CrossSettings();
        [DataMember(Order = 22)] public List<CrossGround> CrossGround = new List<CrossGround>();
        [DataMember(Order = 23)] public List<ProfileFrame> ProfileFrames = new List<ProfileFrame>();

        /// <summary>
        /// Runs before the JSON members are read, so stored values override these defaults.
        /// FromJson repeats FillNew afterwards because an explicit null in the JSON would overwrite
        /// what was set here.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext c)
        {
            Version = CurrentVersion;
            Name = "Tuyến 1";
            TextHeight = 2.0;
            TerrainEps = 0.1;
            Vertices = new List<RoadVertex>();
            Stakes = new StakeSettings();
            Manual = new List<ManualStake>();
            Ground = new List<GroundPoint>();
            FillNew();
        }

        /// <summary>
        /// Replaces only null members and leaves existing ones untouched, so it is safe to call
        /// both before and after reading.
        /// </summary>
        private void FillNew()
        {
            Pvis          = Pvis          ?? new List<RoadPvi>();
            Profile       = Profile       ?? new ProfileSettings();
            Template      = Template      ?? new CrossTemplate();
            Cross         = Cross         ?? new CrossSettings();
            CrossGround   = CrossGround   ?? new List<CrossGround>();
            ProfileFrames = ProfileFrames ?? new List<ProfileFrame>();
        }

        // ---------- Thiết kế dọc ----------
        public VerticalResult BuildVertical(RoadStandards std = null)
        {
            std = std ?? RoadStandards.Shared;
            // With no standard or no positive speed, null criteria are passed and the vertical
            // design is built without them.
            VerticalCriteria c = (std != null && !string.IsNullOrEmpty(Standard) && Vtk > 0)
                ? std.Vertical(Standard, Vtk) : null;
            return VerticalDesign.Build(Pvis ?? new List<RoadPvi>(), c);
        }

        public ProfileInput ProfileInput(HorizontalResult r, RoadStandards std = null)
        {
            std = std ?? RoadStandards.Shared;
            // Stakes come from GenerateStakes, so a null or empty path yields an empty stake list
            // rather than an exception.
            var inp = new ProfileInput
            {
                Stakes = GenerateStakes(r),
                Ground = Ground ?? new List<GroundPoint>(),
                Vertical = BuildVertical(std),
                Horizontal = r,
                StartStation = StartStation,
            };
            if (std != null && !string.IsNullOrEmpty(Standard) && Vtk > 0)
            { string s = Standard; double v = Vtk;
              inp.Superelevation = (rr) => std.Superelevation(s, v, rr); }
            return inp;
        }

        // Thay các cọc thêm tay cùng nguồn.
        public void ReplaceManual(string origin, IEnumerable<ManualStake> add,
            Func<ManualStake,bool> alsoRemove = null)
        {
            // A stake whose Origin differs from origin is always kept. A stake with a matching
            // Origin is dropped when alsoRemove is null or returns true, and kept when alsoRemove
            // returns false. A null origin matches stakes that have no Origin.
            Manual = (Manual ?? new List<ManualStake>())
                .Where(m => m.Origin != origin || (alsoRemove != null && !alsoRemove(m)))
                .ToList();
            if (add != null) Manual.AddRange(add);
            // List.Sort is not stable, so stakes at equal stations may change their relative
            // order.
            Manual.Sort((a,b)=>a.Station.CompareTo(b.Station));
        }

        // ---------- Đỉnh ↔ PI cho HorizontalDesign ----------

        /// <summary>
        /// Đỉnh đầu/cuối không có đường cong (R=0, L1=0, L2=-1);
        /// đỉnh trung gian giữ R/L của mình.
        /// </summary>
        public List<DesignPI> ToPIs()
        {
            // Interior names use the vertex index, so three vertices give one named PI, "Đ1", for
            // the middle vertex.
            var pis = new List<DesignPI>();
            int n = Vertices.Count;
            for (int i = 0; i < n; i++)
            {
                RoadVertex v = Vertices[i];
                bool isEnd = (i == 0 || i == n - 1);
                pis.Add(new DesignPI
                {
                    Point = v.Point,
                    R  = isEnd ? 0 : v.R,
                    L1 = isEnd ? 0 : v.L1,
                    L2 = isEnd ? -1 : v.L2,
                    Name = isEnd ? null : "Đ" + i,
                });
            }
            return pis;
        }

        /// <summary>Tuyến thiết kế. Có tiêu chuẩn ⇒ tùy chọn theo tiêu chuẩn và
        /// cảnh báo chuyển tiếp.</summary>
        public HorizontalResult Build(RoadStandards std = null)
        {
            std = std ?? RoadStandards.Shared;
            // Transition warnings are appended only when the standard produced options; without a
            // standard, the design runs with null options.
            bool withStd = std != null && !string.IsNullOrEmpty(Standard) && Vtk > 0;
            HorizontalOptions opt = withStd ? std.Options(Standard, Vtk) : null;
            HorizontalResult r = HorizontalDesign.Build(ToPIs(), opt);
            // Cảnh báo chuyển tiếp.
            if (withStd && opt != null)
                r.Issues.AddRange(std.CheckTransitions(r, Standard, Vtk));
            return r;
        }
        /// <summary>
        /// This overload skips the standard lookup and the transition warnings entirely.
        /// </summary>
        public HorizontalResult Build(HorizontalOptions o) { return HorizontalDesign.Build(ToPIs(), o); }

        public Alignment ToAlignment(HorizontalResult r) { return r.ToAlignment(StartStation); }

        public List<Stake> GenerateStakes(HorizontalResult r)
        {
            if (r == null || r.Path == null || r.Path.IsEmpty)
                return new List<Stake>();
            // Null Stakes or Manual fall back to defaults or an empty list, and each manual stake
            // goes through ToStake, so bad Kind values become Structure.
            return StakeGenerator.Generate(ToAlignment(r), r.Curves, (Stakes ?? new StakeSettings()).ToOptions(),
                (Manual ?? new List<ManualStake>()).Select(m => m.ToStake()));
        }

        // Giữ (R,L,L₂) của đỉnh tự chỉnh tay theo vị trí; đỉnh khác lấy mặc định.
        public void SetVertices(IList<V2> pts, double tol = 0.01)
        {
            // Points are cleaned first, so indices refer to the cleaned list. For each interior
            // point, R, L1 and L2 are copied from the first old Custom vertex within tol, and the
            // point stays Custom. Moving a custom vertex 5 mm keeps its radius; moving it 2 cm
            // resets it to DefaultR and DefaultL. Endpoints are always forced to R=0, L1=0, L2=-1
            // and are never Custom.
            var old = Vertices ?? new List<RoadVertex>();
            List<V2> clean = CleanVertices(pts);
            var list = new List<RoadVertex>();
            for (int i = 0; i < clean.Count; i++)
            {
                V2 p = clean[i];
                var v = new RoadVertex { X = p.X, Y = p.Y, R = DefaultR, L1 = DefaultL, L2 = -1 };
                bool isInterior = (i > 0 && i < clean.Count - 1);
                var prev = old.FirstOrDefault(o => o.Custom && o.Point.DistTo(p) <= tol);
                if (prev != null && isInterior) { v.R = prev.R; v.L1 = prev.L1; v.L2 = prev.L2; v.Custom = true; }
                if (!isInterior) { v.R = 0; v.L1 = 0; v.L2 = -1; }
                list.Add(v);
            }
            Vertices = list;
        }

        // Đặt lại R/L mặc định cho các đỉnh trung gian, trừ đỉnh tự chỉnh tay.
        public void ApplyDefaults()
        {
            // The bounds skip the first and last vertex, so with fewer than three vertices nothing
            // changes.
            for (int i = 1; i + 1 < Vertices.Count; i++)
            {
                if (!Vertices[i].Custom)
                {
                    Vertices[i].R  = DefaultR;
                    Vertices[i].L1 = DefaultL;
                    Vertices[i].L2 = -1;
                }
            }
        }

        // Đỉnh trung gian gần nhất với p (để đổi R riêng cho 1 đỉnh).
        public int NearestInteriorVertex(V2 p)
        {
            // Returns -1 when there is no interior vertex; on equal distances the lower index wins
            // because the comparison is strict.
            int best = -1; double bd = double.MaxValue;
            for (int i = 1; i + 1 < Vertices.Count; i++)
            {
                double d = Vertices[i].Point.DistTo(p);
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        // Bỏ điểm trùng + bỏ đỉnh thẳng hàng cùng hướng.
        public static List<V2> CleanVertices(IList<V2> pts, double tol = 1e-6)
        {
            var d = new List<V2>();
            // Drops only consecutive duplicates within tol of the last kept point; repeats that
            // are not adjacent remain.
            foreach (V2 p in pts)
                if (d.Count == 0 || d[d.Count-1].DistTo(p) > tol) d.Add(p);
            var d2 = new List<V2>();
            for (int i = 0; i < d.Count; i++)
            {
                if (i > 0 && i + 1 < d.Count)
                {
                    // The neighbours come from the deduplicated list, not from the output, so a
                    // whole run of collinear interior points is removed. For example,
                    // (0,0),(5,0),(10,0) loses (5,0). A reversal such as (0,0),(5,0),(2,0) has a
                    // negative dot product and is kept.
                    V2 a = (d[i] - d[i-1]).Unit, b = (d[i+1] - d[i]).Unit;
                    if (Math.Abs(a.Cross(b)) < 1e-9 && a.Dot(b) > 0) continue;
                }
                d2.Add(d[i]);
            }
            return d2;
        }

        // ---------- JSON ----------
        public string ToJson()
        {
            // Writes all DataMember fields in their Order and returns them as a UTF-8 decoded
            // string.
            var s = new DataContractJsonSerializer(typeof(RoadProject));
            using (var ms = new MemoryStream()) { s.WriteObject(ms, this); return Encoding.UTF8.GetString(ms.ToArray()); }
        }

        public static RoadProject FromJson(string json)
        {
            // Blank input yields null rather than an exception. After reading, null lists and
            // settings are recreated, and a TerrainEps or TextHeight of 0 or below is reset to its
            // default.
            if (string.IsNullOrWhiteSpace(json)) return null;
            var s = new DataContractJsonSerializer(typeof(RoadProject));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var p = (RoadProject)s.ReadObject(ms);
                p.Vertices = p.Vertices ?? new List<RoadVertex>();
                p.Stakes = p.Stakes ?? new StakeSettings();
                p.Manual = p.Manual ?? new List<ManualStake>();
                p.Ground = p.Ground ?? new List<GroundPoint>();
                if (p.TerrainEps <= 0) p.TerrainEps = 0.1;
                if (p.TextHeight <= 0) p.TextHeight = 2.0;
                p.FillNew(); return p;
            }
        }
    }

    public static class RoadReport
    {
        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        public static string Deg(double rad)
        {
            // The sign is dropped, so callers show direction separately, as CurveLabel does.
            double d = Math.Abs(rad) * 180.0 / Math.PI;
            int dd = (int)Math.Floor(d); double rf = (d - dd) * 60; int mm = (int)Math.Floor(rf); double ss = (rf - mm) * 60;
            // Carries rounding so the output never shows 60.0 seconds or 60 minutes. For example,
            // 30.99999° gives 30°, 59', 59.96"; the seconds reset and carry to 60', which then
            // carries to 31°00'00.0".
            if (ss >= 59.95) { ss = 0; mm++; }
            if (mm >= 60) { mm = 0; dd++; }
            return string.Format(IC, "{0}°{1:00}'{2:00.0}\"", dd, mm, ss);
        }

        public static string CurveLabel(CurveElements c)
        {
            var sb = new StringBuilder();
            // Non-negative Alpha gets the left label and negative Alpha the right label.
            sb.Append(c.Name).Append(c.Alpha >= 0 ? " trái" : " phải").Append(" α=").Append(Deg(c.Alpha));
            sb.Append(string.Format(IC, " R={0:0.###}", c.R));
            // L is printed once when L1 and L2 match within 1e-9, otherwise as L1/L2. T uses the
            // same rule with a 1e-6 tolerance.
            if (c.HasTransition)
                sb.Append(Math.Abs(c.L1 - c.L2) < 1e-9
                    ? string.Format(IC, " L={0:0.###}", c.L1)
                    : string.Format(IC, " L={0:0.###}/{1:0.###}", c.L1, c.L2));
            sb.Append(Math.Abs(c.T1 - c.T2) < 1e-6
                ? string.Format(IC, " T={0:0.000}", c.T1)
                : string.Format(IC, " T={0:0.000}/{1:0.000}", c.T1, c.T2));
            sb.Append(string.Format(IC, " K={0:0.000} P={1:0.000}", c.K, c.P));
            return sb.ToString();
        }

        public static List<string> CurveTable(HorizontalResult r, double startStation)
        {
            var rows = new List<string>();
            foreach (CurveElements c in r.Curves)
            {
                // Curve stations are offsets, so startStation is added before formatting. The
                // transition points NĐ and NC appear only for curves with transitions. Invalid
                // curves get a placeholder instead of stations.
                string s = c.Valid
                    ? (c.HasTransition ? "NĐ " + Alignment.FormatKm(startStation + c.SND) + "  " : "") +
                      "TĐ " + Alignment.FormatKm(startStation + c.STD) + "  P " + Alignment.FormatKm(startStation + c.SP) +
                      "  TC " + Alignment.FormatKm(startStation + c.STC) +
                      (c.HasTransition ? "  NC " + Alignment.FormatKm(startStation + c.SNC) : "")
                    : "(không cắm cong – xem lỗi)";
                rows.Add(CurveLabel(c) + "  |  " + s);
            }
            return rows;
        }

        public static string StakeLine(Stake s)
        {
            // The name is left-padded to 12 characters and the station right-aligned in 14, so the
            // lines form columns in a monospace font.
            return string.Format(IC, "{0,-12} {1,14}  X={2:0.000} Y={3:0.000}", s.FullName, Alignment.FormatKm(s.Station), s.Point.X, s.Point.Y);
        }
    }
}
