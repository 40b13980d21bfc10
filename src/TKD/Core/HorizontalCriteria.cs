using MIVELIA.Road;

namespace MIVELIA.TKD.Core
{
    /// <summary>
    /// Tiêu chí bình đồ theo tiêu chuẩn thiết kế và vận tốc thiết kế.
    /// </summary>
    public sealed class HorizontalCriteria
    {
        /// <summary>
        /// All fields are plain public fields without defaults, so an unset value reads as 0, false
        /// or null.
        /// </summary>
        public string Standard;        // key tiêu chuẩn
        public double Vtk;             // Vận tốc thiết kế V(km/h)

        public double RMinLimit;       // Rmin giới hạn (m)   - bình đồ [BĐ]
        public double RMinNormal;      // Rmin thường          - bình đồ [BĐ]
        public double RNoSuperelevation; // Rmax không cần siêu cao  - bình đồ [BĐ]

        public bool TransitionRequired;  // chuyển tiếp siêu cao  - bình đồ
        public string RadiusRef;
        public string TransitionRef;
    }
}
