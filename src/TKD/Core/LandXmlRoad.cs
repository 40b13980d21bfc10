namespace MIVELIA.TKD.Core
{
    using System;
    using System.Collections.Generic;
    using MIVELIA.Road;

    /// <summary>Tuyến + địa hình + cọc + mặt cắt rút từ LandXML.</summary>
    public sealed class LandXmlRoad
    {
        public string Name = "Tuyến 1";
        public Road.HorizontalResult Horizontal;
        /// <summary>
        /// Added to path distances to give stations.
        /// </summary>
        public double StartStation;
        public VerticalResult Vertical;
        /// <summary>Cao độ đường tại trạm S.</summary>
        public Func<double, double> ZAtStation;
        public List<GroundPoint> Ground = new List<GroundPoint>();
        public List<Stake> Stakes = new List<Stake>();
        public List<CrossSectionResult> Cross = new List<CrossSectionResult>();
        public string SurfaceXml;   // TIN gốc dạng XML
    }
}
