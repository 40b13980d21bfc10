using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace MIVELIA.TKD.Core
{
    /// <summary>
    /// Profile băng trục dọc — nguyên tắc <b>Profile là dữ liệu</b>:
    /// băng = (loại, có hiện, cao/rộng, layer, màu, id);
    /// công thức text (RD_Ns, DH_Station...) chỉ là một <c>kind</c>, không
    /// phải logic độc quyền của nó.
    /// </summary>
    public static class RoadBandKinds
    {
        public const string Node = "node";            // tọa độ nút (theo RD_Xs/RD_Ys)
        public const string Segment = "segment";      // chiều dài PHẦN tử oZone/oSeg (RD_Ds/RD_Dzs)
        public const string Slope = "slope";          // độ dốc dọc
        public const string Name = "name";            // tên phần tử
        public const string Chainage = "chainage";    // stationing
        public const string AlignmentKind = "alignment";  // độ cong
        public const string VCurve = "vcurve";        // đường cong đứng
        public const string Superelev = "superelev";  // siêu cao
        /// <summary>
        /// Validate checks Kind against this list with case-sensitive comparison, so a new kind
        /// must be added here.
        /// </summary>
        public static readonly string[] All = { Node, Segment, Slope, Name, Chainage, AlignmentKind, VCurve, Superelev };
    }

    /// <summary>
    /// Một băng. Giữ hình dạng trong Rss_Road (RD_BandN/<id>) giống bản
    /// LISP, thêm Kind tường minh thay vì đoán tên text.
    /// </summary>
    [DataContract]
    public sealed class RoadBandDef
    {
        /// <summary>
        /// The DataMember names are the JSON keys; changing them stops saved layouts from loading
        /// those fields.
        /// </summary>
        [DataMember(Name = "id", Order = 1)] public string Id = "";
        [DataMember(Name = "title", Order = 2)] public string Title = "";
        [DataMember(Name = "kind", Order = 3)] public string Kind = RoadBandKinds.Node;
        [DataMember(Name = "visible", Order = 4)] public bool Visible = true;
        /// <summary>Chiều cao đại diện, mm TRÊN GIẤY (bản LISP lưu m*1000 — phép đổi giống hệt).</summary>
        [DataMember(Name = "heightMm", Order = 5)] public double HeightMm = 10.0;
        /// <summary>Biểu thức/trường: tem (RD_Ns), DH_Station, oHuyen... — đánh giá ở Presentation.</summary>
        [DataMember(Name = "value", Order = 6)] public string Value = "";
        [DataMember(Name = "layer", Order = 7)] public string Layer = "";
        [DataMember(Name = "color", Order = 8)] public int Color = 256;

        /// <summary>
        /// A shallow copy is enough because every field is a string or a value type.
        /// </summary>
        public RoadBandDef Clone() => (RoadBandDef)MemberwiseClone();
    }

    [DataContract]
    public sealed class RoadBandSet
    {
        [DataMember(Name = "version", Order = 1)] public int Version = 1;
        [DataMember(Name = "id", Order = 2)] public string Id = "";
        [DataMember(Name = "name", Order = 3)] public string Name = "";
        /// <summary>"road" (đường bộ/RD_*) hay "formation" (nền đường/CN_*) — hai profile.</summary>
        [DataMember(Name = "profile", Order = 4)] public string Profile = "road";
        /// <summary>Bề rộng cột tên băng, mm giấy (bản LISP lưu m*1000 — phép đổi giống hệt; 50 m × TL 1/500 = 100 mm vẽ).</summary>
        [DataMember(Name = "titleWidthMm", Order = 5)] public double TitleWidthMm = 50.0;
        /// <summary>Cỡ chữ, mm giấy (bản LISP lưu bằng CHIỀU DÀI bản vẽ/TL = 2.0 mm giấy — phép đổi giống hệt).</summary>
        [DataMember(Name = "textMm", Order = 6)] public double TextMm = 2.0;
        [DataMember(Name = "bands", Order = 7)] public List<RoadBandDef> Bands = new List<RoadBandDef>();

        /// <summary>Băng đang hiện, theo thứ tự trên→dưới.</summary>
        public IEnumerable<RoadBandDef> VisibleBands => (Bands ?? new List<RoadBandDef>()).Where(b => b.Visible);

        /// <summary>Tổng chiều cao các băng đang hiện, mm.</summary>
        public double TotalHeightMm => VisibleBands.Sum(b => b.HeightMm);

        public RoadBandSet Clone()
        {
            var c = (RoadBandSet)MemberwiseClone();
            // Bands are copied one by one, so editing the clone's bands leaves this set unchanged.
            c.Bands = (Bands ?? new List<RoadBandDef>()).Select(b => b.Clone()).ToList();
            return c;
        }

        public string ToJson()
        {
            var ser = new DataContractJsonSerializer(typeof(RoadBandSet));
            using (var ms = new MemoryStream())
            {
                ser.WriteObject(ms, this);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static RoadBandSet FromJson(string json)
        {
            var ser = new DataContractJsonSerializer(typeof(RoadBandSet));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                // DataContractJsonSerializer skips field initialisers. Missing keys come back as
                // null, 0 or false rather than the defaults above, which is why the fallbacks
                // below are needed.
                var set = (RoadBandSet)ser.ReadObject(ms);
                set.Bands = set.Bands ?? new List<RoadBandDef>();
                // Also resets negative values.
                if (set.TitleWidthMm <= 0) set.TitleWidthMm = 50.0;
                if (set.TextMm <= 0) set.TextMm = 2.0;
                return set;
            }
        }

        /// <summary>Danh sách lỗi (rỗng nếu hợp lệ); thiết kế không hợp lệ vẫn LƯU được —
        /// chỉ khi vẽ mới phải chặn.</summary>
        public List<string> Validate()
        {
            var errs = new List<string>();
            // Ids are compared case-insensitively, so "a" and "A" clash. A null id counts as "",
            // so two empty ids also clash.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in Bands ?? new List<RoadBandDef>())
            {
                if (!seen.Add(b.Id ?? ""))
                    errs.Add("Băng trùng id '" + b.Id + "'");
                if (!RoadBandKinds.All.Contains(b.Kind))
                    errs.Add("Băng '" + b.Id + "': kiểu '" + b.Kind + "' không có (" + string.Join(", ", RoadBandKinds.All) + ")");
                // A band read from JSON without heightMm arrives with 0 and is reported here.
                if (b.HeightMm <= 0) errs.Add("Băng '" + b.Id + "': chiều cao phải > 0");
            }
            return errs;
        }
    }
}
