using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace MIVELIA.TKD.Core
{
    /// <summary>Mẫu mặt cắt ngang thiết kế.</summary>
    [DataContract]
    public sealed class CrossTemplate
    {
        /// <summary>
        /// Member names and Order define the stored form, so renaming or reordering affects reading
        /// saved templates.
        /// </summary>
        [DataMember(Order = 1)] public double HalfWidth = 3.5;      // nửa mặt đường
        [DataMember(Order = 2)] public double Crossfall = 0.02;     // độ dốc ngang mặt đường (i)
        [DataMember(Order = 3)] public double ShoulderWidth = 1.0;  // bề rộng lề gia cố
        [DataMember(Order = 4)] public double ShoulderSlope = 0.04;
        [DataMember(Order = 5)] public double FillSlope = 1.5;      // m
        [DataMember(Order = 6)] public double CutSlope = 1.0;       // m
        [DataMember(Order = 7)] public double DitchDepth = 0.4;     // sâu mương mé taluy
        [DataMember(Order = 8)] public double DitchBottom = 0.4;    // rộng đáy mương
        [DataMember(Order = 9)] public double DitchInner = 1.0;     // rộng gờ trong mương
        /// <summary>
        /// The shallow copy is independent because every field is a double.
        /// </summary>
        [DataMember(Order = 10)] public double PavementDepth = 0.50; public CrossTemplate Clone() => (CrossTemplate)MemberwiseClone();
    }

    /// <summary>Cấu hình bộ mặt cắt ngang: khoảng vẽ, tỉ lệ, bố cục và bộ dải thông số.</summary>
    [DataContract]
    public sealed class CrossSettings
    {
        /// <summary>Bề rộng vẽ mỗi bên tim tuyến (m).</summary>
        [DataMember(Order = 1)] public double Left = 30;
        [DataMember(Order = 2)] public double Right = 30;
        /// <summary>Tỉ lệ 1:Scale.</summary>
        [DataMember(Order = 3)] public double Scale = 200;
        /// <summary>Số hàng, số cột và khe hở giữa các mặt cắt trên bố cục.</summary>
        [DataMember(Order = 4)] public int Rows = 3;
        [DataMember(Order = 5)] public int Columns = 2;
        [DataMember(Order = 6)] public double GapMm = 15;
        /// <summary>Bộ dải thông số dưới dạng JSON, để trống thì dùng mẫu mặc định.</summary>
        [DataMember(Order = 7, EmitDefaultValue = false)] public string BandSetJson;
        [DataMember(Order = 8)] public bool Drawn;
        /// <summary>Điểm chèn bản vẽ.</summary>
        [DataMember(Order = 9)] public double InsertX;
        [DataMember(Order = 10)] public double InsertY;

        /// <summary>Số m thực tế ứng với 1 mm bản vẽ = Scale/1000.</summary>
        public double Unit => Scale / 1000.0;

        /// <summary>Bộ dải thông số của riêng mặt cắt ngang, tách khỏi bộ của trắc dọc.</summary>
        public RoadBandSet Bands()
        {
            // Any exception while parsing is swallowed, so unreadable JSON draws with the default
            // cross band set and raises no error.
            if (!string.IsNullOrWhiteSpace(BandSetJson))
                try { return RoadBandSet.FromJson(BandSetJson); } catch { }
            return RoadBandSets.CrossDefault();
        }
    }

    /// <summary>Mặt đất tự nhiên của một mặt cắt: khoảng lệch tim và cao độ.</summary>
    [DataContract]
    public sealed class CrossGround
    {
        [DataMember(Order = 1)] public double S;
        [DataMember(Order = 2, EmitDefaultValue = false)] public string Name;
        /// <summary>
        /// Off and Z are parallel lists, matched by index.
        /// </summary>
        [DataMember(Order = 3)] public List<double> Off = new List<double>();
        [DataMember(Order = 4)] public List<double> Z = new List<double>();

        /// <summary>
        /// Zip stops at the shorter list, so extra offsets or levels are dropped.
        /// </summary>
        public List<MIVELIA.Road.V2> Points() => Off.Zip(Z, (o, z) => new MIVELIA.Road.V2(o, z)).ToList();
        public static CrossGround From(double s, string name, System.Collections.Generic.IEnumerable<MIVELIA.Road.V2> pts)
        {
            var g = new CrossGround { S = s, Name = name };
            // Offsets and levels are rounded to 3 decimals before storing.
            foreach (var p in pts) { g.Off.Add(System.Math.Round(p.X, 3)); g.Z.Add(System.Math.Round(p.Y, 3)); }
            return g;
        }
    }
}
