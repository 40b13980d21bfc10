using System.Runtime.Serialization;
using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    /// <summary>
    /// Một đỉnh tuyến do người dùng nhập: toạ độ, bán kính cong và các chiều dài L1/L2
    /// (L2 mặc định -1). Lưu dạng DataContract.
    /// </summary>
    [DataContract]
    public sealed class RoadVertex
    {
        /// <summary>
        /// Order fixes the element sequence in serialized data, so existing values must keep their
        /// numbers.
        /// </summary>
        [DataMember(Order = 1)] public double X;
        [DataMember(Order = 2)] public double Y;
        /// <summary>Bán kính cong (m).</summary>
        [DataMember(Order = 3)] public double R;
        [DataMember(Order = 4)] public double L1;
        [DataMember(Order = 5)] public double L2 = -1;
        [DataMember(Order = 6)] public bool Custom;

        public V2 Point { get { return new V2(X, Y); } }

        /// <summary>
        /// DataContractSerializer skips constructors and field initialisers, so this restores -1
        /// for data where L2 is absent; without it L2 would read as 0.
        /// </summary>
        [OnDeserializing]
        private void Defaults(StreamingContext c)
        {
            L2 = -1;
        }
    }

    [DataContract]
    public sealed class SpacingRow
    {
        [DataMember(Order = 1)] public double RMax;
        [DataMember(Order = 2)] public bool Inclusive;
        [DataMember(Order = 3)] public double Spacing;
    }
}
