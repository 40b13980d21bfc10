using System.Collections.Generic;
using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    /// <summary>Kết quả một mặt cắt.</summary>
    public sealed class CrossSectionResult
    {
        public string Name;
        public double Station;
        /// <summary>Mặt đất tự nhiên.</summary>
        public List<V2> Ground = new List<V2>();
        /// <summary>Đường thiết kế; rỗng khi mặt cắt chỉ có mặt đất.</summary>
        public List<V2> Design = new List<V2>();
        /// <summary>
        /// Entry i is the kind of the segment from Design[i] to Design[i + 1].
        /// </summary>
        public List<string> DesignKinds = new List<string>();
        /// <summary>
        /// A single design point counts as no design.
        /// </summary>
        public bool HasDesign => Design.Count >= 2;
        public double ZCenter = double.NaN;
        /// <summary>Cao độ mặt đất tại tim.</summary>
        public double ZGroundCenter = double.NaN;
        /// <summary>Đường khuôn áo đường, rỗng nếu không có.</summary>
        public List<V2> Box = new List<V2>();
        public double Cut, Fill;
        public double CutBox;
        public List<string> Warnings = new List<string>();
    }
}
