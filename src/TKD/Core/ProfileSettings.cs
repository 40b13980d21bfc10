/*
 * Holds the serializable settings and per-sheet geometry for drawing a longitudinal profile, plus
 * the input bundle it is drawn from. ProfileSettings keeps scales, spacings and the choice of band
 * template, and Bands resolves that choice with inline JSON taking priority over the named key.
 * ProfileSheet carries one sheet's station range, datum and local origin. Frame turns it into a
 * ProfileFrame shifted by an insertion point, and that frame maps drawing points back to station
 * and elevation. ProfileInput groups the alignment results, stakes, ground points and a
 * superelevation lookup by station.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    /// <summary>Mẫu vẽ trắc dọc.</summary>
    [DataContract]
    public sealed class ProfileSettings
    {
        /// <summary>
        /// With the defaults (ScaleH 1000, ScaleV 100), Unit is 1000/1000 = 1 and Exaggeration is
        /// 1000/100 = 10.
        /// </summary>
        [DataMember(Order = 1)] public double ScaleH = 1000;
        [DataMember(Order = 2)] public double ScaleV = 100;
        [DataMember(Order = 3)] public double SheetLength;
        [DataMember(Order = 4)] public string BandSet = "default";
        /// <summary>
        /// A null value is left out of the serialized form. When it holds non-blank JSON, Bands
        /// reads it ahead of BandSet.
        /// </summary>
        [DataMember(Order = 5, EmitDefaultValue = false)] public string BandSetJson;

        [DataMember(Order = 6)] public double GapMm = 5;
        [DataMember(Order = 7)] public double TopMm = 20;
        [DataMember(Order = 8)] public double SheetGapMm = 40;
        [DataMember(Order = 9)] public bool CutFillLabels = true;

        [DataMember(Order = 10)] public bool Drawn;
        [DataMember(Order = 11)] public double InsertX;         // điểm chèn khung
        [DataMember(Order = 12)] public double InsertY;

        /// <summary>Hệ số tỉ lệ ScaleH / 1000.</summary>
        public double Unit { get { return ScaleH / 1000.0; } }

        /// <summary>Hệ số phóng đại dọc trên bản vẽ.</summary>
        public double Exaggeration { get { return ScaleH / ScaleV; } }

        public RoadBandSet Bands()
        {
            // If the JSON fails to parse, the empty catch falls through to the named template. The
            // caller gets a band set instead of an exception.
            if (!string.IsNullOrWhiteSpace(BandSetJson))
            {
                try { return RoadBandSet.FromJson(BandSetJson); }
                catch { /* json lỗi → dùng mẫu theo tên */ }
            }
            // ByKey maps an unknown, blank or null key to the default road template.
            return RoadBandSets.ByKey(BandSet);
        }
    }

    /// <summary>Khung một sheet trắc dọc — ánh xạ (lý trình, cao độ) ↔ điểm vẽ.</summary>
    [DataContract]
    public sealed class ProfileFrame
    {
        [DataMember(Order = 1)] public double S0;
        [DataMember(Order = 2)] public double S1;
        [DataMember(Order = 3)] public double Mss;
        [DataMember(Order = 4)] public double OX;            // góc trái-đáy của khung
        [DataMember(Order = 5)] public double OY;
        /// <summary>
        /// K is drawing units per unit of elevation, and ZAt divides by it. For example, with Mss
        /// 100, OY 0 and K 10, a point at y 25 gives Z = 100 + 25/10 = 102.5.
        /// </summary>
        [DataMember(Order = 6)] public double K = 10;
        [DataMember(Order = 7)] public double Top;

        /// <summary>
        /// The box is S1 − S0 wide (one drawing unit per station unit) and Top high, measured from
        /// the bottom-left corner (OX, OY). It is widened by tol on every side.
        /// </summary>
        public bool Contains(V2 p, double tol = 1)
        {
            return p.X >= OX - tol && p.X <= OX + (S1 - S0) + tol
                && p.Y >= OY - tol && p.Y <= OY + Top + tol;
        }

        /// <summary>
        /// Horizontal mapping is 1:1, so x = OX + 12 gives station S0 + 12.
        /// </summary>
        public double StationAt(double x) { return S0 + (x - OX); }
        public double ZAt(double y)       { return Mss + (y - OY) / K; }
    }

    public sealed class ProfileInput
    {
        public VerticalResult Vertical;
        public HorizontalResult Horizontal;
        public List<Stake> Stakes = new List<Stake>();
        public List<GroundPoint> Ground = new List<GroundPoint>();
        public double StartStation;
        public System.Func<double, double?> Superelevation;
    }

    /// <summary>Dữ liệu cắt của một sheet, dùng để dựng khung.</summary>
    public sealed class ProfileSheet
    {
        public int Index;
        public double S0, S1, Mss, ZTop;
        public TkdDrawing Drawing = new TkdDrawing();

        public V2 Origin;
        public double Height;
        public double Width;
        public double K = 10;
        public double Above;

        /// <summary>
        /// Origin is relative to the sheet layout, and adding insert makes the frame absolute.
        /// Above becomes the frame's Top, while Height, Width and ZTop are not carried over.
        /// </summary>
        public ProfileFrame Frame(V2 insert)
        {
            return new ProfileFrame
            {
                S0 = S0, S1 = S1, Mss = Mss,
                OX = Origin.X + insert.X, OY = Origin.Y + insert.Y,
                K = K, Top = Above,
            };
        }
    }
}
